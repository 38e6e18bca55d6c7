/*
 * Loads intraday price bars for one symbol over a padded date range through an asynchronous server
 * query and exposes them as an iterable time series. The constructor builds the query and attaches
 * the response handler. When the response arrives, bars with a trade date are kept and the request
 * is disposed. Listeners then hear of the new status and error text, and on success of the first
 * initialization and of each change. Until a successful response the series iterates over an empty
 * list, and Dispose releases the request and drops all subscribers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Connectivity.IpcClient;
using System.Linq.Expressions;
using Ellevo.Data.TorriRix;
using System.ComponentModel;

namespace Ellevo.Data.TorriRix
{
    public partial class StaticIntradayTimeSeries : TimeSeries,
        WithSynchronizationStatus
    {
        private const PriceCode _precision = PriceCode.Decimal5P2;
        private readonly TimeLine _timeLine;
        private readonly AsyncServerConnection _connection;
        private readonly SymbolData _symbolData;
        private AsyncQueryResult<IntradayBar> _request;
        private SynchronizationStatus _status;
        private string _errorMessage;

        private readonly DateTime? _from;
        private readonly DateTime? _to;

        public StaticIntradayTimeSeries(AsyncServerConnection connection, SymbolData symbolData, 
            DateTime from, DateTime to, int intradayCompression)
            : this(connection, symbolData, IntradayCondition(from, to, intradayCompression))
        {
            // A future start is clamped to today, so a start of tomorrow is stored as today; the
            // query itself was already built from the unclamped value.
            _from = from.CompareTo(DateTime.Today) > 0 
                ? new DateTime?(DateTime.Today)
                : new DateTime?(from);
            _to = new DateTime?(to);
        }

        /// <summary>
        /// Starts empty, so iterating before a response, or after a failed one, sees no bars.
        /// </summary>
        private List<IntradayBar> _intradayBars = new List<IntradayBar>();

        private StaticIntradayTimeSeries(AsyncServerConnection connection, 
            SymbolData symbolData, Expression<Func<KnownFields, bool>> queryDatesCondition)
        {
            _connection = connection;
            _symbolData = symbolData;
            _timeLine = new DailyTimeLine(DaysOfWeek.Default);

            Trace.TraceInformation("Creating time series. {0}", _symbolData);

            // Responses arrive through OnResponseReceived, which copies the outcome and then
            // disposes this request.
            _request = MakeQuery(_connection, _symbolData, queryDatesCondition);
            _request.ResponseReceived += OnResponseReceived;
        }
        private void OnResponseReceived(IAsyncQueryResult<IntradayBar> result)
        {
            if (_request == null) return;

            // Status and error text are read from the request here, before it is disposed further
            // down.
            _status = _request.DownloadStatus.ToSynchronizationStatus();
            _errorMessage = _request.ErrorDescription != null ? _request.ErrorDescription.ToString() : null;

            Trace.TraceInformation("Received response from server. Status is {0}. {1}", _status, _symbolData);
            if (_status == SynchronizationStatus.Ready)
            {
                // Bars without a trade date are dropped, since From's search key reads
                // TradeDate.Value on every kept bar.
                _intradayBars = _request.Where(bar => bar.TradeDate.HasValue).ToList();
            }
            else if (_status == SynchronizationStatus.Error)
            {
                Trace.TraceError(_errorMessage);
            }
            InternalDispose(_request);

            NotifyListeners();
        }
        private void NotifyListeners()
        {
            if (PropertyChanged != null)
                NotifyPropertyChangedHelpers.Invoke(PropertyChanged, this, "Status");

            if (PropertyChanged != null)
                NotifyPropertyChangedHelpers.Invoke(PropertyChanged, this, "ErrorMessage");

            // Status and ErrorMessage notifications go out whatever the outcome. Initialized fires
            // only on the first Ready response, while Changed fires on every Ready response, after
            // Initialized on the first one.
            if (_status == SynchronizationStatus.Ready)
            {
                if (!_initialized)
                {
                    _initialized = true;
                    if (this.Initialized != null)
                        this.Initialized(this, new TimeSeriesChangedEventArgs(this));
                }

                if (this.Changed != null)
                    this.Changed(this, new TimeSeriesChangedEventArgs(this));
            }
        }
        private AsyncQueryResult<IntradayBar> MakeQuery(AsyncServerConnection connection, SymbolData symbolData, 
            Expression<Func<KnownFields, bool>> queryDatesCondition)
        {
            var query = connection.GetIntraday().Async
                .Where(row => row.PriceSymbol == symbolData.Symbol)
                .Where(queryDatesCondition);
            // Extra filters are added only when the symbol carries ISO parameters or a valid
            // rollover; otherwise the query filters on symbol and dates alone.
            if(symbolData.IsoParams != null)
                query = query.Where(symbolData.IsoParams.IsoAwareQueryCondition());
            if (symbolData.Rollover != null && symbolData.Rollover.IsValid())
                query = query.Where(symbolData.Rollover.RolloverSubcondition());
            return query.Select(BarSelector(symbolData));
        }
        
        private static Expression<Func<KnownFields, bool>> IntradayCondition(DateTime from, DateTime to, int compression)
        {
            // The requested range is widened by two days on each side and covers whole days. For
            // example, 10 March to 12 March asks for 8 March to 14 March, 00:00:00 to 23:59:59.
            // The returned lambda is an expression tree, so these comparisons become conditions of
            // the query rather than code run here.
            var startDate = new Date(from.AddDays(-2));
            var stopDate = new Date(to.AddDays(2));
            var startTime = new TimeOfDay(0, 0, 0);
            var stopTime = new TimeOfDay(23, 59, 59);
            return
                row =>
                row.IntradayBarInterval == compression &&
                row.ChartStartDate == startDate &&
                row.QueryVersion == 3 &&
                row.ChartStopDate == stopDate &&
                row.ChartStartTime == startTime &&
                row.ChartStopTime == stopTime;
        }

        #region TimeSeries implementation
        public TimeLine TimeLine { get { return _timeLine; } }

        public Iterator<FieldReader> From(DateTime dt)
        {
            var startIndex =
                _intradayBars.BinarySearch(
                    0,
                    _intradayBars.Count,
                    dt,
                    bar => bar.TradeDate.Value,
                    Comparer<DateTime>.Default);

            // A negative result r below -1 becomes ~r - 1, so -4 becomes 2. A result of -1 is
            // kept, which is the same start position GetIterator uses, and a non-negative result
            // is used directly as the index.
            if (startIndex < -1)
                startIndex = ~startIndex - 1;

            return new IntradayIterator(_intradayBars, EmptyArray<IntradayBar>.Instance, startIndex);
        }

        public IEnumerable<Field> AvailableFields 
        { 
            get { return SupportedFields.For(AggregationType.Intraday); } 
        }

        public Field DefaultField 
        { 
            get { return Fields.Close; } 
        }

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        public event EventHandler<TimeSeriesChangedEventArgs> Changed;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The accessors store nothing, so subscribers are discarded and this event is never
        /// raised.
        /// </summary>
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged
        {
            add { }
            remove { }
        }

        public void Dispose()
        {
            Trace.TraceInformation("Disposing of time series. {0}", _symbolData);

            InternalDispose(_request);

            // Clearing the handlers after disposing means any later NotifyListeners call finds
            // them null and reaches no subscriber.
            Initialized = null;
            Changed = null;
            PropertyChanged = null;
        }
        public Iterator<FieldReader> GetIterator()
        {
            // Starts at -1 over all kept bars, the same start that From keeps for a search result
            // of -1.
            return new IntradayIterator(_intradayBars, EmptyArray<IntradayBar>.Instance, - 1);
        }
        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetIterator();
        }

        public SynchronizationStatus Status
        {
            // Holds the enum's default value until the first response sets it.
            get { return _status; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        /// <summary>
        /// Becomes true at the first Ready response and is never reset.
        /// </summary>
        public bool IsInitialized { get { return _initialized; } }
        private bool _initialized;

        #endregion

        private void InternalDispose(IAsyncQueryResult<IntradayBar> request)
        {
            if (request != null)
            {
                ((IDisposable)request).Dispose();
                _request = null;
            }
        }
    }
}
