namespace QuadeRex.Functional
{
    public static class Functions
    {
        public static T Identity<T>(T value) => value;

        // How two values compare as far as nulls go: null when neither is null, otherwise 0 when both are,
        // -1 when only the first is and 1 when only the second is.
        public static int? IsEitherNull<T>(this T x, T y)
        {
            if (x != null && y != null)
                return null;
            return x == null ? (y == null ? 0 : -1) : 1;
        }

        // What the function gives for the object, or null when there is no object.
        public static TResult? IfCanBeSafelyCalled<T, TResult>(this T obj, System.Func<T, TResult> func)
            where T : class
            where TResult : struct
            => obj == null ? null : func(obj);

        public static class Delegates<T>
        {
            public static readonly System.Func<T, bool> Tautology = value => true;
        }
    }
}
