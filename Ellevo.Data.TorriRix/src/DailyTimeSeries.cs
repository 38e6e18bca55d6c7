/*
 * Serves one symbol's daily bars as a single series built from two parts: `_head`, an older block
 * from before `_startDate`, and `_tail`, a live query from `_startDate` onward. The constructor
 * waits for the dynamic fields helper to resolve before it opens the live query. `OnTailChanged`
 * then extends the time line and raises `Initialized` and `Changed`. Older history is loaded
 * lazily: when `FromHead` finds a date before the head's first entry after the tail finished
 * downloading, `FetchNewData` fills the head from `TimeSeriesCache` or a one-shot query. Iterators
 * index the head first and the tail after it. `OnReleased` tears everything down once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix {
    using IpcKnownFields = Ellevo.Connectivity.IpcClient.KnownFields;

    /// <summary>
    /// Reference counted: when the last reference is released, `OnReleased` disposes the live
    /// query, any pending request and the fields helper.
    /// </summary>
    internal class DailyTimeSeries : RefCountedImpl, CountedTimeSeries, TimeSeries, WithFieldSetId {
        private readonly AsyncServerConnection _connection;
        private readonly SymbolEntity _symbolEntity;
        private readonly SymbolData _symbolData;
        private readonly string _subscriptionSymbol;
        private readonly DynamicFieldsHelper _dynamicFieldsHelper;
        /// <summary>
        /// Subscription to the helper's resolution; it is disposed in `OnReleased` so the callback
        /// cannot fire afterwards.
        /// </summary>
        private readonly StatusResolver<DynamicFieldsHelper> _helperResolver;
        /// <summary>
        /// Live bars from `_startDate` on. It stays null until the helper resolves as Ready, and
        /// iterator positions past `_head.Count` refer to it.
        /// </summary>
        private ILiveCollectionQueryResult<FieldValues> _tail;
        private AsyncQueryResult<FieldValues> _pendingRequest;
        /// <summary>
        /// Bars dated before `_startDate`. Its indexer yields each bar's time, which is fed to the
        /// time line and to `SetLastTime`.
        /// </summary>
        private CustomFieldsStorage _head;
        /// <summary>
        /// Tracks the one-shot history request or cache load, and is combined into `_status` with
        /// the other sources.
        /// </summary>
        private SynchronizationDummy _pendingRequestStatus = new SynchronizationDummy();
        private CombinedSynchronizationStatus _status;
        private Timer _curveRefreshTimer;
        /// <summary>
        /// Set only once the tail reports a complete download, so `FromHead` does not trigger a
        /// history fetch while the live data is still arriving.
        /// </summary>
        private bool _responseReceived;
        /// <summary>
        /// Cleared after the first lazy history fetch, so a date before all data cannot keep
        /// requesting history.
        /// </summary>
        private bool _fetchNewData = true;
        private bool _disposed;

        private readonly DailyTimeLine _timeLine;
        private readonly BarInterval _barInterval;
        /// <summary>
        /// Earliest date asked for by the history request in `FetchNewData`.
        /// </summary>
        private readonly static Date _minDate = new Date(1960, 1, 1);
        /// <summary>
        /// Open-ended stop date for the live subscription.
        /// </summary>
        private readonly static Date _maxDate = new Date(2200, 1, 1);
        /// <summary>
        /// With today in year Y, `_startYear` is Y-2 and `_startDate` is 1 January of Y-2. The tail
        /// covers dates from there on, and the head covers up to 31 December of Y-3.
        /// </summary>
        private readonly int _startYear;
        private readonly DateTime _startDate;
        /// <summary>
        /// Cached delegate that reduces a bar to its date, used as the key when `From`
        /// binary-searches the tail.
        /// </summary>
        private readonly static Func<FieldValues, DateTime> _dateSelector = DateSelectorImpl;

        public DailyTimeSeries(GvIpcMarketConnection owner,
                               AsyncServerConnection connection,
                               SymbolEntity symbolEntity,
                               FieldSetKey fieldSetKey,
                               Action callOnDispose,
                               ReleasingCallback releasingCallback)
            : base(callOnDispose, releasingCallback, 1) {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _symbolEntity = symbolEntity;
            _symbolData = _symbolEntity.ToSymbolData();
            _subscriptionSymbol = _symbolEntity.GetSubscriptionSymbol();

            _status = new CombinedSynchronizationStatus();
            _status.PropertyChanged += OnStatusChanged;
            // `AggregationType.None` is passed, so bars come back at the daily interval. The
            // storage made here is a placeholder until the helper resolves and it is recreated.
            _dynamicFieldsHelper = owner.GetDynamicFieldsHelper(fieldSetKey, AggregationType.None);
            _head = _dynamicFieldsHelper.CreateStorage();

            // The series reports not ready until both the helper and the pending history request
            // are ready.
            _status.Add(_dynamicFieldsHelper, _pendingRequestStatus);

            _timeLine = new DailyTimeLine(DaysOfWeek.Default);
            _barInterval = BarInterval.OneDay;
            _startYear = DateTime.Today.Year - 2;
            _startDate = new DateTime(_startYear, 1, 1);

            TraceExt.TraceInfo(GetType().Name, $"Creating time series. {Description}");

            // Runs when the helper resolves. Only a Ready result opens the live query. Otherwise
            // the helper stays in `_status`, so its state keeps feeding `Status` and
            // `ErrorMessage`.
            _helperResolver = _dynamicFieldsHelper.OnResolved(
                                   () => {
                                       if(_dynamicFieldsHelper.Status == SynchronizationStatus.Ready) {
                                           // Storage is rebuilt because the resolved field set can
                                           // differ from the one used for the placeholder.
                                           _head = _dynamicFieldsHelper.CreateStorage();
                                           _tail = MakeLiveQuery();
                                           _tail.ListChanged += OnTailChanged;

                                           // From here on, readiness follows the tail's download
                                           // instead of the helper.
                                           _status.Add(new DownloadStatusWrapper(_tail));
                                           _status.Remove(_dynamicFieldsHelper);

                                           FieldsChanged?.Invoke(this, new FieldsChangedEventArgs(this));
                                       }
                                   });
        }

        private IList<FieldValues> TailCollection => _tail;

        /// <summary>
        /// Builds the live subscription from `_startDate` to `_maxDate`. Symbols without a calendar
        /// use the typed daily advise query, with ISO parameters, rollover and query version 3.
        /// Symbols with a calendar send a script query string that carries the calendar. Both order
        /// rows by the date key and pass the key through `Normalize`.
        /// </summary>
        private ILiveCollectionQueryResult<FieldValues> MakeLiveQuery() {
            var startDate = new Date(_startDate);
            var stopDate = _maxDate;
            // Falls back to the UTC trade time field when the helper has no historic key field.
            var dateLabel = _dynamicFieldsHelper.HistoricKeyField ?? AsyncQueryHelpers.TradeDateTimeUtcFid;

            if(string.IsNullOrEmpty(_symbolData.Calendar)) {
                var lcq = QueryGenerators.AdviseDaily(_connection)
                                         .Where(row => row.PriceSymbol == _subscriptionSymbol && row.DailyBarInterval == _barInterval)
                                         .Where(row => row.ChartStartDate == startDate && row.ChartStopDate == stopDate)
                                         .WhereIsoParams(_symbolData.IsoParams)
                                         .WhereRollover(_symbolData.Rollover)
                                         .WhereQueryVersion(3);
                return lcq.SelectOrderedByKey(_dynamicFieldsHelper.QueryFields, dateLabel, null, Normalize);
            } else {
                var conds = ScriptRequestHelper.MakeConditionsList(_symbolData, _barInterval, new QueryDatesCondition(startDate, stopDate),
                                                                   ScriptRequestHelper.QueryVersionConditionString(3));
                // The script request names its fields explicitly, so the date key is merged into
                // the query field names. `OverrideSendFields("")` follows for that reason.
                var mergedSet = dateLabel.Merge(_dynamicFieldsHelper.QueryFields.Select(field => field.Name));
                var queryString = ScriptRequestHelper.MakeCalendarQueryString(ScriptRequestHelper.AdviseDailyRequest, mergedSet,
                                                                              conds, _symbolData.Calendar);
                var query = QueryGenerators.MarketScriptCollectionSubscription(_connection)
                                           .Where(queryString)
                                           .OverrideSendFields("");
                return query.SelectOrderedByKey(_dynamicFieldsHelper.QueryFields, dateLabel, null, Normalize);
            }
        }

        /// <summary>
        /// The time line's last time comes from the newest tail bar if there is one, otherwise from
        /// the newest head entry. With both empty it is left unchanged.
        /// </summary>
        private void SetLastTime() {
            DateTime? dt = null;
            var tail = TailCollection;
            if(tail != null && tail.Count > 0) {
                dt = tail[tail.Count - 1].Time;
            } else if(_head.Count > 0) {
                dt = _head[_head.Count - 1];
            }

            if(dt != null) {
                _timeLine.LastTime = dt.Value;
            }
        }

        public TimeLine TimeLine => _timeLine;

        private void OnStatusChanged(object sender, PropertyChangedEventArgs args) {
            PropertyChanged?.Invoke(this, args);
        }

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        public event EventHandler<TimeSeriesChangedEventArgs> Changed;
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

        private void OnTailChanged(object sender, ListChangedEventArgs args) {
            // Any list change counts as a response, but only a complete download enables the lazy
            // history fetch in `FromHead`.
            if(_tail.DownloadStatus == DownloadStatus.Complete) {
                _responseReceived = true;
            }

            // `Initialized` fires once, on the first tail notification, even if that notification
            // carries no bars.
            if(!IsInitialized) {
                IsInitialized = true;
                Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            }

            var tail = TailCollection;
            // A reset re-adds every tail bar to the time line and raises `Changed` without a
            // range. Single-row changes raise `Changed` only for that bar's date.
            if(args.ListChangedType == ListChangedType.Reset) {
                foreach(var bar in _tail) {
                    _timeLine.Include(bar.Time.Value);
                }

                if(tail != null) {
                    var dummy = tail.Count;
                }

                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            } else if(args.ListChangedType == ListChangedType.ItemAdded ||
                      args.ListChangedType == ListChangedType.ItemChanged) {
                // `NewIndex` is the row's position within the tail, not within the combined head
                // and tail.
                var bar = tail[args.NewIndex];
                var newDate = bar.Time.Value.Date;
                _timeLine.Include(newDate);
                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, newDate, newDate));
            }

            SetLastTime();
        }

        /// <summary>
        /// `async void`: it runs until the first await and then returns to `FetchNewData`. If
        /// `Load` completes synchronously, `_head` is replaced before the caller resumes, which is
        /// what `FromHead` checks for.
        /// </summary>
        private async void LoadFromCache() {
            var data = await TimeSeriesCache.Load(_symbolData, _dynamicFieldsHelper.Fields, _startYear - 1);
            // The series may have been released while the cache load was pending, and then nothing
            // is updated.
            if(_disposed)
                return;

            // A cache miss, where `data` is null, falls back to the network request without trying
            // the cache again.
            if(data != null) {
                _pendingRequestStatus.Status = SynchronizationStatus.Ready;
                using(data) {
                    _head = data.Storage;

                    // Cut the cached rows at `_startDate`, because those dates are supplied by the
                    // tail. A negative search result is complemented into the insertion point. For
                    // example, `~index` 40 on 50 rows removes rows 40 to 49.
                    var index = _head.BinarySearch(_startDate);
                    index = index < 0 ? ~index : index;
                    if(index < _head.Count) {
                        _head.RemoveRange(index, _head.Count - index);
                    }
                }

                for(var i = 0; i < _head.Count; i++) {
                    _timeLine.Include(_head[i]);
                }

                // Events and the last time are updated only if the cache held at least one row
                // before `_startDate`.
                if(_head.Count > 0) {
                    if(!IsInitialized) {
                        IsInitialized = true;
                        Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                    }
                    Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                    SetLastTime();
                }
            } else {
                FetchNewData(false);
            }
        }

        /// <summary>
        /// Loads bars before `_startDate`, first trying the cache when asked and allowed, otherwise
        /// with a one-shot query. The status is set to Processing first, so `Status` reports the
        /// load.
        /// </summary>
        private void FetchNewData(bool loadFromCache) {
            _pendingRequestStatus.Status = SynchronizationStatus.Processing;
            if(loadFromCache && IsCacheable()) {
                LoadFromCache();
                return;
            }

            // Clip prior to start date.
            var startDate = _minDate;
            // The stop date is the day before `_startDate`, so this range ends where the live tail
            // begins.
            var stopDate = new Date(_startYear - 1, 12, 31);

            var dateLabel = _dynamicFieldsHelper.HistoricKeyField ?? AsyncQueryHelpers.TradeDateTimeUtcFid;
            if(string.IsNullOrEmpty(_symbolData.Calendar)) {
                var query = QueryGenerators.GetDaily(_connection).Async
                                           .Where(row => row.PriceSymbol == _subscriptionSymbol && row.DailyBarInterval == _barInterval)
                                           .Where(row => row.ChartStartDate == startDate && row.ChartStopDate == stopDate);
                // ISO parameters and rollover are added only when present, and rollover only when
                // `IsValid()`.
                if(_symbolData.IsoParams != null) {
                    query = query.Where(_symbolData.IsoParams.IsoAwareQueryCondition());
                }
                if(_symbolData.Rollover != null && _symbolData.Rollover.IsValid()) {
                    query = query.Where(_symbolData.Rollover.RolloverSubcondition());
                }
                _pendingRequest = query.Select(_dynamicFieldsHelper.QueryFields, dateLabel, Normalize);
            } else {
                var conds = ScriptRequestHelper.MakeConditionsList(_symbolData, _barInterval, new QueryDatesCondition(startDate, stopDate));
                var queryFields = dateLabel.Merge(_dynamicFieldsHelper.QueryFields.Select(field => field.Name));
                var queryString = ScriptRequestHelper.MakeCalendarQueryString(ScriptRequestHelper.GetDailyRequest, queryFields, conds,
                                                                              _symbolData.Calendar);
                _pendingRequest = QueryGenerators.MarketScriptQuery(_connection).Async.Where(queryString).OverrideSendFields("")
                                                 .Select(_dynamicFieldsHelper.QueryFields, dateLabel, Normalize);
            }

            // The handler runs once on response. The request is disposed and cleared afterwards,
            // whatever the outcome, and the status is set to Ready even when the download is
            // incomplete or empty.
            _pendingRequest.ResponseReceived += dummy => {
                                                    _pendingRequestStatus.Status = SynchronizationStatus.Ready;
                                                    if(_pendingRequest.DownloadStatus == DownloadStatus.Complete && _pendingRequest.Any()) {
                                                        // `TakeWhile` relies on the response being in date
                                                        // order: it stops at the first bar on or after
                                                        // `_startDate`, leaving the tail's range to the
                                                        // tail.
                                                        var newItems = _pendingRequest.Where(bar => bar.Time.HasValue)
                                                                         .TakeWhile(bar => bar.Time < _startDate);
                                                        // Fetched bars are older than everything in `_head`,
                                                        // so they are put in front of it.
                                                        _head = CustomFieldsStorage.Concat(newItems, _head, _dynamicFieldsHelper.Fields);
                                                        for(var i = 0; i < _head.Count; i++) {
                                                            _timeLine.Include(_head[i]);
                                                        }
                                                        if(IsCacheable()) {
                                                            TimeSeriesCache.Save(_symbolData, _head, _startYear - 1);
                                                        }
                                                    }

                                                    _pendingRequest.Dispose();
                                                    _pendingRequest = null;

                                                    if(_head.Count > 0) {
                                                        if(!IsInitialized) {
                                                            IsInitialized = true;
                                                            Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                                                        }
                                                        Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                                                        SetLastTime();
                                                    }
                                                };
        }

        /// <summary>
        /// Returns an iterator positioned at the last bar on or before `dt`. Combined positions run
        /// through the head first, then the tail at `_head.Count + i`.
        /// </summary>
        public Iterator<FieldReader> From(DateTime dt) {
            if(_disposed)
                throw new ObjectDisposedException(nameof(DailyTimeSeries));

            if(!_dynamicFieldsHelper.HasQueryFields) {
                return EmptyIterator<FieldReader>.Instance;
            }

            // `_tail` is null until the helper resolves, and then only the head can be searched.
            var listCopy = TailCollection;
            if(listCopy == null)
                return FromHead(dt);

            // A negative result is treated as the complement of the insertion point.
            var index = listCopy.BinarySearch(0, listCopy.Count, dt, _dateSelector);
            if(index >= 0) {
                return new CustomFieldsIterator(_head, listCopy, _dynamicFieldsHelper.Fields, _head.Count + index, _dynamicFieldsHelper.MidPointSimulator);
            } else if(index != -1) {
                // No exact match: step back one from the insertion point to the previous bar. For
                // example, with tail dates 3rd, 4th and 6th and a `dt` of the 5th, `~index` is 2
                // and the position is `_head.Count + 1`, the 4th.
                return new CustomFieldsIterator(_head, listCopy, _dynamicFieldsHelper.Fields, _head.Count + ~index - 1, _dynamicFieldsHelper.MidPointSimulator);
            } else {
                // Only a result of -1 reaches here: `dt` is before the first tail bar, or the tail
                // is empty, so the head is searched.
                return FromHead(dt);
            }
        }

        private Iterator<FieldReader> FromHead(DateTime dt) {
            // Same convention as in `From`: an exact match positions there, otherwise at the entry
            // before the insertion point.
            var index = _head.BinarySearch(dt);
            if(index >= 0) {
                return new CustomFieldsIterator(_head, _tail, _dynamicFieldsHelper.Fields, index, _dynamicFieldsHelper.MidPointSimulator);
            }

            // A result of -1 means `dt` is earlier than the first head entry, or the head is
            // empty. Once the tail has fully arrived, the older history is fetched, at most once
            // per series.
            if(index == -1 && _responseReceived && _fetchNewData) {
                _fetchNewData = false; // one refetch attempt is enough
                var head = _head;
                FetchNewData(true);
                // depending on caching configuration, the fetched data may replace the current head synchronously
                if(!ReferenceEquals(_head, head)) {
                    return FromHead(dt); // retry
                }
            }

            // Can be -1 early on in the load or if the date is too early.
            return new CustomFieldsIterator(_head, _tail, _dynamicFieldsHelper.Fields, ~index - 1, _dynamicFieldsHelper.MidPointSimulator);
        }

        /// <summary>
        /// Assumes every bar in the tail has a time, since `.Value` is read without checking.
        /// </summary>
        private static DateTime DateSelectorImpl(FieldValues bar) {
            return bar.Time.Value.Date;
        }

        public IEnumerable<Field> AvailableFields => _dynamicFieldsHelper.GetAvailableFields();
        public Field DefaultField => _dynamicFieldsHelper.DefaultField;
        FieldSetId WithFieldSetId.Id => _dynamicFieldsHelper.FieldSetId;

        /// <summary>
        /// Series are cached except for symbols shaped like `name[...]`, formula symbols, local
        /// symbols, and expressions for which `IsDataVeldeliaRoot` holds.
        /// </summary>
        private bool IsCacheable() {
            if(IsAliasForForwardContract(_subscriptionSymbol) ||
               _symbolEntity.IsFormulaType() ||
               _symbolEntity.IsLocalSymbol() ||
               ForwardCurveHelpers.IsDataVeldeliaRoot(_symbolEntity?.Expression)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Guarded by `_disposed`, so a second release does nothing. Handlers are cleared first, so
        /// no events are raised during teardown.
        /// </summary>
        protected override void OnReleased() {
            if(_disposed) {
                return;
            }

            TraceExt.TraceInfo(GetType().Name, $"Disposing of time series. {Description}");

            Initialized = null;
            Changed = null;
            PropertyChanged = null;
            FieldsChanged = null;

            if(_tail != null) {
                _tail.ListChanged -= OnTailChanged;
                _tail.Dispose();
                _tail = null;
            }

            if(_pendingRequest != null) {
                _pendingRequest.Dispose();
                _pendingRequest = null;
            }

            if(_curveRefreshTimer != null) {
                _curveRefreshTimer.Dispose();
                _curveRefreshTimer = null;
            }
            // The resolver is disposed before the helper, so its callback cannot run against a
            // disposed helper.
            _helperResolver.Dispose();
            _dynamicFieldsHelper.Dispose();
            _status.PropertyChanged -= OnStatusChanged;
            _status.Clear();
            IsInitialized = false;
            _disposed = true;
        }

        /// <summary>
        /// Position -1 places the iterator before the first head entry.
        /// </summary>
        public Iterator<FieldReader> GetIterator() {
            if(_disposed)
                throw new ObjectDisposedException(nameof(DailyTimeSeries));

            if(!_dynamicFieldsHelper.HasQueryFields) {
                return EmptyIterator<FieldReader>.Instance;
            }

            // `_tail` may be null here, before the helper resolves.
            return new CustomFieldsIterator(_head, _tail, _dynamicFieldsHelper.Fields, -1, _dynamicFieldsHelper.MidPointSimulator);
        }

        public IEnumerator<FieldReader> GetEnumerator() => GetIterator();
        IEnumerator IEnumerable.GetEnumerator() => GetIterator();

        public SynchronizationStatus Status {
            get {
                if(_disposed)
                    throw new ObjectDisposedException(nameof(DailyTimeSeries));

                return _status.Status;
            }
        }

        public string ErrorMessage {
            get {
                if(_disposed)
                    throw new ObjectDisposedException(nameof(DailyTimeSeries));

                return _status.ErrorMessage;
            }
        }

        private string Description {
            get {
                return $"Aggregation: {_dynamicFieldsHelper.AggregationType}; Symbol: {_symbolEntity}; Reference count: {RefCount};";
            }
        }

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Drops the time of day from query keys, so each bar is keyed by its date alone.
        /// </summary>
        private static DateTime? Normalize(DateTime? dt) {
            if(!dt.HasValue) {
                return null;
            }

            return dt.Value.Date;
        }

        /// <summary>
        /// True for any symbol with at least one character followed by a bracketed, non-empty
        /// suffix at the end, such as `ABC[X]`.
        /// </summary>
        private static bool IsAliasForForwardContract(string symbol) {
            return _isForward.IsMatch(symbol);
        }

        private static readonly System.Text.RegularExpressions.Regex _isForward = new System.Text.RegularExpressions.Regex("^.+\\[.+\\]$");
        private static readonly TimeSpan _curveRefreshInterval = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Passed straight to the fields helper, without the disposal check the other public
        /// members make.
        /// </summary>
        public SynchronizedResult<HistoryViewSpec> GetHistoryViewSpec() {
            return _dynamicFieldsHelper.GetHistoryViewSpec();
        }
    }
}
