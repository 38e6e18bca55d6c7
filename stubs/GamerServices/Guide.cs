// Stand-in for XNA's GamerServices Guide: no sign-in screen, no marketplace; the game stays a trial.
namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        public static bool IsTrialMode { get { return true; } }

        public static void ShowSignIn(int paneCount, bool onlineOnly) { }

        public static void ShowMarketplace(PlayerIndex player) { }
    }
}
