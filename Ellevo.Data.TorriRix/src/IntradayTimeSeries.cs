/*
 * Serves a reference-counted series of intraday bars for one symbol and bar interval, built from
 * two parts. The tail is a live, subscribed query covering a recent window up to a far stop date.
 * The head is in-memory storage of older bars that grows backward one chunk at a time. Nothing is
 * queried until the dynamic fields helper resolves; its callback builds the head and the live
 * query and swaps the helper's status for the tail's download status. A read earlier than the held
 * bars, once the tail has completed, starts a backward chunk request whose bars are prepended to
 * the head before Changed is raised.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Iterator positions count the head's bars first and then the tail's, so tail index i maps to
    /// position head count + i.
    /// </summary>
    internal class IntradayTimeSeries : RefCountedImpl, CountedTimeSeries, WithFieldSetId
    {
        private readonly AsyncServerConnection _connection;

        private readonly SymbolEntity _symbolEntity;
        private readonly SymbolData _symbolData;
        private readonly string _subscriptionSymbol;

        private readonly int _compression;
        private bool _disposed;

        /// <summary>
        /// Live query of the most recent bars, ordered by key; it is null until the fields helper
        /// resolves and again after release.
        /// </summary>
        private LiveCollectionQueryResult<KnownFields, DateTime?, FieldValues> _tail;

        private AsyncQueryResult<DateTime?> _datesRequest;
        private AsyncQueryResult<FieldValues> _dataRequest;

        /// <summary>
        /// Set to Pending while a backward fetch is outstanding and to Resolved when its reply
        /// arrives; as part of _status it feeds the series' Status.
        /// </summary>
        private readonly SynchronizationDummy _pendingRequestStatus = new SynchronizationDummy();
        private readonly CombinedSynchronizationStatus _status;

        /// <summary>
        /// Older bars; each completed chunk that adds bars replaces this with the storage returned
        /// by Concat.
        /// </summary>
        private CustomFieldsStorage _head;

        private ViewTimeLine _timeLine;
        private readonly DynamicFieldsHelper _dynamicFieldsHelper;

        private readonly StatusResolver<DynamicFieldsHelper> _helperResolver;

        /// <summary>
        /// Start of the oldest window requested so far, which is also the stop date of the next
        /// backward chunk.
        /// </summary>
        private DateTime _previousChunkStart;
        /// <summary>
        /// Becomes true once the tail download completes; backward fetching waits for it.
        /// </summary>
        private bool _responseReceived;
        /// <summary>
        /// Gate for reads starting at DateTime.MinValue: cleared when a fetch starts or memory runs
        /// out, and set again when a chunk adds bars.
        /// </summary>
        private bool _fetchNewData = true;
        /// <summary>
        /// Earliest concrete date a reader asked for that the head did not hold; it lets an empty
        /// chunk lead to the next chunk further back.
        /// </summary>
        private DateTime? _earliestDateRequestedForFetching;

        private const string __traceCategory = "IntradayTimeSeries";
        /// <summary>
        /// Computed once for the type and used as the open-ended stop date of the live query.
        /// </summary>
        private static readonly Date __maxDate = new Date(DateTime.Today.Year + 5, 1, 1);

        public IntradayTimeSeries(GvIpcMarketConnection owner, AsyncServerConnection connection,
            SymbolEntity symbolEntity, FieldSetKey fieldSetKey, int compression,
            Action callOnDispose, ReleasingCallback releasingCallback)
            : base(callOnDispose, releasingCallback)
        {
            _connection = connection;

            _symbolEntity = symbolEntity;
            _symbolData = symbolEntity.ToSymbolData();
            _subscriptionSymbol = symbolEntity.GetSubscriptionSymbol();
            _compression = compression;

            // For example, compression 5 on 15 March gives 8 March, and compression 60 gives 15
            // February.
            _previousChunkStart = GetPreviousChunkStart(DateTime.UtcNow.Date);

            _status = new CombinedSynchronizationStatus();
            _status.PropertyChanged += OnStatusChanged;

            _dynamicFieldsHelper = owner.GetDynamicFieldsHelper(fieldSetKey, AggregationType.Intraday, null, false, null);
            _head = _dynamicFieldsHelper.CreateStorage();

            // Until the helper resolves, Status combines the helper's status with the
            // pending-fetch status.
            _status.Add(_dynamicFieldsHelper);
            _status.Add(_pendingRequestStatus);

            _timeLine = new ViewTimeLine(this, Aggregation.Intraday(compression));

            TraceExt.TraceInfo(__traceCategory, "Creating time series. " + Description);

            _helperResolver = _dynamicFieldsHelper.OnResolved(() =>
            {
                // The callback can run with a status other than Resolved, in which case no query
                // is built.
                if (_dynamicFieldsHelper.Status == SynchronizationStatus.Resolved)
                {
                    _head = _dynamicFieldsHelper.CreateStorage();
                    _tail = MakeLiveQuery(_previousChunkStart);
                    _tail.ListChanged += OnTailChanged;

                    // From here on Status follows the live download instead of the helper.
                    _status.Remove(_dynamicFieldsHelper);
                    _status.Add(new DownloadStatusWrapper(_tail));

                    FieldsChanged?.Invoke(this, new FieldsChangedEventArgs(this));
                }
            });
        }

        /// <summary>
        /// The window is one month for intervals of 30 or more and seven days otherwise; it sizes
        /// both the initial live window and each backward chunk.
        /// </summary>
        private DateTime GetPreviousChunkStart(DateTime dt)
        {
            if (_compression >= 30)
                return dt.AddMonths(-1);

            return dt.AddDays(-7);
        }

        /// <summary>
        /// Subscribes to bars for the symbol and interval from the given start through __maxDate,
        /// adds the symbol's ISO condition when present, and orders by the helper's historic key
        /// field, falling back to trade time in UTC.
        /// </summary>
        private LiveCollectionQueryResult<KnownFields, DateTime?, FieldValues> MakeLiveQuery(DateTime previousChunkStart)
        {
            Date startDate = new Date(previousChunkStart);
            Date stopDate = __maxDate;

            var uberQuery = _connection.AdviseIntraday()
                .Where(row => row.PriceSymbol == _subscriptionSymbol && row.IntradayBarInterval == _compression);

            var limitsQuery = uberQuery.Where(row => row.ChartStartDate == startDate && row.ChartStopDate == stopDate);

            var finalQuery = limitsQuery.Where(row => row.QueryVersion == 3);

            if (_symbolData.IsoParams != null)
                finalQuery = finalQuery.Where(_symbolData.IsoParams.IsoAwareQueryCondition());

            return finalQuery.SelectOrderedByKey
            (
                _dynamicFieldsHelper.QueryFields,
                _dynamicFieldsHelper.HistoricKeyField ?? AsyncQueryHelpers.TradeDateTimeUtcFid
            );
        }

        private int GetEstimatedChunkSize()
        {
            int numBarsPerDayApprox = 24 * Math.Max(1, 60 / _compression);
            if (_compression >= 30)
                return 31 * numBarsPerDayApprox;

            return 7 * numBarsPerDayApprox;
        }

        private void OnStatusChanged(object sender, PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Raises Initialized on the first tail change of any kind. A Reset reports the whole
        /// series as changed, while an added or changed item reports only that bar's time as both
        /// start and end.
        /// </summary>
        private void OnTailChanged(object sender, ListChangedEventArgs args)
        {
            if (_tail.DownloadStatus == DownloadStatus.Completed)
                _responseReceived = true;

            if (!IsInitialized)
            {
                IsInitialized = true;
                Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            }

            if (args.ListChangedType == ListChangedType.Reset)
            {
                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                return;
            }

            if (args.ListChangedType == ListChangedType.ItemAdded || args.ListChangedType == ListChangedType.ItemChanged)
            {
                DateTime time = _tail[args.NewIndex].Time.Value;
                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, time, time));
            }
        }

        private void FetchNewData()
        {
            _pendingRequestStatus.Status = SynchronizationStatus.Pending;

            // With no bars at all there is no start to step back from, so the last trading date is
            // looked up first.
            if (_head.Count == 0 && _tail.Count == 0)
            {
                FetchLastIntradayBars(3);
                return;
            }

            FetchNewChunk();
        }

        private void FetchLastIntradayBars(int daysBack)
        {
            // Only one date lookup runs at a time. The reply's last date becomes the stop of the
            // first chunk; if no date arrives, the pending status resolves without fetching.
            if (_datesRequest != null)
                return;

            _datesRequest = _connection.GetDaily().Async
                .Where(row => row.PriceSymbol == _subscriptionSymbol && row.DaysBack == daysBack)
                .Select(row => row.TradeDateTimeUtc);

            _datesRequest.ResponseReceived += dummy =>
            {
                bool dateFound = false;

                if (_datesRequest.DownloadStatus == DownloadStatus.Completed)
                {
                    DateTime? lastDate = _datesRequest.LastOrDefault();
                    if (lastDate.HasValue)
                    {
                        _previousChunkStart = lastDate.Value.Date;
                        dateFound = true;
                    }
                }

                // Disposed and cleared before FetchNewChunk so a later FetchNewData can issue a
                // fresh lookup.
                _datesRequest.Dispose();
                _datesRequest = null;

                if (dateFound)
                {
                    FetchNewChunk();
                    return;
                }

                _pendingRequestStatus.Status = SynchronizationStatus.Resolved;
            };
        }

        /// <summary>
        /// Ignored while a chunk is in flight. Each call moves _previousChunkStart back one window,
        /// for example from 8 March to 1 March with a seven-day window, and requests bars between
        /// those two dates.
        /// </summary>
        private void FetchNewChunk()
        {
            if (_dataRequest != null)
                return;

            DateTime chunkStart = GetPreviousChunkStart(_previousChunkStart);
            Date startDate = new Date(chunkStart);
            Date stopDate = new Date(_previousChunkStart);
            _previousChunkStart = chunkStart;

            var symbolQuery = _connection.GetIntraday().Async
                .Where(row => row.PriceSymbol == _subscriptionSymbol && row.IntradayBarInterval == _compression);

            var limitsQuery = symbolQuery.Where(row => row.ChartStartDate == startDate && row.ChartStopDate == stopDate);

            var finalQuery = limitsQuery.Where(row => row.QueryVersion == 3);

            if (_symbolData.IsoParams != null)
                finalQuery = finalQuery.Where(_symbolData.IsoParams.IsoAwareQueryCondition());

            _dataRequest = finalQuery.Select
            (
                _dynamicFieldsHelper.QueryFields,
                _dynamicFieldsHelper.HistoricKeyField ?? AsyncQueryHelpers.TradeDateTimeUtcFid
            );
            _dataRequest.ResponseReceived += OnChunkReceived;
        }

        private void OnChunkReceived(IAsyncQueryResult<FieldValues> dummy)
        {
            // Resolved first so Status leaves Pending even on failure or out-of-memory.
            _pendingRequestStatus.Status = SynchronizationStatus.Resolved;

            bool headChanged = false;
            DownloadStatus downloadStatus = DownloadStatus.Failed;

            try
            {
                downloadStatus = _dataRequest.DownloadStatus;

                if (_dataRequest.DownloadStatus == DownloadStatus.Completed)
                {
                    // The earliest bar already held: the head's first, or the tail's first when
                    // the head is empty.
                    DateTime? firstDate = _head.Count > 0
                        ? (DateTime?)_head[0]
                        : _tail.Count > 0 ? _tail[0].Time : null;

                    IEnumerable<FieldValues> bars = _dataRequest;
                    // Only bars strictly before that time are kept, so overlap between the chunk
                    // and the held data is not duplicated.
                    if (firstDate.HasValue)
                        bars = _dataRequest.Where(bar => bar.Time < firstDate.Value);

                    CustomFieldsStorage previousHead = _head;
                    try
                    {
                        CustomFieldsStorage newHead = CustomFieldsStorage.Concat(bars, _head, _dynamicFieldsHelper.Fields);
                        // A reference different from the current head means bars were prepended.
                        if (!ReferenceEquals(newHead, _head))
                        {
                            headChanged = true;
                            _head = newHead;
                        }
                    }
                    catch (OutOfMemoryException)
                    {
                        // On running out of memory the old head is kept and fetching for MinValue
                        // reads is switched off; the finally block still disposes the request.
                        _head = previousHead;
                        _fetchNewData = false;
                        return;
                    }
                }
            }
            finally
            {
                // Runs on every path, leaving _dataRequest null so the next chunk can be
                // requested.
                _dataRequest.Dispose();
                _dataRequest = null;
            }

            if (headChanged)
            {
                _fetchNewData = true;

                if (!IsInitialized)
                {
                    IsInitialized = true;
                    Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                }

                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            }

            // A completed chunk that added nothing, such as a window with no trading, would
            // otherwise leave the reader's date unserved. Replaying FromHead for that date
            // requests the next chunk if the date is still before _previousChunkStart.
            if (downloadStatus == DownloadStatus.Completed && _earliestDateRequestedForFetching.HasValue && !headChanged)
                FromHead(_earliestDateRequestedForFetching.Value);
        }

        public TimeLine TimeLine => _timeLine;

        /// <summary>
        /// Positions an iterator at the bar at dt or at the last bar before it, and returns an
        /// empty iterator while the helper has no query fields.
        /// </summary>
        public Iterator<FieldReader> From(DateTime dt)
        {
            if (_disposed)
                throw new ObjectDisposedException(__traceCategory);

            if (!_dynamicFieldsHelper.HasQueryFields)
                return EmptyIterator<FieldReader>.Instance;

            if (_tail == null)
                return FromHead(dt);

            // BinarySearch returns the index when found and otherwise the bitwise complement of
            // the insertion point.
            int res = _tail.BinarySearch(0, _tail.Count, dt, bar => bar.Time.Value, Comparer<DateTime>.Default);

            if (res >= 0)
                return GetIterator(_head.Count + res);

            // -1 means dt precedes the first tail bar, so the head must answer and may fetch.
            if (res == -1)
                return FromHead(dt);

            // ~res - 1 is the bar just before dt; for example, insertion point 4 with 100 head
            // bars gives position 103.
            return GetIterator(_head.Count + ~res - 1);
        }

        private Iterator<FieldReader> FromHead(DateTime dt)
        {
            // A result of -1 means dt precedes every head bar or the head is empty.
            int res = _head.BinarySearch(dt);

            if (res >= 0)
                return GetIterator(res);

            if (_earliestDateRequestedForFetching == null || dt < _earliestDateRequestedForFetching)
            {
                // MinValue and MaxValue mark open ends rather than real dates, so they are not
                // stored.
                if (dt != DateTime.MinValue && dt != DateTime.MaxValue)
                    _earliestDateRequestedForFetching = dt;
            }

            // A MinValue read fetches only while the gate allows it, and a concrete date fetches
            // only when it lies before the oldest requested window.
            bool fetchNewData = dt == DateTime.MinValue ? _fetchNewData : dt < _previousChunkStart;

            // Clearing the gate stops repeated MinValue reads from issuing more fetches until a
            // chunk adds bars.
            if (res == -1 && _responseReceived && (_fetchNewData || fetchNewData))
            {
                _fetchNewData = false;

                if (_dataRequest == null)
                    FetchNewData();
            }

            // Returns the current data at once; bars that arrive later are announced through
            // Changed.
            return GetIterator(~res - 1);
        }

        private Iterator<FieldReader> GetIterator(int position)
        {
            return new CustomFieldsIterator(_head, _tail, _dynamicFieldsHelper.Fields, position, _dynamicFieldsHelper.MidPointSimulator);
        }

        public IEnumerable<Field> AvailableFields => _dynamicFieldsHelper.GetAvailableFields();

        public Field DefaultField => _dynamicFieldsHelper.DefaultField;

        FieldSetId WithFieldSetId.Id => _dynamicFieldsHelper.FieldSetId;

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;

        public event EventHandler<TimeSeriesChangedEventArgs>
            Changed;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

        /// <summary>
        /// Runs when the last reference is released, and the _disposed guard turns a second call
        /// into a no-op.
        /// </summary>
        protected override void OnReleased()
        {
            if (_disposed)
                return;

            TraceExt.TraceInfo(__traceCategory, "Disposing of time series. " + Description);

            Initialized = null;
            Changed = null;
            PropertyChanged = null;
            FieldsChanged = null;

            if (_tail != null)
            {
                // Unsubscribed first so no further OnTailChanged calls reach this series.
                _tail.ListChanged -= OnTailChanged;
                _tail.Dispose();
                _tail = null;
            }

            _timeLine.Dispose();
            _timeLine = null;

            if (_datesRequest != null)
            {
                _datesRequest.Dispose();
                _datesRequest = null;
            }

            if (_dataRequest != null)
            {
                _dataRequest.Dispose();
                _dataRequest = null;
            }

            // Detached before clearing so the series stops forwarding status changes.
            _status.PropertyChanged -= OnStatusChanged;
            _status.Clear();

            _helperResolver.Dispose();

            _dynamicFieldsHelper.Dispose();

            IsInitialized = false;
            _disposed = true;
        }

        public Iterator<FieldReader> GetIterator()
        {
            if (_disposed)
                throw new ObjectDisposedException(__traceCategory);

            // -1 is the position From gives for a time before every bar, so iteration starts ahead
            // of the first head bar.
            return GetIterator(-1);
        }

        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetIterator();
        }

        public SynchronizationStatus Status => _status.Status;

        public string ErrorMessage => _status.ErrorMessage;

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Used only in trace messages.
        /// </summary>
        private string Description => String.Format(
            "Aggregation: {0}; Symbol: {1}; Reference count: {2};",
            _dynamicFieldsHelper.AggregationType,
            _symbolEntity,
            RefCount
        );
    }
}
