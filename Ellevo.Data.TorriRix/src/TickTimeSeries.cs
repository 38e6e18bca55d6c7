/*
 * Presents one symbol's tick history as a single series built from two parts: a live query from
 * today's UTC date onward (the tail) and older ticks loaded one day at a time into storage placed
 * before it (the head). Until the dynamic fields helper resolves successfully there is no tail;
 * once it does, the head is rebuilt and the live query starts. Older data loads lazily when `From`
 * asks for a time before what is loaded. A daily request finds past days with volume, then
 * `FetchPastDayTicks` loads those days one at a time, from the last entry of the list back.
 * `_pendingRequestStatus` is Wait while a request runs, and it and the tail's download state feed
 * the combined `Status`.
 */
namespace Ellevo.Data.TorriRix
{
    using Ellevo.Connectivity.IpcClient;
    using QuadeRex;
    using QuadeRex.Collections;
    using QuadeRex.Diagnostics;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    internal class TickTimeSeries : RefCountedImpl, CountedTimeSeries, WithFieldSetId
    {
        const string __traceCategory = "TimeSeries";

        readonly AsyncServerConnection _connection;
        readonly SymbolEntity _symbolEntity;
        readonly string _symbol;
        /// <summary>
        /// Null until the fields helper resolves with Ok; while it is null, `From` searches only
        /// the head.
        /// </summary>
        LiveCollectionQueryResult<KnownFields, FieldValues>? _tail;
        AsyncQueryResult<FieldValues>? _ticksRequest;
        /// <summary>
        /// Ticks from past days, kept in time order before the tail; global positions count the
        /// head first, so tail item n is at `_head.Count + n`.
        /// </summary>
        CustomFieldsStorage _head;
        /// <summary>
        /// Set by hand: Wait while a daily or tick request is running, OutOfSync after an
        /// unrecoverable error, Ok otherwise.
        /// </summary>
        readonly SynchronizationDummy _pendingRequestStatus = new SynchronizationDummy();
        readonly CombinedSynchronizationStatus _status;
        ViewTimeLine _timeLine;
        readonly DynamicFieldsHelper _dynamicFieldsHelper;
        readonly StatusResolver<DynamicFieldsHelper> _helperResolver;
        bool _disposed;
        bool _hasTailTicks;
        bool _outOfMemory;
        AsyncQueryResult<DailyRecord>? _dailyRequest;
        /// <summary>
        /// Days with volume that are still to be loaded. Null means no daily request has completed
        /// since creation or the last reset; an empty list means the current batch of days is used
        /// up.
        /// </summary>
        List<DateTime>? _dailyBars;
        /// <summary>
        /// Lower bound of the days the daily requests have covered so far, used to place the next
        /// 200-day batch further back.
        /// </summary>
        DateTime? _earliestFetchedDate;
        /// <summary>
        /// Earliest tick time known to be loaded; `FromHead` only fetches for times before it.
        /// </summary>
        DateTime? _earliestFetchedDateWithTicks;
        /// <summary>
        /// Earliest time asked for while a fetch could not start, replayed through `From` when
        /// `FetchNewData` runs out of other work.
        /// </summary>
        DateTime? _earliestDateQueuedForFetch;

        public TickTimeSeries(
            GvIpcMarketConnection owner,
            AsyncServerConnection connection,
            SymbolEntity symbolEntity,
            FieldSetKey fieldSetKey,
            Action callOnDispose,
            AggregationType aggregationType,
            ReleasingCallback releasingCallback)
            : base(callOnDispose, releasingCallback, 1)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _symbolEntity = symbolEntity;
            _symbol = _symbolEntity.GetSubscriptionSymbol();
            _status = new CombinedSynchronizationStatus();
            _status.PropertyChanged += OnStatusChanged;
            _dynamicFieldsHelper = owner.GetDynamicFieldsHelper(fieldSetKey, aggregationType, default);
            _head = _dynamicFieldsHelper.CreateStorage();
            _status.Add(_dynamicFieldsHelper, _pendingRequestStatus);

            TraceExt.TraceInfo(__traceCategory, $"Creating time series. {Description}");

            // Runs once the helper's status settles. On success the helper's status in the
            // combined status is replaced by the tail's download state, so `Status` then follows
            // the live query.
            _helperResolver = _dynamicFieldsHelper.OnResolved(() =>
            {
                if (_dynamicFieldsHelper.Status == SynchronizationStatus.Ok)
                {
                    _head = _dynamicFieldsHelper.CreateStorage();
                    _tail = MakeLiveQuery();
                    _tail.ListChanged += OnTailChanged;
                    _status.Remove(_dynamicFieldsHelper);
                    _status.Add(new DownloadStatusWrapper(_tail));
                    FieldsChanged?.Invoke(this, new FieldsChangedEventArgs(this));
                }
            });

            _timeLine = new ViewTimeLine(this, Aggregation.Tick);
        }

        LiveCollectionQueryResult<KnownFields, FieldValues> MakeLiveQuery()
        {
            // Starts today at UTC midnight, with no end in practice, so it overlaps no day that
            // the head loads.
            var startDate = new Date(DateTime.UtcNow.Date);
            var stopDate = _maxDate;
            var query = _connection.AdviseHistoricalTick()
                .Where(row =>
                    row.PriceSymbol == _symbol &&
                    row.ChartStartDate == startDate &&
                    row.ChartStopDate == stopDate);
            // For any aggregation other than Tick, only rows with TradeType 1 are kept;
            // `FetchPastDayTicks` applies the same filter so head and tail match.
            if (_dynamicFieldsHelper.AggregationType != AggregationType.Tick)
                query = query.Where(row => row.TradeType == 1);
            return query.Select(
                    _dynamicFieldsHelper.QueryFields,
                    _dynamicFieldsHelper.HistoricKeyField ?? AsyncQueryHelpers.TradeDateTimeUtcFid,
                    null,
                    true);
        }

        void OnStatusChanged(object? sender, PropertyChangedEventArgs args) =>
            PropertyChanged?.Invoke(this, args);

        void OnTailChanged(object? sender, ListChangedEventArgs args)
        {
            // Past-day fetching stays disabled until the tail has downloaded once, because
            // `FetchNewDailyBars` trims the daily list against the tail's first time.
            if (_tail!.DownloadStatus == DownloadStatus.Ok)
                _hasTailTicks = true;

            if (!IsInitialized)
            {
                IsInitialized = true;
                Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            }

            // A reset of the live list drops all loaded history, so the next earlier request
            // starts again from a fresh daily query.
            if (args.ListChangedType == ListChangedType.Reset)
            {
                Reset();
                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            }
            else if (args.ListChangedType == ListChangedType.ItemAdded ||
                     args.ListChangedType == ListChangedType.ItemChanged)
            {
                // The time of the added or changed row is both the start and the end of the
                // changed range.
                DateTime time = _tail[args.NewIndex].Time!.Value;
                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, time, time));
            }
        }

        void Reset()
        {
            _head = _dynamicFieldsHelper.CreateStorage();
            _outOfMemory = false;

            // Nulling the list, rather than clearing it, makes `FetchNewData` begin with a new
            // daily request.
            _dailyBars = null;

            if (_ticksRequest is not null)
            {
                _ticksRequest.Dispose();
                _ticksRequest = null;
            }

            if (_dailyRequest is not null)
            {
                _dailyRequest.Dispose();
                _dailyRequest = null;
            }

            _earliestFetchedDate = default;
            _earliestFetchedDateWithTicks = default;

            // Set to Ok so `CanFetchData` allows a new fetch after a reset even if one was in
            // progress.
            _pendingRequestStatus.Status = SynchronizationStatus.Ok;
        }

        /// <summary>
        /// OutOfSync is allowed so a later `From` call can retry after a failed request; Wait
        /// blocks a second fetch while one is in flight.
        /// </summary>
        public bool CanFetchData =>
            _hasTailTicks &&
            (_pendingRequestStatus.Status == SynchronizationStatus.Ok || _pendingRequestStatus.Status == SynchronizationStatus.OutOfSync) &&
            !_outOfMemory;

        /// <summary>
        /// Jan 1 five years after the current year at type initialization, used as the live query's
        /// open end.
        /// </summary>
        private static readonly Date _maxDate = new(DateTime.Today.Year + 5, 1, 1);
        const int RecordsBack = 200;
        const PriceCode Precision = PriceCode.Decimals10;

        readonly struct DailyRecord
        {
            public readonly DateTime? Date;
            public readonly long? Volume;
            public DailyRecord(DateTime? date, long? volume)
            {
                Date = date;
                Volume = volume;
            }
            public static Func<DailyRecord, bool> IsValid = record =>
                record.Date.HasValue && record.Volume > 0;

            public static Func<DailyRecord, DateTime> Selector = record => record.Date!.Value;
        }

        void FetchNewDailyBars()
        {
            _pendingRequestStatus.Status = SynchronizationStatus.Wait;
            var query = _connection.GetDaily().Async.Where(row =>
                row.PriceSymbol == _symbol &&
                row.DaysBack == RecordsBack);

            // When the previous batch yielded no days to load, the next batch ends the day before
            // the earliest date already covered; otherwise the server picks the end of the 200-day
            // window.
            if (_dailyBars?.Count == 0 && _earliestFetchedDate.HasValue)
            {
                var stopDate = new Date(_earliestFetchedDate.Value.AddDays(-1));
                query = query.Where(row => row.ChartStopDate == stopDate);
            }

            _dailyRequest = query.Select(row =>
                new DailyRecord(row.TradeDateTimeUtc, row.Volume));

            var restoreOnErrorEarliestFetchedDate = _earliestFetchedDate;
            // Moved back 200 days before the response arrives and restored if the request fails;
            // for example, from today with no history it becomes today minus 200 days.
            _earliestFetchedDate = (_earliestFetchedDate ?? DateTime.Today.Date).AddDays(-RecordsBack);
            _dailyRequest.ResponseReceived += result =>
            {
                if (result.DownloadStatus == DownloadStatus.Ok)
                {
                    var dates = _dailyRequest!.Where(DailyRecord.IsValid).Select(DailyRecord.Selector);
                    // `TakeWhile` stops at the first day not before the tail's first tick, so days
                    // the live query already covers are dropped, assuming the rows come in
                    // ascending order.
                    var startDate = _tail!.Select(bar => bar.Time).FirstOrDefault(dt => dt.HasValue);
                    if (startDate.HasValue)
                        dates = dates.TakeWhile(dt => dt < startDate.Value);
                    _dailyBars = dates.ToList();
                    // If a response has a dated row, the first such row replaces the estimated
                    // 200-day bound with the actual earliest day returned.
                    var earliestFetchedDate = _dailyRequest!.FirstOrDefault(r => r.Date.HasValue).Date;
                    if (earliestFetchedDate.HasValue)
                    {
                        _earliestFetchedDate = earliestFetchedDate;
                    }
                    _dailyRequest.Dispose();
                    _dailyRequest = null;
                    // Continues straight into loading ticks for the days found, or into the next
                    // step if none were found.
                    FetchNewData();
                }
                else if (result.DownloadStatus == DownloadStatus.UnrecoverableError)
                {
                    _earliestFetchedDate = restoreOnErrorEarliestFetchedDate;
                    _pendingRequestStatus.Status = SynchronizationStatus.OutOfSync;
                    _dailyRequest!.Dispose();
                    _dailyRequest = null;
                }
            };
        }

        /// <summary>
        /// Picks the next step: get a daily batch if none exists, else load the next listed day,
        /// else get an older batch if the caller wants earlier data, else replay a queued request,
        /// else go idle.
        /// </summary>
        void FetchNewData(bool fetchEarlierDaysIfNeeded = false)
        {
            if (_dailyBars is null)
            {
                FetchNewDailyBars();
            }
            else if (_dailyBars.Count > 0)
            {
                FetchPastDayTicks();
            }
            else if (fetchEarlierDaysIfNeeded && _earliestFetchedDate.HasValue)
            {
                FetchNewDailyBars();
            }
            else if (_earliestDateQueuedForFetch.HasValue &&
                _earliestDateQueuedForFetch < _earliestFetchedDateWithTicks)
            {
                var queuedDate = _earliestDateQueuedForFetch.Value;
                _earliestDateQueuedForFetch = null;
                // Status must be Ok before `From` runs, because `FromHead` checks `CanFetchData`
                // before starting another fetch.
                _pendingRequestStatus.Status = SynchronizationStatus.Ok;
                From(queuedDate);
            }
            else
            {
                _pendingRequestStatus.Status = SynchronizationStatus.Ok;
            }
        }

        void FetchPastDayTicks()
        {
            if (_dailyBars!.Count > 0)
            {
                _pendingRequestStatus.Status = SynchronizationStatus.Wait;
                // Takes the last entry and removes it only after success, so a failed day is tried
                // again on the next fetch.
                var date = _dailyBars.Last();
                var startDate = new Date(date);
                var query = _connection.GetHistoricalTick().Async.Where(row =>
                    row.PriceSymbol == _symbol &&
                    row.ChartStartDate == startDate &&
                    row.ChartStopDate == startDate);
                if (_dynamicFieldsHelper.AggregationType != AggregationType.Tick)
                    query = query.Where(row => row.TradeType == 1);
                _ticksRequest = query.Select(_dynamicFieldsHelper.QueryFields, _dynamicFieldsHelper.HistoricKeyField ?? AsyncQueryHelpers.TradeDateTimeUtcFid);
                var restoreEarlierFetchedDate = _earliestFetchedDateWithTicks;
                // Set before the response so a `From` call for a time within this day does not
                // start another fetch; restored on error.
                _earliestFetchedDateWithTicks = date;
                _ticksRequest.ResponseReceived += dummy =>
                {
                    var hasChanged = false;
                    var hasData = false;
                    try
                    {
                        if (_ticksRequest!.DownloadStatus == DownloadStatus.UnrecoverableError)
                        {
                            _pendingRequestStatus.Status = SynchronizationStatus.OutOfSync;
                            _earliestFetchedDateWithTicks = restoreEarlierFetchedDate;
                            return;
                        }

                        if (_ticksRequest!.DownloadStatus == DownloadStatus.Ok)
                        {
                            _pendingRequestStatus.Status = SynchronizationStatus.Ok;
                            hasData = _ticksRequest.Any();
                            _dailyBars!.Remove(date);
                            var from = date.Date;
                            // Ticks must fall between the requested day's midnight and midnight of
                            // the earliest day already loaded, which keeps overlapping rows out of
                            // the head.
                            var to = GetStartDate() ?? DateTime.MaxValue;
                            var ticks = EnsureUniqueTickTimes(_ticksRequest!)
                                .Where(bar => bar.Time >= from && bar.Time < to);
                            try
                            {
                                var newHead = CustomFieldsStorage.Concat(ticks, _head, _dynamicFieldsHelper.Fields);
                                if (!ReferenceEquals(newHead, _head))
                                {
                                    hasChanged = true;
                                    _head = newHead;
                                }

                                // After the new ticks are prepended, the head's first time is the
                                // earliest loaded tick.
                                if (_head.Count > 0)
                                    _earliestFetchedDateWithTicks = _head[0];
                            }
                            catch (OutOfMemoryException)
                            {
                                // Blocks all later fetches through `CanFetchData`; the `finally`
                                // block still disposes the request.
                                _outOfMemory = true;
                                return;
                            }
                        }
                    }
                    finally
                    {
                        // Runs on every path, including the early returns, so no finished request
                        // stays attached.
                        _ticksRequest.Dispose();
                        _ticksRequest = null;
                    }

                    if (hasChanged)
                    {
                        if (!IsInitialized)
                        {
                            IsInitialized = true;
                            Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                        }
                        Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                    }

                    // A day that returned no rows does not change the series, so loading moves on
                    // to the next day or step instead of waiting for another `From` call.
                    if (!hasData)
                        FetchNewData();
                };
            }
        }

        /// <summary>
        /// Makes equal times unique by adding 100-nanosecond ticks to each repeat: three rows at
        /// time T come out as T, T plus 1 tick and T plus 2 ticks. Only back-to-back equal times
        /// are detected, and rows without a time are dropped.
        /// </summary>
        IEnumerable<FieldValues> EnsureUniqueTickTimes(IEnumerable<FieldValues> bars)
        {
            DateTime last = DateTime.MinValue;
            int count = 0;
            foreach (var b in bars)
            {
                if (b.Time.HasValue)
                {
                    var d = b.Time.Value;
                    if (d == last)
                    {
                        count += 1;
                        yield return b.ReplaceTime(d.AddTicks(count));
                    }
                    else
                    {
                        last = d;
                        count = 0;
                        yield return b;
                    }
                }
            }
        }

        /// <summary>
        /// Midnight of the earliest loaded day, from the head if it has rows, else from the tail,
        /// else null.
        /// </summary>
        private DateTime? GetStartDate()
        {
            if (_head?.Count > 0)
                return _head[0].Date;

            return _tail?.Count > 0 ? _tail[0].Time!.Value.Date : default(DateTime?);
        }

        public TimeLine TimeLine => _timeLine;

        public Iterator<FieldReader> From(DateTime dt)
        {
            if (_disposed)
                throw new ObjectDisposedException("TickTimeSeries");

            if (!_dynamicFieldsHelper.HasQueryFields)
                return EmptyIterator<FieldReader>.Instance;

            if (_tail is null)
                return FromHead(dt);

            // A negative result is the bitwise complement of the insertion point; -1 means `dt` is
            // before the first tail row, so the search continues in the head.
            var index = _tail.BinarySearch(0, _tail.Count, dt, bar => bar.Time!.Value);
            if (index >= 0)
                return new CustomFieldsIterator(_head, _tail, _dynamicFieldsHelper.Fields, _head.Count + index);

            if (index == -1)
                return FromHead(dt);

            // Positions the iterator on the last tail row before `dt`: with tail times 10:00 and
            // 10:05 and `dt` 10:03, the search gives ~1, so the position is `_head.Count + 0`, the
            // 10:00 row.
            return new CustomFieldsIterator(_head, _tail, _dynamicFieldsHelper.Fields, _head.Count + ~index - 1);
        }

        Iterator<FieldReader> FromHead(DateTime dt)
        {
            int i = _head.BinarySearch(dt);
            if (i >= 0)
            {
                return new CustomFieldsIterator(_head, _tail, _dynamicFieldsHelper.Fields, i);
            }

            // Fetches only when `dt` is before every tick loaded so far; times inside the loaded
            // range are served as is.
            if (CanFetchData && (!_earliestFetchedDateWithTicks.HasValue || dt < _earliestFetchedDateWithTicks.Value))
            {
                if (_ticksRequest is null)
                {
                    // Older daily batches are requested only when `dt` is before the range the
                    // daily requests have covered.
                    bool fetchOlderData = _earliestFetchedDate.HasValue && dt < _earliestFetchedDate.Value;
                    FetchNewData(fetchOlderData);
                }
                else if (!_earliestDateQueuedForFetch.HasValue || dt < _earliestDateQueuedForFetch.Value)
                {
                    // Keeps only the earliest requested time, since loading back to it also covers
                    // any later request.
                    _earliestDateQueuedForFetch = dt;
                }
            }

            // Points at the last head row before `dt`; when `dt` is before all rows the position
            // is -1, the same start position that `GetIterator` uses.
            return new CustomFieldsIterator(_head, _tail, _dynamicFieldsHelper.Fields, ~i - 1);
        }

        public IEnumerable<Field> AvailableFields => (IEnumerable<Field>?)_dynamicFieldsHelper.Fields ?? EmptyEnumerable<Field>.Instance;

        public Field? DefaultField => _dynamicFieldsHelper.Fields?.DefaultField;

        FieldSetId WithFieldSetId.Id => _dynamicFieldsHelper.FieldSetId;

        public event EventHandler<TimeSeriesChangedEventArgs>? Initialized;

        public event EventHandler<TimeSeriesChangedEventArgs>? Changed;

        public event PropertyChangedEventHandler? PropertyChanged;

        public event EventHandler<FieldsChangedEventArgs>? FieldsChanged;

        /// <summary>
        /// Returns at once if already released. Otherwise it drops all subscribers, detaches from
        /// and disposes the live query, disposes any pending requests, clears the combined status
        /// and disposes the helper last, after its resolver callback.
        /// </summary>
        protected override void OnReleased()
        {
            if (_disposed)
                return;

            TraceExt.TraceInfo(__traceCategory, $"Disposing of time series. {Description}");

            IsInitialized = false;
            Initialized = null;
            Changed = null;
            PropertyChanged = null;

            if (_tail is not null)
            {
                _tail.ListChanged -= OnTailChanged;
                _tail.Dispose();
                _tail = null;
            }

            _timeLine.Dispose();
            _timeLine = null!;

            if (_ticksRequest is not null)
            {
                _ticksRequest.Dispose();
                _ticksRequest = null;
            }

            _status.PropertyChanged -= OnStatusChanged;
            _status.Clear();

            if (_dailyRequest is not null)
            {
                _dailyRequest.Dispose();
                _dailyRequest = null;
            }

            _helperResolver.Dispose();

            _dynamicFieldsHelper.Dispose();

            _disposed = true;
        }

        public Iterator<FieldReader> GetIterator()
        {
            if (_disposed)
                throw new ObjectDisposedException("TickTimeSeries");

            if (!_dynamicFieldsHelper.HasQueryFields)
                return EmptyIterator<FieldReader>.Instance;

            // Position -1 stands before the first head row, so the first move lands on the
            // earliest loaded tick.
            return new CustomFieldsIterator(_head, _tail, _dynamicFieldsHelper.Fields, -1);
        }

        public IEnumerator<FieldReader> GetEnumerator() => GetIterator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetIterator();

        public SynchronizationStatus Status => _status.Status;

        public string ErrorMessage => _status.ErrorMessage;

        /// <summary>
        /// Used only in trace messages when the series is created and released.
        /// </summary>
        string Description => $"Aggregation: {_dynamicFieldsHelper.AggregationType}; Symbol: {_symbolEntity}; Reference count: {RefCount};";

        public bool IsInitialized { get; private set; }
    }
}
