/*
 * Holds one symbol's intraday volume-at-price bars in two ordered parts: a live subscription
 * (_tail) that runs from one chunk before today onward, and an older prefix (_head) that grows
 * backwards one chunk at a time. From searches the tail first, then the head. A lookup earlier
 * than every bar held starts a single request for the chunk before it. Each response is prepended
 * to the head, and tail resets trim the head, so the head always ends before the tail begins.
 * Status merges the live feed with any pending request, and disposal is reference counted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using DownloadStatus = Ellevo.Connectivity.IpcClient.DownloadStatus;

namespace Ellevo.Data.TorriRix {

    using static VolumeAtPrice;

    using Date = QuadeRex.Date;

    internal class CountedVolumeAtPriceSeries : TimeSeries, WithFields, WithFieldSetId {

        private const FieldQueryTypeSupport _supportedQueryTypes = FieldQueryTypeSupport.LiveCollectionSupported |
           FieldQueryTypeSupport.OneTimeCollectionSupported | FieldQueryTypeSupport.LiveSimpleSupported;

        private readonly AsyncServerConnection _connection;
        private readonly SymbolEntity _symbol;
        private readonly int _interval;
        private readonly Action _callOnDispose;

        private bool _initialized;
        private bool _disposed;
        /// <summary>
        /// Counts the creator as the first user, so each IncrementRefCount needs a matching Dispose
        /// before anything is released.
        /// </summary>
        private int _refCount = 1;

        /// <summary>
        /// Older bars from FetchMore, oldest first and all earlier than the tail's first bar; it is
        /// replaced as a whole collection, never edited in place.
        /// </summary>
        private ReadOnlyCollection<VolumeAtPrice> _head = new ReadOnlyCollection<VolumeAtPrice>(new List<VolumeAtPrice>());
        private readonly LiveCollectionQueryResult<KnownFields, Tuple<DateTime?, double?>, VolumeAtPrice> _tail;
        /// <summary>
        /// Set to Pending while a chunk request is out and back to Idle on its response, so Status
        /// covers history loading as well as the live feed.
        /// </summary>
        private readonly SynchronizationDummy _pendingRequestStatus = new SynchronizationDummy();
        private readonly CombinedSynchronizationStatus _status;

        private readonly TimeLine _timeLine;

        private AsyncQueryResult<VolumeAtPrice> _pendingRequest = null;
        /// <summary>
        /// Start of the earliest chunk asked for so far; each FetchMore moves it back one chunk and
        /// uses the old value as the new request's stop date.
        /// </summary>
        private DateTime _lastChunkStart;
        /// <summary>
        /// Cleared while a request is outstanding and set again only when a response adds bars, so
        /// an empty or failed chunk ends backward loading.
        /// </summary>
        private bool _fetchMore = true;

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        public event EventHandler<TimeSeriesChangedEventArgs> Changed;
        public event PropertyChangedEventHandler PropertyChanged;

        public CountedVolumeAtPriceSeries(AsyncServerConnection connection, SymbolEntity symbol, int interval, Action callOnDispose) {
            connection.ThrowIfNull(nameof(connection));
            symbol.ThrowIfNull(nameof(symbol));
            callOnDispose.ThrowIfNull(nameof(callOnDispose));

            _connection = connection;
            _symbol = symbol;
            _interval = interval;
            _callOnDispose = callOnDispose;

            // The live subscription begins one chunk before today (UTC), and its stop date lies a
            // century ahead, so it keeps receiving newer bars.
            _lastChunkStart = GetChunkStart(DateTime.UtcNow.Date);
            var startDate = new Date(_lastChunkStart);
            var stopDate = new Date(DateTime.Today.Year + 100, 1, 1);

            // Ordering by time, then by close, keeps the tail sorted for BinarySearch when several
            // rows share a trade time.
            _tail = connection.AdviseIntradayVolumeAtPrice()
                .Where(row => row.PriceSymbol == _symbol.Expression && row.IntradayBarInterval == _interval &&
                    row.ChartStartDate == startDate && row.ChartStopDate == stopDate)
                .OrderBy(row => Tuple.Create(row.TradeDateTimeUtc, row.Close))
                .Select(row => new VolumeAtPrice {
                    TradeDate = row.TradeDateTimeUtc,
                    Close = row.Close,
                    Volume = row.Volume
                });

            _status = new CombinedSynchronizationStatus(
                new DownloadStatusWrapper(_tail),
                _pendingRequestStatus
            );

            _timeLine = TimeLineUtilities.GetTimeLine(Aggregation.Intraday(interval), DayOfWeek.Sunday);

            _tail.ListChanged += OnTailChanged;
            _status.PropertyChanged += OnStatusChanged;
        }

        public TimeLine TimeLine { get { return _timeLine; } }

        public event EventHandler<FieldsChangedEventArgs> FieldsChanged {
            add { }
            remove { }
        }
        public IEnumerable<Field> AvailableFields {
            get {
                yield return SpecialFields.Legacy.Close;
                yield return SpecialFields.Legacy.Volume;
            }
        }
        public Field DefaultField { get { return SpecialFields.Legacy.Close; } }

        FieldSetId WithFieldSetId.Id { get { return DefaultFieldSetId.Instance; } }

        public int RefCount { get { return _refCount; } }
        public SynchronizationStatus Status { get { return _status.Status; } }
        public string ErrorMessage { get { return _status.ErrorMessage; } }

        public void IncrementRefCount() {
            _refCount++;
        }

        public bool IsInitialized { get { return _initialized; } }

        public Iterator<FieldReader> From(DateTime dt) {
            // The code reads a non-negative result as the index of a matching bar, -1 as dt lying
            // before the first bar or the list being empty, and any other negative value as the
            // complement of the insertion index.
            int result = BinarySearch(_tail, dt);
            if (result >= 0) { // found in _tail
                return GetIterator(_head.Count + result);
            }
            // Starts on the last bar before dt: with 50 head bars and result ~3, the position is
            // 50 + 3 - 1 = 52, the tail's third bar.
            if (result != -1) { // between _head and _tail
                return GetIterator(_head.Count + ~result - 1);
            }
            return FromHead(dt);
        }

        private Iterator<FieldReader> FromHead(DateTime dt) {
            int result = BinarySearch(_head, dt);
            if (result >= 0) { // content is in _head
                return GetIterator(result);
            }
            DownloadStatus errorStatus = _tail.DownloadStatus;
            bool isNotError = errorStatus == DownloadStatus.InProgress || errorStatus == DownloadStatus.Success;
            // History is requested only while the live feed is in progress or succeeded and no
            // request is outstanding; an empty head also counts as earlier.
            if (result == -1 && isNotError && _fetchMore) { // content is earlier than _head
                FetchMore();
            }
            // For result -1 this gives position -1, the same start as GetIterator(), so the caller
            // gets what is loaded now and the fetched bars arrive later through Changed.
            return GetIterator(~result - 1); // between 0 and _head
        }

        private static int BinarySearch(IList<VolumeAtPrice> bars, DateTime dt) {
            if (bars.Count == 0) { return -1; }
            // Compares bar time only, so every bar sharing dt's timestamp falls in the matching
            // range.
            Func<VolumeAtPrice, int> func = bar => (bar.TradeDate.Value).CompareTo(dt);
            Range range = bars.GetMatchingRangeUsingBinarySearch(0, bars.Count, func);
            return range.Min;
        }

        private void FetchMore() {
            _fetchMore = false;
            _pendingRequestStatus.Status = SynchronizationStatus.Pending;

            // Each call reaches one chunk further back: if the previous chunk began on day D, this
            // one spans D minus 7 days to D for intervals below 30, or D minus one month to D
            // otherwise.
            DateTime newChunkStart = GetChunkStart(_lastChunkStart);
            var startDate = new Date(newChunkStart);
            var stopDate = new Date(_lastChunkStart);

            _lastChunkStart = newChunkStart;

            _pendingRequest = _connection.GetIntradayVolumeAtPrice().Async
                .Where(row => row.PriceSymbol == _symbol.Expression && row.IntradayBarInterval == _interval &&
                    row.ChartStartDate == startDate && row.ChartStopDate == stopDate)
                .Select(row => new VolumeAtPrice {
                    TradeDate = row.TradeDateTimeUtc,
                    Close = row.Close,
                    Volume = row.Volume
                });
            // The pending status is reset whatever the outcome, so Status does not stay Pending
            // after a failed request.
            _pendingRequest.ResponseReceived += dummy => {
                _pendingRequestStatus.Status = SynchronizationStatus.Idle;
                var hasNewData = false;
                if (_pendingRequest.DownloadStatus == DownloadStatus.Success) {
                    // Only bars earlier than the first bar already held are kept, so a response
                    // that overlaps the head or the live tail adds no duplicates.
                    DateTime? firstDate = _head.Count > 0 ? _head[0].TradeDate
                        : (_tail.Count > 0 ? _tail[0].TradeDate : (DateTime?)null);
                    IEnumerable<VolumeAtPrice> newBars = firstDate == null ? _pendingRequest
                        : _pendingRequest.Where(bar => bar.TradeDate < firstDate);
                    if (newBars.Any()) {
                        hasNewData = true;
                        // Prepending keeps the oldest-first order, and a new collection is built
                        // rather than the current one being changed.
                        _head = new ReadOnlyCollection<VolumeAtPrice>(newBars.OrderBy(bar => bar.TradeDate).ThenBy(bar => bar.Close).Concat(_head).ToList());
                    }
                }
                _pendingRequest.Dispose();
                _pendingRequest = null;

                if (hasNewData) {
                    // Re-enabling only when bars were added lets the next earlier lookup ask for
                    // the following chunk.
                    _fetchMore = true;
                    // Whichever source delivers bars first raises Initialized, and it is raised
                    // only once.
                    if (!_initialized) {
                        _initialized = true;
                        Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                    }
                    Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                }
            };
        }

        public Iterator<FieldReader> GetIterator() {
            return GetIterator(-1);
        }

        public IEnumerator<FieldReader> GetEnumerator() {
            return GetIterator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetIterator();
        }

        /// <summary>
        /// Positions count the head bars first, then the tail bars, and -1 means before the first
        /// bar.
        /// </summary>
        private Iterator<FieldReader> GetIterator(int position) {
            return new VolumeAtPriceIterator(_head, _tail, position);
        }

        public void Dispose() {
            // After the last release, further Dispose calls return early, so the count never goes
            // below zero and _callOnDispose runs only once.
            if (_disposed) {
                return;
            }
            if (--_refCount == 0) {
                // Subscribers are dropped before the tail and any pending request are disposed, so
                // teardown raises no events to them.
                Initialized = null;
                Changed = null;
                PropertyChanged = null;

                _tail.ListChanged -= OnTailChanged;
                _tail.Dispose();
                if (_pendingRequest != null) {
                    _pendingRequest.Dispose();
                    _pendingRequest = null;
                }
                _status.PropertyChanged -= OnStatusChanged;
                _status.Clear();

                _initialized = false;
                _callOnDispose();
                _disposed = true;
            }
        }

        private DateTime GetChunkStart(DateTime dt) {
            // Intervals of 30 or more step back a calendar month; shorter ones step back 7 days.
            return _interval >= 30 ? dt.AddMonths(-1) : dt.AddDays(-7);
        }

        private void OnTailChanged(object sender, ListChangedEventArgs args) {
            if (!_initialized) {
                _initialized = true;
                Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            }
            // A reset can bring tail bars that overlap the head, so the head is trimmed before
            // subscribers are told to reload everything.
            if (args.ListChangedType == ListChangedType.Reset) {
                TrimHeadIfNeeded();
                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            } else if (args.ListChangedType == ListChangedType.ItemAdded || args.ListChangedType == ListChangedType.ItemChanged) {
                // A single-bar update reports only that bar's time as the changed range.
                DateTime dt = _tail[args.NewIndex].TradeDate.Value;
                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, dt, dt));
            }
        }

        private void OnStatusChanged(object sender, PropertyChangedEventArgs args) {
            // Forwards status changes with this series as the sender.
            PropertyChanged?.Invoke(this, args);
        }

        private void TrimHeadIfNeeded() {
            // Keeps the head strictly earlier than the tail: if the tail now starts at time T,
            // head bars at T or later are dropped so that iteration sees no bar twice.
            if (_head.Count > 0 && _tail.Count > 0) {
                var firstDate = _tail.First().TradeDate.Value;
                if (_head.Last().TradeDate >= firstDate) {
                    IEnumerable<VolumeAtPrice> bars = _head.Where(bar => bar.TradeDate < firstDate);
                    _head = new ReadOnlyCollection<VolumeAtPrice>(bars.ToList());
                }
            }
        }
    }
}
