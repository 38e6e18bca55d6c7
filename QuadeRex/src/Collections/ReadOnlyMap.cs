using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A dictionary that can't be changed. Two maps are equal when they hold the same keys with equal values.
    /// </summary>
    public class ReadOnlyMap<TKey, TValue> : IReadOnlyMap<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>, IEquatable<ReadOnlyMap<TKey, TValue>>
    {
        private readonly Dictionary<TKey, TValue> _dictionary;

        public ReadOnlyMap()
            : this(EmptyArray<KeyValuePair<TKey, TValue>>.Instance)
        {
        }

        public ReadOnlyMap(IEnumerable<KeyValuePair<TKey, TValue>> entries, IEqualityComparer<TKey> comparer = null)
        {
            _dictionary = new Dictionary<TKey, TValue>(entries ?? throw new ArgumentNullException(nameof(entries)), comparer);
        }

        public ReadOnlyMap(IEnumerable<TValue> values, Func<TValue, TKey> keySelector, IEqualityComparer<TKey> comparer = null)
            : this(values.Select(v => new KeyValuePair<TKey, TValue>(keySelector(v), v)), comparer)
        {
        }

        protected ReadOnlyMap(int capacity, IEqualityComparer<TKey> comparer)
        {
            _dictionary = new Dictionary<TKey, TValue>(capacity, comparer);
        }

        /// <summary>
        /// Adds the entries whose keys the map does not hold yet: the first value given for a key stays.
        /// </summary>
        protected void AddNew(IEnumerable<KeyValuePair<TKey, TValue>> entries)
        {
            foreach (var entry in entries)
                _dictionary.TryAdd(entry.Key, entry.Value);
        }

        public int Count => _dictionary.Count;

        public TValue this[TKey key] => _dictionary[key];

        public IEnumerable<TKey> Keys => _dictionary.Keys;

        public IEnumerable<TValue> Values => _dictionary.Values;

        public bool ContainsKey(TKey key) => _dictionary.ContainsKey(key);

        public bool TryGetValue(TKey key, out TValue value) => _dictionary.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _dictionary.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(ReadOnlyMap<TKey, TValue> other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (other is null || other.Count != Count)
                return false;

            var valueComparer = EqualityComparer<TValue>.Default;
            foreach (var entry in _dictionary)
            {
                if (!other.TryGetValue(entry.Key, out var value) || !valueComparer.Equals(entry.Value, value))
                    return false;
            }

            return true;
        }

        public override bool Equals(object obj) => obj is ReadOnlyMap<TKey, TValue> other && Equals(other);

        public override int GetHashCode() => Count;
    }

    /// <summary>
    /// A <see cref="ReadOnlyMap{TKey, TValue}"/> that names its key comparer in its type.
    /// </summary>
    public class ReadOnlyMap<TKey, TValue, TComparer> : ReadOnlyMap<TKey, TValue>
        where TComparer : IEqualityComparer<TKey>
    {
        public ReadOnlyMap(IEnumerable<KeyValuePair<TKey, TValue>> entries, TComparer comparer)
            : base(entries, comparer)
        {
        }
    }
}
