/*
 * Caches values per key in two tiers: a "live" instance built on demand by one handler, and a
 * timestamped "static" value built by a second handler from the payload a live instance reports
 * once it has loaded. Get returns an unexpired static value when there is one; otherwise it reuses
 * or creates the key's live instance and returns that instance's per-context view. The live
 * instance's callbacks move the key out of the live map, either by releasing it or by storing its
 * static value. Both maps are read and written only while holding SyncRoot, and expired static
 * values are disposed and evicted on lookup, by a throttled background sweep, or all together by
 * Purge.
 */
using QuadeRex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ellevo.Data.TorriRix
{
    internal class LiveAndStaticCache<TKey, TValue, TLive, TStatic, TPayload>
        where TLive : class, LiveCacheInstance<TValue>
        where TStatic : class, TValue
    {
        /// <summary>
        /// The handler gets the key, the createState passed through from Get, and two callbacks the
        /// live instance is expected to invoke: onReleased when it is dropped, and onLoaded with
        /// the payload once loading completes.
        /// </summary>
        public delegate TLive MakeLiveInstanceHandler(TKey key, object createState, Action onReleased, Action<TPayload> onLoaded);
        public delegate TStatic MakeStaticInstanceHandler(TKey key, TPayload payload);

        /// <summary>
        /// Records the UTC time at which the value was wrapped, so age is measured from insertion
        /// into the cache, not from when the value itself was made.
        /// </summary>
        public readonly struct TimestampedValue
        {
            public DateTime TimestampUtc { get; }
            public TStatic Value { get; }

            public TimestampedValue(TStatic value)
            {
                TimestampUtc = DateTime.UtcNow;
                Value = value;
            }

            public bool LivedLessThan(TimeSpan? duration)
            {
                // A null duration counts as "lived less than" for any age; otherwise the elapsed
                // time must be strictly below it.
                return duration.HasValue ? DateTime.UtcNow - TimestampUtc < duration.Value : true;
            }

            public bool IsExpired(TimeSpan? expirationPeriod)
            {
                // A null period never expires; with a 5-minute period, an entry stored exactly 5
                // minutes ago is already expired because the comparison is >=.
                return expirationPeriod.HasValue ? DateTime.UtcNow - TimestampUtc >= expirationPeriod.Value : false;
            }

            /// <summary>
            /// Only values that implement IDisposable are disposed; any other value is left
            /// untouched.
            /// </summary>
            public void TryDispose()
            {
                (Value as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Exposed so callers can lock on the same object that guards both maps.
        /// </summary>
        public object SyncRoot { get; } = new object();

        public LiveAndStaticCache(
            MakeLiveInstanceHandler makeLiveInstanceHandler, MakeStaticInstanceHandler makeStaticInstanceHandler,
            TimeSpan? expirationInterval = null)
        {
            _staticCache = new Dictionary<TKey, TimestampedValue>();
            _liveCache = new Dictionary<TKey, TLive>();
            _makeLiveInstanceHandler = makeLiveInstanceHandler ?? throw new ArgumentNullException(nameof(makeLiveInstanceHandler));
            _makeStaticInstanceHandler = makeStaticInstanceHandler ?? throw new ArgumentNullException(nameof(makeStaticInstanceHandler));
            _expirationInterval = expirationInterval;
        }

        /// <summary>
        /// Disposes every static value and empties both maps; live instances are removed without
        /// being disposed or notified, so a later onLoaded from one of them still stores its static
        /// value.
        /// </summary>
        public void Purge()
        {
            lock (SyncRoot)
            {
                foreach (var timestampedValue in _staticCache.Values)
                    timestampedValue.TryDispose();
                _staticCache.Clear();
                _liveCache.Clear();
            }
        }

        /// <summary>
        /// Does nothing while a sweep is already queued, and queues a new sweep only if at least
        /// the maintenance interval has passed since the last one was scheduled.
        /// </summary>
        public void TrySchedulePurgeExpired()
        {
            lock (SyncRoot)
            {
                if (_maintenanceScheduled) return;
                var now = DateTime.UtcNow.Ticks;
                // The first call always schedules, because no previous time has been recorded yet.
                if (!_lastMaintenanceUpdateTime.HasValue || now - _lastMaintenanceUpdateTime.Value > __maintenanceInterval)
                {
                    _lastMaintenanceUpdateTime = now;
                    _maintenanceScheduled = true;
                    ThreadPool.QueueUserWorkItem(_ => {
                        lock (SyncRoot)
                        {
                            try
                            {
                                // The entries are copied to a list first because removing from a
                                // Dictionary while enumerating it would throw.
                                var kvpArray = _staticCache.ToList();
                                foreach (var (key, timestampedValue) in kvpArray)
                                {
                                    if (timestampedValue.IsExpired(_expirationInterval))
                                    {
                                        timestampedValue.TryDispose();
                                        _staticCache.Remove(key);
                                    }
                                }
                            }
                            finally
                            {
                                // Cleared in finally so that a sweep that throws does not block
                                // every later scheduling attempt.
                                _maintenanceScheduled = false;
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Finds a live instance only until it reports released or loaded, because both callbacks
        /// remove it from this map.
        /// </summary>
        public bool TryGetLiveInstance(TKey key, out TLive liveInstance)
        {
            lock (SyncRoot)
            {
                return _liveCache.TryGetValue(key, out liveInstance);
            }
        }

        public bool TryGetStaticInstance(TKey key, out TStatic staticInstance)
        {
            lock (SyncRoot) return TryGetStaticInstance_NonLocked(key, out staticInstance);
        }

        /// <summary>
        /// Unlike TryGetStaticInstance, this returns expired entries as well and never evicts them.
        /// </summary>
        public bool TryGetStaticInstanceWithTimestamp(TKey key, out TimestampedValue timestampedValue)
        {
            lock (SyncRoot)
            {
                return _staticCache.TryGetValue(key, out timestampedValue);
            }
        }

        /// <summary>
        /// The caller must already hold SyncRoot; a lookup that finds an expired entry disposes and
        /// removes it, so even a miss can change the cache.
        /// </summary>
        private bool TryGetStaticInstance_NonLocked(TKey key, out TStatic staticInstance)
        {
            if (_staticCache.TryGetValue(key, out var timestampedValue))
            {
                if (!timestampedValue.IsExpired(_expirationInterval))
                {
                    staticInstance = timestampedValue.Value;
                    return true;
                }
                else
                {
                    timestampedValue.TryDispose();
                    _staticCache.Remove(key);
                }
            }
            staticInstance = default;
            return false;
        }

        /// <summary>
        /// Writing a different object under an existing key disposes the old value, and every write
        /// stamps the current time, so rewriting the same reference restarts its expiry.
        /// </summary>
        protected void WriteStaticCache(IEnumerable<KeyValuePair<TKey, TStatic>> instances)
        {
            lock (SyncRoot)
            {
                foreach (var (key, value) in instances)
                {
                    if (_staticCache.TryGetValue(key, out var previous) && !ReferenceEquals(previous.Value, value))
                        previous.TryDispose();
                    _staticCache[key] = new TimestampedValue(value);
                }
            }
        }

        public TValue Get(TKey key, SyncContextKey syncContext, object createState = null, bool forceRefresh = false)
        {
            // Captured by both callbacks and only assigned once the handler returns, so the
            // identity checks inside them fail for callbacks that fire during creation.
            TLive liveInstance = default;
            var releaseCallbackTriggered = false;
            lock (SyncRoot)
            {
                if (forceRefresh)
                {
                    if (_staticCache.TryGetValue(key, out var staleValue))
                        staleValue.TryDispose();
                    // Only the static entry is discarded; a live instance already cached for the
                    // key is reused instead of being recreated.
                    _staticCache.Remove(key);
                }
                else
                {
                    if (TryGetStaticInstance_NonLocked(key, out var staticInstance))
                        return staticInstance;
                }
                if (!_liveCache.TryGetValue(key, out liveInstance))
                {
                    liveInstance = _makeLiveInstanceHandler(key, createState, () => {
                        releaseCallbackTriggered = true;
                        lock (SyncRoot)
                        {
                            // The identity check stops a late callback from an older live instance
                            // from removing a newer instance registered under the same key.
                            if (_liveCache.TryGetValue(key, out var instance) && ReferenceEquals(liveInstance, instance))
                                _liveCache.Remove(key);
                        }
                    }, payload => {
                        lock (SyncRoot)
                        {
                            // The payload becomes the static value and is stamped now; removing
                            // the live entry afterwards sends later Get calls to the static tier.
                            var value = _makeStaticInstanceHandler(key, payload);
                            _staticCache[key] = new TimestampedValue(value);
                            if (_liveCache.TryGetValue(key, out var instance) && ReferenceEquals(liveInstance, instance))
                                _liveCache.Remove(key);
                        }
                    });
                    if (!releaseCallbackTriggered) //To handle the case of a live instance reporting released immediately during creation.
                        _liveCache[key] = liveInstance;
                }
            }

            // This throws only when the handler returned null, since a live instance found in the
            // map was non-null when it was stored.
            if (liveInstance is null) throw new Exception($"Failed to obtain or create a 'live' instance that matches specified key: {key}.");
            // Called outside the lock, so the live instance may be released or loaded concurrently
            // with this call.
            return liveInstance.GetPerContextView(syncContext);
        }

        private readonly Dictionary<TKey, TimestampedValue> _staticCache;
        private readonly Dictionary<TKey, TLive> _liveCache;
        private readonly MakeLiveInstanceHandler _makeLiveInstanceHandler;
        private readonly MakeStaticInstanceHandler _makeStaticInstanceHandler;
        private readonly TimeSpan? _expirationInterval;
        /// <summary>
        /// DateTime ticks are 100 ns, so 1200000000 ticks keeps sweeps at least 120 seconds apart.
        /// </summary>
        private const long __maintenanceInterval = 1200000000L;
        /// <summary>
        /// Tick count of the last time a sweep was scheduled; null until the first one.
        /// </summary>
        private long? _lastMaintenanceUpdateTime;
        private bool _maintenanceScheduled;
    }
}
