/*
 * A cache of values, each stamped with a UTC expiry time, where every method that touches the
 * dictionary takes the same private lock. The Add overloads replace any entry for the key, report
 * the old entry, and restart the expiry clock from the time of the call. Expired entries are
 * removed lazily when TryGetValue meets them, or in bulk by ClearExpired. Purge, ClearExpired and
 * Dispose can call Dispose on values that implement IDisposable. After Dispose the Add methods
 * throw.
 */
using QuadeRex.Diagnostics;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace QuadeRex.Collections
{
    // General-purpose cache with expiration
    // Thread-Safe
    public sealed class TimedCacheDictionary<TKey, TItem> : IDisposable
    {
        /// <summary>
        /// Twenty-minute default expiry.
        /// </summary>
        public TimedCacheDictionary() : this(TimeSpan.FromMinutes(20)) { }

        public TimedCacheDictionary(TimeSpan defaultExpirationPeriod)
        {
            // Negative periods are rejected; zero is allowed and makes entries expired as soon as
            // they are added, because the expiry equals UtcNow and IsExpired uses <=.
            if(defaultExpirationPeriod.Ticks < 0)
            {
                ExceptionHelpers.ThrowArgument(nameof(defaultExpirationPeriod));
            }
            
            DefaultExpirationPeriod = defaultExpirationPeriod;
        }

        public TimeSpan DefaultExpirationPeriod { get; }

        public void Add(TKey key, TItem item)
        {
            this.Add(key, item, out _); // Discarded
        }

        /// <summary>
        /// Returns true when the key already existed, even if that entry had expired; existingItem
        /// is then the replaced entry, otherwise default. The replaced value is not disposed.
        /// </summary>
        public bool Add(TKey key, TItem item, out Item existingItem)
        {
            var returnValue = false;
            lock (_syncRoot)
            {
                CheckDisposed_NoLock();

                returnValue = this._cacheDictionary.TryGetValue(key, out existingItem);
                // Expiry is DefaultExpirationPeriod counted from UtcNow at this call, so re-adding
                // a key extends its life.
                this._cacheDictionary[key] = new Item(item, DefaultExpirationPeriod);
            }
            return returnValue;
        }

        public void Add(TKey key, TItem item, TimeSpan expirationPeriod)
        {
            this.Add(key, item, expirationPeriod, out _); // Discarded
        }

        public bool Add(TKey key, TItem item, TimeSpan expirationPeriod, out Item existingItem)
        {
            // Validated before taking the lock, so a bad period throws without touching the cache.
            if (expirationPeriod.Ticks < 0)
            {
                ExceptionHelpers.ThrowArgument(nameof(expirationPeriod));
            }

            bool returnValue = false;
            lock (this._syncRoot)
            {
                CheckDisposed_NoLock();

                returnValue = this._cacheDictionary.TryGetValue(key, out existingItem);
                this._cacheDictionary[key] = new Item(item, expirationPeriod);
            }
            return returnValue;
        }

        public void AddWithoutExpiration(TKey key, TItem item)
        {
            this.AddWithoutExpiration(key, item, out _); // Discarded
        }

        /// <summary>
        /// Stores an entry whose expiry is DateTime.MaxValue, which IsExpired never reports, so
        /// only Purge or a later Add removes it.
        /// </summary>
        public bool AddWithoutExpiration(TKey key, TItem item, out Item existingItem)
        {
            var returnValue = false;
            lock (_syncRoot)
            {
                CheckDisposed_NoLock();

                returnValue = this._cacheDictionary.TryGetValue(key, out existingItem);
                this._cacheDictionary[key] = new Item(item);
            }
            return returnValue;
        }

        /// <summary>
        /// Disposes and clears entire cache.
        /// </summary>
        public void Purge(bool tryDisposePurged)
        {
            // Values are disposed before the dictionary is cleared; with false the values are
            // dropped without disposal.
            lock (_syncRoot)
            {
                if (tryDisposePurged)
                {
                    TryDisposeAll_NoLock();
                }

                _cacheDictionary.Clear();
            }
        }

        public void ClearExpired(bool tryDisposePurged)
        {
            lock (_syncRoot)
            {
                foreach (var (key, item) in _cacheDictionary.ToArray()) // Buffering collection by calling ToArray() - to avoid "Collection was modified" exception
                {
                    // Each entry is tested against the clock at the time of its own check; entries
                    // without expiration never match.
                    if (item.IsExpired)
                    {
                        if (tryDisposePurged)
                        {
                            // Disposal happens before removal, so the entry is gone even if it
                            // held a disposable value.
                            item.TryDispose();
                        }

                        _cacheDictionary.Remove(key);
                    }
                }
            }
        }

        public bool TryGetValue(TKey key, out Item cacheItem)
        {
            lock (_syncRoot)
            {
                // A found but expired entry is removed here and reported as absent, with cacheItem
                // reset to default, so callers never see stale values through this method.
                if (_cacheDictionary.TryGetValue(key, out cacheItem))
                {
                    if (cacheItem.IsExpired)
                    {
                        _cacheDictionary.Remove(key);
                        cacheItem = default;
                        return false;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Caller must hold _syncRoot; values are disposed but entries stay in the dictionary.
        /// </summary>
        private void TryDisposeAll_NoLock()
        {
            foreach (var cacheItem in _cacheDictionary.Values)
            {
                cacheItem.TryDispose();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void CheckDisposed_NoLock()
        {
            if(_isDisposed)
            {
                // Throws ObjectDisposedException through the helper once Dispose has run.
                ExceptionHelpers.ThrowObjectDisposed(nameof(TimedCacheDictionary<TKey, TItem>));
            }
        }

        public void Dispose()
        {
            lock (this._syncRoot)
            {
                // Repeated Dispose calls return early, so values are disposed at most once through
                // this path.
                if (_isDisposed)
                { 
                    return;
                }
        
                _isDisposed = true;
            
                this.TryDisposeAll_NoLock();
            }
        }
        
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Maps each key to its value together with its expiry time.
        /// </summary>
        private readonly Dictionary<TKey, Item> _cacheDictionary = new Dictionary<TKey, Item>();
        private bool _isDisposed;

        /// <summary>
        /// Immutable pair of value and UTC expiry, where DateTime.MaxValue marks an entry that
        /// never expires.
        /// </summary>
        [DebuggerDisplay("TimedCacheItem: {ToDebugString()}")]
        public readonly struct Item : IEquatable<Item>
        {
            public TItem Value { get; }

            public DateTime ExpirationTimeUtc { get; }

            public Item(TItem item)
            {
                this.Value = item;
                this.ExpirationTimeUtc = DateTime.MaxValue;
            }

            public Item(TItem item, DateTime expirationTime)
            {
                this.Value = item;
                // Converted with ToUniversalTime so it compares directly with DateTime.UtcNow.
                this.ExpirationTimeUtc = expirationTime.ToUniversalTime();
            }

            public Item(TItem item, TimeSpan expirationPeriod)
            {
                this.Value = item;
                // DateTime.Add throws ArgumentOutOfRangeException when the sum passes
                // DateTime.MaxValue, for example with TimeSpan.MaxValue.
                this.ExpirationTimeUtc = DateTime.UtcNow.Add(expirationPeriod);
            }

            /// <summary>
            /// An expiry equal to the current time already counts as expired.
            /// </summary>
            public bool IsExpired => ExpirationTimeUtc <= DateTime.UtcNow;

            public bool IsNonExpired => ExpirationTimeUtc == DateTime.MaxValue || ExpirationTimeUtc > DateTime.UtcNow;

            public bool IsExpirable => ExpirationTimeUtc != DateTime.MaxValue;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool TryDispose()
            {
                // True only when the value implements IDisposable and was disposed; other values
                // are left alone.
                if (Value is IDisposable disposable)
                {
                    disposable.Dispose();
                    return true;
                }

                return false;
            }

            #region Equality & Debugging

            public override bool Equals(object obj)
            {
                return obj is Item && Equals((Item)obj);
            }

            public bool Equals(Item other)
            {
                // Both the value and the exact expiry tick must match, so the same value added at
                // two moments gives unequal items.
                return EqualityComparer<TItem>.Default.Equals(Value, other.Value) &&
                       this.ExpirationTimeUtc.Equals(other.ExpirationTimeUtc);
            }

            public override int GetHashCode()
            {
                return HashCodeUtils.Combine(EqualityComparer<TItem>.Default.GetHashCode(Value), ExpirationTimeUtc.GetHashCode());
            }

            // ReSharper disable once MemberHidesStaticFromOuterClass
            public static bool operator ==(Item left, Item right)
            {
                return left.Equals(right);
            }

            // ReSharper disable once MemberHidesStaticFromOuterClass
            public static bool operator !=(Item left, Item right)
            {
                return !left.Equals(right);
            }

            /// <summary>
            /// Shows the expiry time of day down to milliseconds, then the value.
            /// </summary>
            private string ToDebugString() => $"[{ExpirationTimeUtc:HH:mm:ss:fff}] {Value}";

            public void Deconstruct(out TItem value, out DateTime expirationTimeUtc)
            {
                value = this.Value;
                expirationTimeUtc = this.ExpirationTimeUtc;
            }
            #endregion
        }
    }
}
