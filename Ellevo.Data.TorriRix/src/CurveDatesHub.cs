/*
 * Caches per-symbol curve date lists fetched over an Avalanche connection, and hands callers
 * objects that report the dates, a load status and an error message. GetCurveDates first looks for
 * a short-lived static snapshot, then for a live entry, and only otherwise starts a live query. A
 * live entry hands out one reference-counted view per synchronization context. When its query
 * loads, the live entry sorts the dates, stores a five-second snapshot back in the hub through a
 * callback, and posts the new state to its views. When the last view is released, the hub drops
 * the live entry and the query is disposed once.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Both caches are guarded by _syncRoot, and each holds at most one entry per symbol.
    /// </summary>
    internal sealed class CurveDatesHub
    {
        /// <summary>
        /// A fixed snapshot of a loaded date list. It always reports Loaded with no error, never
        /// raises PropertyChanged and has nothing to dispose, so GetCurveDates returns the same
        /// instance whatever sync context is asked for.
        /// </summary>
        public sealed class StaticCurveDates : CurveDates, WithSynchronizationStatus
        {
            /// <summary>
            /// A null timeToLive leaves ExpirationTime null, which GetCurveDates treats as never
            /// expiring. Otherwise the entry expires that long after construction, measured in UTC.
            /// </summary>
            public StaticCurveDates(string symbol, ReadOnlyArray<DateTime> dates, TimeSpan? timeToLive = null)
            {
                Symbol = symbol;
                Dates = dates;
                if (timeToLive != null)
                    ExpirationTime = DateTime.UtcNow + timeToLive.Value;
            }

            public DateTime? ExpirationTime { get; }

            public string Symbol { get; }

            public ReadOnlyArray<DateTime> Dates { get; }

            SynchronizationStatus WithSynchronizationStatus.Status { get { return SynchronizationStatus.Loaded; } }

            string WithSynchronizationStatus.ErrorMessage { get { return null; } }

            event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged { add { } remove { } }

            void IDisposable.Dispose() { }
        }

        public CurveDatesHub(IAvalancheConnection connection)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));

            _syncRoot = new object();
            _staticCache = new Dictionary<string, StaticCurveDates>();
            _liveCache = new Dictionary<string, LiveCurveDates>();
        }

        public CurveDates GetCurveDates(string symbol, SyncContextKey syncContext)
        {
            if (symbol == null)
                throw new ArgumentNullException(nameof(symbol));
            LiveCurveDates liveCurveDates = null;
            lock (_syncRoot)
            {
                // A snapshot is served while ExpirationTime is at or after now. For example, one
                // stored at time T with the five-second lifetime is returned up to T+5s; the first
                // lookup after that removes it and falls through to the live cache.
                if (_staticCache.TryGetValue(symbol, out var curveDates))
                {
                    if (curveDates.ExpirationTime == null || curveDates.ExpirationTime.Value >= DateTime.UtcNow)
                        return curveDates;
                    _staticCache.Remove(symbol);
                }
                // An existing live entry adds or reuses the view for this context, so concurrent
                // callers for one symbol share a single query.
                if (_liveCache.TryGetValue(symbol, out liveCurveDates))
                    return liveCurveDates.GetPerContextView(syncContext);
                // The callbacks capture symbol and this liveCurveDates variable, which is how the
                // release callback later recognises its own entry.
                liveCurveDates = new LiveCurveDates(_connection, syncContext, symbol,
                    OnCurveDatesLoaded, OnCurveDatesNoLongerNeeded);
                _liveCache[symbol] = liveCurveDates;
                return liveCurveDates.GetPerContextView(syncContext);
            }

            // Called by the live entry after each successful load. It replaces any snapshot for
            // the symbol, so lookups in the next five seconds skip the live cache.
            void OnCurveDatesLoaded(string key, ReadOnlyArray<DateTime> dates)
            {
                lock (_syncRoot)
                    _staticCache[key] = new StaticCurveDates(key, dates, TimeSpan.FromSeconds(5));
            }

            // Removes the live entry only if the cache still holds this very instance. A release
            // that arrives after Purge, or after a newer entry was created for the symbol, leaves
            // that newer entry in place.
            void OnCurveDatesNoLongerNeeded()
            {
                lock (_syncRoot)
                {
                    if (_liveCache.TryGetValue(symbol, out var curveDates) && curveDates == liveCurveDates)
                        _liveCache.Remove(symbol);
                }
            }
        }

        /// <summary>
        /// Drops every cached entry without disposing live entries. Views already handed out are
        /// not touched here, and the next GetCurveDates for a symbol starts a new query.
        /// </summary>
        public void Purge()
        {
            lock(_syncRoot)
            {
                _staticCache.Clear();
                _liveCache.Clear();
            }
        }

        /// <summary>
        /// Owns one query filtered to a symbol, plus a list of views, one per synchronization
        /// context, that mirror the query's dates, status and error message.
        /// </summary>
        private sealed class LiveCurveDates
        {
            /// <summary>
            /// A view bound to one synchronization context. It hands RefCountedImpl a starting
            /// count of one, for the caller that created it, and the release action that removes it
            /// from the owner's list.
            /// </summary>
            private sealed class PerContextView : RefCountedImpl, CurveDates, WithSynchronizationStatus
            {
                public string Symbol { get; }

                public SyncContextKey SyncContext { get; }

                public PerContextView(SyncContextKey syncContext, string symbol, Action onReleasedAction,
                    ReadOnlyArray<DateTime> dates, SynchronizationStatus status, string? errorMessage)
                    : base(onReleasedAction, startRefCount: 1)
                {
                    Symbol = symbol;
                    SyncContext = syncContext;
                    Dates = dates;
                    Status = status;
                    ErrorMessage = errorMessage;
                }

                public ReadOnlyArray<DateTime> Dates { get; private set; }

                public SynchronizationStatus Status { get; private set; }

                public string? ErrorMessage { get; private set; }

                public event PropertyChangedEventHandler? PropertyChanged;

                /// <summary>
                /// Posts the change to the view's own context, so the properties are written and
                /// PropertyChanged is raised there rather than on the caller's thread.
                /// </summary>
                public void Update(ReadOnlyArray<DateTime> dates, SynchronizationStatus status, string? errorMessage)
                {
                    SyncContext.Post(_ =>
                    {
                        var datesChanged = Dates != dates;
                        var statusChanged = Status != status;
                        var errorMessageChanged = !string.Equals(ErrorMessage, errorMessage);
                        Dates = dates;
                        Status = status;
                        ErrorMessage = errorMessage;
                        // A status change raises one all-properties event. A change of dates alone
                        // raises Dates, or all properties if the error message also changed. A
                        // change of only the error message raises its own event, and no change
                        // raises nothing.
                        if (statusChanged)
                        {
                            PropertyChanged?.Invoke(this,
                                NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
                        }
                        else if (datesChanged)
                        {
                            PropertyChanged?.Invoke(this,
                                errorMessageChanged ? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs
                                                    : new PropertyChangedEventArgs(nameof(Dates)));
                        }
                        else if (errorMessageChanged)
                        {
                            PropertyChanged?.Invoke(this,
                                WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
                        }
                    }, null);
                }
            }

            public LiveCurveDates(IAvalancheConnection connection, SyncContextKey homeContext, string symbol,
                                 Action<string, ReadOnlyArray<DateTime>> onLoaded, Action onReleased)
            {
                if (connection == null)
                    throw new ArgumentNullException(nameof(connection));

                _symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
                _homeContext = homeContext ?? throw new ArgumentNullException(nameof(homeContext));
                _onLoaded = onLoaded ?? throw new ArgumentNullException(nameof(onLoaded));
                _onReleased = onReleased ?? throw new ArgumentNullException(nameof(onReleased));
                _perContextViews = new List<KeyValuePair<SyncContextKey, PerContextView>>();
                _dates = ReadOnlyArray<DateTime>.Empty;

                // Rows for other symbols are filtered out. An empty or null OnDate becomes null,
                // and any other value is parsed with the invariant culture.
                _query = connection.GetCurveDates()
                    .Where(row => row.Symbol == symbol)
                    .Select(row => string.IsNullOrEmpty(row.OnDate) ? (Date?)null : Date.Parse(row.OnDate, CultureInfo.InvariantCulture));
                _query.PropertyChanged += OnQueryPropertyChanged;
            }

            /// <summary>
            /// Returns this context's view after incrementing its count, or creates one seeded with
            /// the current dates, status and error, so a late caller sees already-loaded data at
            /// once.
            /// </summary>
            public CurveDates GetPerContextView(SyncContextKey syncContext)
            {
                PerContextView? newPerContextView = null;
                lock (_perContextViews)
                {
                    int count = _perContextViews.Count;
                    for (int i = 0; i < count; i++)
                    {
                        var item = _perContextViews[i];
                        if (SyncContextKey.Equals(syncContext, item.Key))
                        {
                            item.Value.IncrementRefCount();
                            return item.Value;
                        }
                    }

                    newPerContextView = new PerContextView(syncContext, _symbol, onReleasedAction: () =>               
                    {
                        bool noMoreViews = false;
                        lock (_perContextViews)
                        {
                            int count = _perContextViews.Count;
                            for (int i = 0; i < count; i++)
                            {
                                var item = _perContextViews[i];
                                // The instance check keeps a stale release from removing a newer
                                // view created for the same context.
                                if (SyncContextKey.Equals(item.Key, syncContext) && item.Value == newPerContextView)
                                {
                                    _perContextViews.RemoveAt(i--);
                                    if (_perContextViews.Count <= 0)
                                        noMoreViews = true;
                                    break;
                                }
                            }
                        }
                        // Runs after leaving the list lock. The hub callback takes _syncRoot, and
                        // GetCurveDates takes _syncRoot before this lock, so calling it inside
                        // would invert that lock order.
                        if (noMoreViews)
                            OnNoMorePerContextViews();
                    }, dates: _dates, status: _status, errorMessage: _errorMessage);
                    _perContextViews.Add(new KeyValuePair<SyncContextKey, PerContextView>(syncContext, newPerContextView));
                    return newPerContextView;
                }
            }

            private void OnQueryPropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                // Only status changes are acted on, and download statuses other than Success and
                // Error leave the state unchanged.
                if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true))
                {
                    switch (_query.DownloadStatus)
                    {
                        case DownloadStatus.Success:
                            _status = SynchronizationStatus.Loaded;
                            _errorMessage = null;
                            HandleResponse(_query);
                            break;

                        // On error the previously loaded dates are kept; only the status and
                        // message change.
                        case DownloadStatus.Error:
                            _status = SynchronizationStatus.Error;
                            _errorMessage = _query.ErrorDescription?.ToString();
                            NotifyPerContextViews();
                            break;
                    }
                }
            }

            private void HandleResponse(IEnumerable<Date?> query)
            {
                // Null dates are dropped and the rest are sorted ascending. For example, rows
                // yielding null, D2, D1 give [D1, D2].
                var dates = query.Where(date => date != null).Select(date => date!.Value.AsDateTime).ToArray();
                Array.Sort(dates);

                _dates = dates.AsReadOnlyArray();
                // Hands the sorted list to the hub, so it becomes the five-second snapshot before
                // the views are notified.
                _onLoaded(_symbol, _dates);

                NotifyPerContextViews();
            }

            private void NotifyPerContextViews()
            {
                // Reads the three fields once, so every view receives the same state even if
                // another callback changes them meanwhile.
                var dates = _dates;
                var status = _status;
                var errorMessage = _errorMessage;
                lock (_perContextViews)
                {
                    foreach (var item in _perContextViews)
                        item.Value.Update(dates, status, errorMessage);
                }
            }

            private void OnNoMorePerContextViews()
            {
                // Lets the hub drop this entry first. If a view was added before that removal, the
                // entry is still in use and the query is kept.
                _onReleased();
                lock (_perContextViews)
                {
                    if (_perContextViews.Count > 0)
                        return;
                }
                // The compare-exchange from 0 to 1 lets only the first caller unsubscribe and
                // dispose the query.
                if (Interlocked.CompareExchange(ref _releaseState, value: 1, comparand: 0) == 0)
                {
                    _query.PropertyChanged -= OnQueryPropertyChanged;
                    _query.Dispose();
                }
            }

            private readonly string _symbol;
            private readonly SyncContextKey _homeContext;
            private readonly IAsyncQueryResult<Date?> _query;
            private readonly Action _onReleased;
            private readonly Action<string, ReadOnlyArray<DateTime>> _onLoaded;
            private readonly List<KeyValuePair<SyncContextKey, PerContextView>> _perContextViews;
            private int _releaseState;
            private ReadOnlyArray<DateTime> _dates;
            private SynchronizationStatus _status;
            private string? _errorMessage;
        }

        private readonly object _syncRoot;
        private readonly Dictionary<string, StaticCurveDates> _staticCache;
        private readonly Dictionary<string, LiveCurveDates> _liveCache;
        private readonly IAvalancheConnection _connection;
    }
}
