using System.Collections.Generic;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A <see cref="ReadOnlyMap{TKey, TValue}"/> that its maker fills before handing it out.
    /// </summary>
    public class ReadOnlyDictionary<TKey, TValue> : ReadOnlyMap<TKey, TValue>
    {
        public ReadOnlyDictionary(int capacity, IEqualityComparer<TKey> comparer = null)
            : base(capacity, comparer)
        {
        }

        public ReadOnlyDictionary(IEnumerable<KeyValuePair<TKey, TValue>> entries, IEqualityComparer<TKey> comparer = null)
            : base(entries, comparer)
        {
        }

        /// <summary>
        /// Adds the entries; where a key is already held, the value held stays.
        /// </summary>
        public void AddRange(IEnumerable<KeyValuePair<TKey, TValue>> entries) => AddNew(entries);

        public IEnumerable<KeyValuePair<TKey, TValue>> AsKeyValuePairLinq() => this;
    }
}
