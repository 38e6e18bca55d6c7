namespace QuadeRex.Functional
{
    public static class Functions
    {
        public static T Identity<T>(T value) => value;
    }
}
