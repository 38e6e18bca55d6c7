/*
 * Hands out one shared view of a live list or live map per synchronization context, keyed by
 * SyncContextKey.Current. The first Value read on a context creates a view over Real and caches
 * it. Later reads on the same context add a reference to the cached view and return it. Each view
 * gets a release action that removes its entry under the same lock, so the next read after release
 * builds a fresh view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    internal sealed class PerThreadLiveList<T> : LiveCollectionProxyBase<T>
    {
        /// <summary>
        /// The Value getter and the release callbacks both take this dictionary's lock, so lookups,
        /// adds and removals never overlap.
        /// </summary>
        private readonly Dictionary<SyncContextKey, SynchronizedLiveListView<T>> _wrappers = new Dictionary<SyncContextKey, SynchronizedLiveListView<T>>();

        public PerThreadLiveList([NotNull] Func<LiveList<T>> real) : base(real) { }
        public PerThreadLiveList([NotNull] Func<IAsyncQueryResult<T>> query) : base(query) { }

        public DisposableLiveList<T> Value
        {
            get
            {
                var context = SyncContextKey.Current;
                lock (_wrappers)
                {
                    if (_wrappers.TryGetValue(context, out var existingView))
                    {
                        // The cached view gains a reference for this caller instead of a second
                        // view being built for the same context.
                        existingView.IncrementRefCount();
                        return existingView;
                    }

                    // The release callback captures this context, so it removes only this
                    // context's entry and leaves other contexts' views alone.
                    var result = new SynchronizedLiveListView<T>(Real, () =>
                     {
                         lock (_wrappers)
                             _wrappers.Remove(context);
                     });
                    _wrappers.Add(context, result);
                    return result;
                }
            }
        }
    }

    internal sealed class PerThreadLiveMap<K, V> : LiveCollectionProxyBase<V>
    {
        private readonly Dictionary<SyncContextKey, SynchronizedLiveMapView<K, V>> _wrappers = new Dictionary<SyncContextKey, SynchronizedLiveMapView<K, V>>();

        private readonly Func<V, K> _keySelector;
        private readonly IEqualityComparer<K> _comparer;

        public PerThreadLiveMap([NotNull] Func<LiveList<V>> real, [NotNull] Func<V, K> keySelector, [NotNull] IEqualityComparer<K> comparer) : base(real)
        {
            _keySelector = keySelector ?? throw new ArgumentNullException(nameof(keySelector));
            _comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
        }

        public PerThreadLiveMap([NotNull] Func<IAsyncQueryResult<V>> query, [NotNull] Func<V, K> keySelector, [NotNull] IEqualityComparer<K> comparer) : base(query)
        {
            _keySelector = keySelector ?? throw new ArgumentNullException(nameof(keySelector));
            _comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
        }

        public DisposableLiveMap<K, V> Value
        {
            get
            {
                var context = SyncContextKey.Current;
                lock (_wrappers)
                {
                    if (_wrappers.TryGetValue(context, out var existingView))
                    {
                        existingView.IncrementRefCount();
                        return existingView;
                    }

                    var releasedAction = new Action(() =>
                    {
                        lock (_wrappers)
                            _wrappers.Remove(context);
                    });
                    // The key selector and comparer are shared by every context's view; only the
                    // view instance differs per context.
                    var result = new SynchronizedLiveMapView<K, V>(Real, _keySelector, _comparer, releasedAction);
                    _wrappers.Add(context, result);
                    return result;
                }
            }
        }
    }
}
