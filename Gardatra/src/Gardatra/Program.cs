namespace Gardatra
{
    static class Program
    {
        static void Main()
        {
            using (cMainGame game = new cMainGame())
            {
                game.Run();
            }
        }
    }
}
