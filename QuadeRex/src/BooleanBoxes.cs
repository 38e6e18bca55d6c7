namespace QuadeRex
{
    /// <summary>
    /// Boxed booleans, shared so that setting a boolean property through an object does not allocate.
    /// </summary>
    public static class BooleanBoxes
    {
        public static readonly object TrueBox = true;

        public static readonly object FalseBox = false;

        public static object True => TrueBox;

        public static object False => FalseBox;

        public static object Box( this bool value ) => value ? TrueBox : FalseBox;
    }
}
