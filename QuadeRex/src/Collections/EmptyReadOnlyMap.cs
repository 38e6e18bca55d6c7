namespace QuadeRex.Collections
{
    public static class EmptyReadOnlyMap<TKey, TValue>
    {
        public static readonly ReadOnlyMap<TKey, TValue> Instance = new ReadOnlyMap<TKey, TValue>();
    }
}
