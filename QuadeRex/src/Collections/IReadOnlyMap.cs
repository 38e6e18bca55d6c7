namespace QuadeRex.Collections
{
    public interface IReadOnlyMap<TKey, TValue>
    {
        int Count { get; }

        TValue this[TKey key] { get; }

        bool ContainsKey(TKey key);

        bool TryGetValue(TKey key, out TValue value);
    }
}
