namespace QuadeRex.Collections
{
    /// <summary>
    /// The empty read-only list of <typeparamref name="T"/>.
    /// </summary>
    public static class EmptyReadOnlyCollectionEx<T>
    {
        public static readonly IReadOnlyListEx<T> Instance = ReadOnlyArray<T>.Empty;
    }
}
