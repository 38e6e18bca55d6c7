/*
 * Extends the synchronized list view with read-only keyed lookup, taking each item's key from the
 * supplied selector. Count, Keys, Values, lookups and enumeration all read one dictionary built
 * lazily from Items, and only once Status is Synchronized; before that every accessor acts like an
 * empty map. The cached dictionary is dropped on Refresh, on release and whenever an Items change
 * is reported, so the next access rebuilds it from the current items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Annotations;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    internal class SynchronizedLiveMapView<K, V> : SynchronizedLiveListView<V>, DisposableLiveMap<K, V>
    {
        private Dictionary<K, V> _map;
        private readonly Func<V, K> _keySelector;
        private readonly IEqualityComparer<K> _comparer;

        [PublicAPI]
        public SynchronizedLiveMapView(LiveList<V> real, Func<V, K> keySelector, Action onReleased)
            : this(real, keySelector, EqualityComparer<K>.Default, onReleased)
        {
        }

        [PublicAPI]
        public SynchronizedLiveMapView(LiveList<V> real, Func<V, K> keySelector, IEqualityComparer<K> comparer, Action onReleased)
            : base(real, onReleased)
        {
            // These checks run after the base constructor has already subscribed to the source and
            // requested its state.
            _keySelector = keySelector ?? throw new ArgumentNullException(nameof(keySelector));
            _comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
        }

        /// <summary>
        /// Double-checked: the field is read once without the lock and checked again inside it, so
        /// concurrent first callers build one dictionary. Items with equal keys overwrite each
        /// other: items A and B both keyed 1 give a single entry holding B, so Count can be smaller
        /// than the item count. The method returns null while not synchronized, unless a map is
        /// already cached.
        /// </summary>
        private Dictionary<K, V> EnsureMap()
        {
            var map = _map;
            if (map == null && Status == SynchronizationStatus.Synchronized)
            {
                lock (this)
                {
                    if (_map == null)
                    {
                        _map = new(_comparer);
                        Items
                            .Iter(item => _map[_keySelector(item)] = item);
                    }

                    return _map;
                }
            }

            return map;
        }

        /// <summary>
        /// Keys and Values follow the dictionary's order, not the order of Items.
        /// </summary>
        public int Count => EnsureMap()?.Count ?? 0;
        public IEnumerable<K> Keys => EnsureMap()?.Keys ?? Enumerable.Empty<K>();
        public IEnumerable<V> Values => EnsureMap()?.Values ?? Enumerable.Empty<V>();

        /// <summary>
        /// The cache is cleared in finally, so it is dropped even when the source's Refresh throws.
        /// </summary>
        public override void Refresh()
        {
            try
            {
                base.Refresh();
            }
            finally
            {
                _map = null;
            }
        }

        public V this[K key]
        {
            get
            {
                var map = EnsureMap();
                if (map == null)
                {
                    // While no map exists, every key counts as missing, matching the exception
                    // Dictionary throws for an absent key.
                    throw new KeyNotFoundException();
                }
                return map[key];
            }
        }

        public bool ContainsKey(K key)
        {
            return EnsureMap()?.ContainsKey(key) == true;
        }

        public bool Contains(in KeyValuePair<K, V> item)
        {
            var map = EnsureMap();
            if (map == null)
            {
                return false;
            }
            return map.Contains(item);
        }

        bool IReadOnlyCollectionEx<KeyValuePair<K, V>>.Contains(KeyValuePair<K, V> item) => Contains(in item);

        public bool TryGetValue(K key, [UnscopedRef, MaybeNullWhen(false)] out V value)
        {
            // Set first because the null-conditional call is skipped when there is no map, which
            // would leave value unassigned.
            value = default;
            return EnsureMap()?.TryGetValue(key, out value) == true;
        }

        protected override void OnReleased()
        {
            try
            {
                base.OnReleased();
            }
            finally
            {
                _map = null;
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (args.MatchesWith(nameof(Items), true))
            {
                _map = null;
            }

            base.OnPropertyChanged(args);
        }

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            var map = EnsureMap();
            if (map == null)
            {
                return EmptyEnumerator<KeyValuePair<K, V>>.Instance;
            }
            return map.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
