namespace QuadeRex.Collections
{
    public static class EmptyReadOnlyArray<T>
    {
        public static readonly ReadOnlyArray<T> Instance = ReadOnlyArray<T>.Empty;
    }
}
