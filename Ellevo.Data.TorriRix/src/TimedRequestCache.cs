/*
 * Keeps one shared, reference-counted subscription per context-bound key, so repeated GetOrAdd
 * calls reuse it and raise its count. When a subscription reports it is releasing with a release
 * action, it is moved from the live map to the parked map with a timestamp instead of being torn
 * down. A GetOrAdd within the park window brings it back to live. ClearParkedRequests posts the
 * release action of entries parked longer than the park duration to the key's context and forgets
 * them; Purge does this for every parked entry and drops the live ones. All map access happens
 * under _syncRoot.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Only subscriptions with a positive RefCount after creation are cached; the cache adds a
    /// reference on each reuse.
    /// </summary>
    internal sealed class TimedRequestCache<TKey, TSub> where TSub: class, IRefCounted
    {
        private const string TraceCategory = nameof(TimedRequestCache<TKey, TSub>);
        private static readonly string _traceName = typeof(TSub).Name;

        // park time is 2 seconds by default
        public const long DefaultSubscriptionParkDuration = TimeSpan.TicksPerSecond * 2;

        /// <summary>
        /// The maker gets two callbacks. releaseAction takes the instance out of the maps once it
        /// is finally released. releasingCallback parks it or lets the release go ahead.
        /// </summary>
        public delegate TSub SubscriptionMaker(TKey key, Action onReleasedCallback, ReleasingCallback releasingCallback);

        private readonly object _syncRoot = new object();
        private readonly Dictionary<ContextBoundKey<TKey>, TSub> _liveSubscriptions;
        private readonly Dictionary<ContextBoundKey<TKey>, ParkedSubscription> _parkedSubscriptions;
        /// <summary>
        /// In ticks; 0 means any parked entry expires on the next ClearParkedRequests.
        /// </summary>
        private readonly long _subscriptionParkDuration;

        public TimedRequestCache()
            : this(DefaultSubscriptionParkDuration)
        {
        }

        public TimedRequestCache(long subscriptionParkDuration)
        {
            if (subscriptionParkDuration < 0)
                throw new ArgumentOutOfRangeException(nameof(subscriptionParkDuration));

            _subscriptionParkDuration = subscriptionParkDuration;

            _liveSubscriptions = new Dictionary<ContextBoundKey<TKey>, TSub>();
            _parkedSubscriptions = new Dictionary<ContextBoundKey<TKey>, ParkedSubscription>();
        }

        public void ClearParkedRequests()
        {
            lock (_syncRoot)
            {
                var nowTicks = DateTime.UtcNow.Ticks;
                // Expired entries are collected and removed after the loop, because removing from
                // a Dictionary while enumerating it throws.
                LinkedStackNode<KeyValuePair<ContextBoundKey<TKey>, ParkedSubscription>> expired = null;
                foreach (var item in _parkedSubscriptions)
                {
                    // The comparison is strictly greater: with the 2-second default, an entry
                    // parked at T is released by a clear at T + 2s + 1 tick, but not by one at
                    // exactly T + 2s.
                    if (nowTicks - item.Value.ParkTime > _subscriptionParkDuration)
                    {
                        item.Value.PostRelease(item.Key);
                        expired = expired.PushOrCreate(item);
                    }
                }

                if (expired != null)
                {
                    foreach (var item in expired)
                        _parkedSubscriptions.Remove(item.Key);
                }
            }
        }

        public void Purge()
        {
            lock (_syncRoot)
            {
                foreach (var item in _parkedSubscriptions)
                {
                    item.Value.PostRelease(item.Key);
                }

                _parkedSubscriptions.Clear();
                // Live entries are forgotten without being released; their holders still hold
                // their references.
                _liveSubscriptions.Clear();
            }
        }

        public bool ContainsKey(TKey key)
        {
            lock (_syncRoot)
            {
                // ContextBoundKey.Make pairs the key with a context, and entries are kept apart by
                // that pair; the context is later used to post releases.
                var contextKey = ContextBoundKey.Make(key);
                return _liveSubscriptions.ContainsKey(contextKey) ||
                       _parkedSubscriptions.ContainsKey(contextKey);
            }
        }

        public TSub GetOrAdd(TKey key, SubscriptionMaker requestMaker)
        {
            lock (_syncRoot)
            {
                var contextKey = ContextBoundKey.Make(key);
                if (_liveSubscriptions.TryGetValue(contextKey, out var subscription))
                    return IncRef(subscription);

                // A parked hit moves the subscription back to live, notifies it and adds a
                // reference; its parked release action is dropped without running.
                if (_parkedSubscriptions.TryGetValueAndRemove(contextKey, out var parkedSubscription))
                {
                    subscription = parkedSubscription.Subscription;
                    _liveSubscriptions[contextKey] = subscription;
                    if (subscription is TimedRequestCacheParkAware pa)
                        pa.OnResurrected();

                    return IncRef(parkedSubscription.Subscription);
                }

                // The maker runs under _syncRoot, so it must not call back into this cache from
                // another thread and wait.
                return MakeSubscription(contextKey, requestMaker);
            }
        }

        private TSub MakeSubscription(ContextBoundKey<TKey> contextKey, SubscriptionMaker requestMaker)
        {
            TSub subscription = null;
            // The identity checks stop a late release from removing a newer subscription stored
            // under the same key. The null check covers a call made before the maker returned.
            Action releaseAction = () =>
            {
                if (subscription == null)
                    return;

                lock (_syncRoot)
                {
                    var addCount = 0;
                    if (TryRemoveParkedSubscription(contextKey, subscription))
                        addCount++;

                    if (TryRemoveLiveSubscription(contextKey, subscription))
                        addCount++;
                }
            };

            // Always drops the instance from live. With a non-null release delegate it parks the
            // instance and returns false; otherwise it returns true.
            var releasingCallback = new ReleasingCallback(releaseActionDelegate =>
            {
                if (subscription == null)
                    return true;

                lock (_syncRoot)
                {
                    if (_liveSubscriptions.TryGetValue(contextKey, out var currSubscription) && subscription == currSubscription)
                        _liveSubscriptions.Remove(contextKey);

                    if (releaseActionDelegate != null)
                    {
                        ParkSubscription(contextKey, subscription, releaseActionDelegate);
                        return false;
                    }

                    return true;
                }
            });

            subscription = requestMaker(contextKey.Key, releaseAction, releasingCallback);
            // A null subscription, or one with RefCount 0, is returned to the caller but not
            // cached.
            if (subscription != null && subscription.RefCount > 0)
                _liveSubscriptions[contextKey] = subscription;

            return subscription;
        }


        private bool TryRemoveParkedSubscription(ContextBoundKey<TKey> contextKey, TSub subscription)
        {
            if (_parkedSubscriptions.TryGetValue(contextKey, out var parkedInRecord) && subscription == parkedInRecord.Subscription)
            {
                _parkedSubscriptions.Remove(contextKey);
                return true;
            }

            return false;
        }

        private bool TryRemoveLiveSubscription(ContextBoundKey<TKey> contextKey, TSub subscription)
        {
            if (_liveSubscriptions.TryGetValue(contextKey, out var liveInRecord) && subscription == liveInRecord)
            {
                _liveSubscriptions.Remove(contextKey);
                return true;
            }

            return false;
        }

        private void ParkSubscription(ContextBoundKey<TKey> contextKey, TSub subscription, Action onReleasedCallback)
        {
            // Parking the same instance twice is ignored. A different instance already parked
            // under the key is released first, then replaced.
            if (_parkedSubscriptions.TryGetValue(contextKey, out var parkedInRecord))
            {
                if (subscription == parkedInRecord.Subscription)
                {
                    // This could happen if a subscription was returned to the cache, robot terminated, then the subscription was released - first the parking,
                    // then - releasing action. Nothing harmful - just skip.
                    return;
                }

                // Dispose previously parked with the contextKey key, park this one and notify.
                parkedInRecord.PostRelease(contextKey);
            }

            _parkedSubscriptions[contextKey] = new ParkedSubscription(subscription, onReleasedCallback);
            if (subscription is TimedRequestCacheParkAware pa)
                pa.OnParked();
        }

        private static TSub IncRef(TSub subscription)
        {
            subscription.IncrementRefCount();
            return subscription;
        }

        private static string Sub(ContextBoundKey<TKey> contextKey, TSub subscription) =>
            $"{_traceName}:{contextKey} ({subscription?.GetType() ?? (object)"null"})";

        /// <summary>
        /// ParkTime is taken in UTC ticks when the entry is made and compared against the park
        /// duration in ClearParkedRequests.
        /// </summary>
        private struct ParkedSubscription
        {
            public readonly TSub Subscription;
            public readonly Action ReleaseAction;
            public readonly long ParkTime;

            public ParkedSubscription(TSub subscription, Action releaseAction)
            {
                Subscription = subscription;
                ReleaseAction = releaseAction;
                ParkTime = DateTime.UtcNow.Ticks;
            }

            public void PostRelease(ContextBoundKey<TKey> contextKey)
            {
                // The release runs on the key's context through SafePost rather than inline under
                // the cache lock.
                contextKey.Context.SafePost(ReleaseAction);
            }
        }
    }
}
