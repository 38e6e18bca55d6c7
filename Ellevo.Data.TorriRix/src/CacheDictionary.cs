/*
 * A thread-safe keyed cache whose entries each carry an optional expiration in minutes, stored as
 * CacheItem wrappers in a ConcurrentDictionary. Add replaces any existing entry, Purge empties the
 * cache, and TryGetValue returns only unexpired items and drops an expired one when it meets it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    internal class CacheDictionary<TKey, TItem>
    {
        private readonly int? _expirationMinutes;
        private readonly object _syncRoot;
        private readonly ConcurrentDictionary<TKey, CacheItem<TItem>> _cacheDictionary = new();
        public CacheDictionary(int? expirationMinutes)
        {
            _syncRoot = new object();
            _expirationMinutes = expirationMinutes;
        }

        public void Add(TKey key, TItem item)
        {
            // Both the add and the update path build a new wrapper, so a repeated key replaces the
            // old entry.
            _cacheDictionary.AddOrUpdate(key, new CacheItem<TItem>(item, _expirationMinutes), (existingKey, oldValue) => new CacheItem<TItem>(item, _expirationMinutes));
        }

        public void Purge()
        {
            _cacheDictionary.Clear();
        }

        public bool TryGetValue(TKey key, out TItem value)
        {
            var found = false;
            value = default(TItem);
            if (_cacheDictionary.TryGetValue(key, out var item))
            {
                // An expired entry reports not found and is removed as that exact key and value
                // pair.
                if (!item.IsExpired())
                {
                    found = true;
                    value = item.Item;
                }
                else
                {
                    ((ICollection<KeyValuePair<TKey, CacheItem<TItem>>>)_cacheDictionary).Remove(new KeyValuePair<TKey, CacheItem<TItem>>(key, item));
                }
            }
            return found;
        }
    }
}
