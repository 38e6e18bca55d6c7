using System.Collections.Generic;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A dictionary to fill, then to turn into a <see cref="ReadOnlyMap{TKey, TValue}"/> (with the same key comparer).
    /// </summary>
    public class MapBuilder<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public MapBuilder()
        {
        }

        public MapBuilder(int capacity)
            : base(capacity)
        {
        }

        public MapBuilder(IEqualityComparer<TKey> comparer)
            : base(comparer)
        {
        }

        public MapBuilder(IEnumerable<KeyValuePair<TKey, TValue>> entries)
            : base(entries)
        {
        }

        public static implicit operator ReadOnlyMap<TKey, TValue>(MapBuilder<TKey, TValue> builder) =>
            builder == null ? null : new ReadOnlyMap<TKey, TValue>(builder, builder.Comparer);
    }
}
