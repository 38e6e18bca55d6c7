/*
 * Exposes a forward curve as a time series that is downloaded by a one-off query and queried again
 * after a five-minute delay. The constructor builds the query, and each response rebuilds the bar
 * array, detects whether the dates are monthly, daily or intraday, and swaps the timeline behind a
 * proxy when that changes. It raises Initialized once and Changed on every successful response.
 * After each response, successful or not, a one-shot timer posts a Refresh back to the
 * synchronization context that handled the response. OnReleased tears down the query, timer and
 * timeline, after which reads throw and late callbacks return early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    internal class ForwardCurveTimeSeries : ForwardCurveTimeSeriesBase, CountedTimeSeries, IEnumerable<FieldReader>
    {
        /// <summary>
        /// Callers receive this proxy from TimeLine, so its Real target can be swapped when the
        /// detected aggregation changes without handing out a new object.
        /// </summary>
        readonly TimeLineProxy _timeLine;
        AsyncQueryResult<ForwardCurveBar> _result;
        /// <summary>
        /// Guards _refreshTimer, which is touched by the response handler, the timer's thread-pool
        /// callback and OnReleased.
        /// </summary>
        readonly object _timerLock = new object();
        Timer _refreshTimer;
        bool _disposed;

        /// <summary>
        /// Replaced as a whole on each successful response rather than edited in place.
        /// </summary>
        ForwardCurveBar[] _bars = EmptyArray<ForwardCurveBar>.Instance;
        /// <summary>
        /// Starts as Monthly to match the timeline built in the constructor; a response swaps the
        /// timeline only when detection yields a different value.
        /// </summary>
        AggregationType _detectedAggregation = AggregationType.Monthly;

        public ForwardCurveTimeSeries(
            AsyncServerConnection connection, 
            SymbolEntity symbolEntity, 
            CurveOptions options, 
            Action callOnDispose,
            ReleasingCallback releasingCallback) : base(connection, symbolEntity, options, callOnDispose, releasingCallback)
        {
            _timeLine = new TimeLineProxy()
            {
                Real = new StreamTimeLine(new MonthlyDateStream(), Aggregation.Monthly())
            };

            TraceExt.TraceInfo(GetType().Name, "Creating time series. " + Description);

            // _result is assigned before any response can be handled by the code here; the
            // ResponseReceived handler added inside MakeQuery reads _result and returns early
            // while it is null.
            _result = MakeQuery();
            _result.PropertyChanged += OnPropertyChanged;
        }

        AsyncQueryResult<ForwardCurveBar> MakeQuery()
        {
            AsyncQueryResult<ForwardCurveBar> query;
            if (_symbol is MultiSymbolEntity multiSymbolEntity)
                query = ForwardCurveQueryBuilder.GetMultiSymbolSubscription(QueryGenerators.GetDailyCurve(_connection).Async, multiSymbolEntity, _options);
            else
                query = ForwardCurveQueryBuilder.GetSingleSymbolSubscription(QueryGenerators.GetDailyCurve(_connection).Async, _symbol, _options);

            // Attached to the new query before it is returned; the handler ignores its argument
            // and reads the bars from _result.
            query.ResponseReceived += _ =>
            {
                if (_disposed || _result == null)
                    return;

                if (_result.DownloadStatus == DownloadStatus.Succeeded)
                {
                    if (_symbol is MultiSymbolEntity)
                    {
                        // Multi-symbol bars get synthetic dates: on any day of month M, the first
                        // bar with a Close is dated the first of M+1, the next the first of M+2,
                        // and so on, so bars without a Close do not use up a month.
                        var timePoint = DateTime.Today;
                        var nextMonth = new DateTime(timePoint.Year, timePoint.Month, 1).AddMonths(1);
                        var list = new List<ForwardCurveBar>();
                        foreach (var bar in _result.Where(x => x.Close != null))
                        {
                            bar.DisplayDate = nextMonth;
                            list.Add(bar);
                            nextMonth = nextMonth.AddMonths(1);
                        }
                        _bars = list.ToArray();
                    }
                    else
                    {
                        // Bars lacking a date or a Close are dropped here, which lets the .Value
                        // reads below rely on a date being present.
                        _bars = _result
                            .Where(b => b.DisplayDate != null && b.Close != null)
                            .ToArray();
                    }

                    var effectiveAggr = AggregationHelpers.DetectEffectiveAggregationForForwardCurve(_bars.Select(bar => bar.DisplayDate.Value));
                    if (effectiveAggr != _detectedAggregation)
                    {
                        _detectedAggregation = effectiveAggr;

                        // The new timeline is installed before the old one is disposed, so the
                        // proxy never points at a disposed target.
                        var oldTimeLine = _timeLine.Real;
                        _timeLine.Real = GetTimeLine(_detectedAggregation);

                        (oldTimeLine as IDisposable)?.Dispose();
                    }

                    // With no bars, the timeline's LastTime keeps its previous value; the
                    // ViewTimeLine used for intraday gets no LastTime update here.
                    if (_bars.Length > 0)
                    {
                        switch (_timeLine.Real)
                        {
                            case DailyTimeLine dtl:
                                dtl.LastTime = _bars[_bars.Length - 1].DisplayDate.Value;
                                break;

                            case StreamTimeLine stl:
                                stl.LastTime = _bars[_bars.Length - 1].DisplayDate.Value;
                                break;
                        }
                    }                        

                    // IsInitialized is set before Initialized fires, so handlers already see it as
                    // true; Initialized fires once, Changed on every successful response.
                    if (!IsInitialized)
                    {
                        IsInitialized = true;

                        Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                    }

                    Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                }

                // Runs for failed downloads too, so a failure is retried after the same delay.
                // SynchronizationContext.Current is captured on the thread running this handler;
                // if it is null, the timer still fires but nothing posts the Refresh.
                ScheduleRefresh(SynchronizationContext.Current);
            };

            return query;
        }

        TimeLine GetTimeLine(AggregationType detectedAggregation)
        {            
            // Each case builds a fresh timeline that the caller owns and installs. Any other
            // AggregationType, such as Quarterly, throws NotSupportedException.
            switch (detectedAggregation)
            {
                case AggregationType.Monthly:
                    return new StreamTimeLine(new MonthlyDateStream(), Aggregation.Monthly());

                case AggregationType.Daily:
                    return new DailyTimeLine(DaysOfWeek.EachTradingDay);

                case AggregationType.Intraday:
                    // Intraday builds a view over this series itself rather than a generated date
                    // stream.
                    return new ViewTimeLine(this, Aggregation.Intraday(60));

                default:
                    throw new NotSupportedException(string.Format("Unknown value for detected aggregation: {0}", detectedAggregation));
            }
        }

        void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Maps the query's property names to this series' Status and ErrorMessage
            // notifications; a null name means all properties changed, and other names are not
            // forwarded.
            switch (args.PropertyName)
            {
                case null:
                    PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
                    return;

                case nameof(AsyncQueryResult<ForwardCurveBar>.DownloadStatus):
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
                    return;

                case nameof(AsyncQueryResult<ForwardCurveBar>.ErrorDescription):
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
                    return;
            }
        }

        void ScheduleRefresh(SynchronizationContext targetSyncContext)
        {
            if (_disposed || _result == null)
                return;

            lock (_timerLock)
            {
                // A timer that is already pending is left as is, so several responses within the
                // window still cause only one refresh.
                if (_refreshTimer == null)
                {
                    // Period Timeout.Infinite makes it one-shot, due in 5*60*1000 = 300000 ms,
                    // which is five minutes. The callback disposes and clears the field under the
                    // lock before posting, so the next response can arm a new timer; if OnReleased
                    // already cleared the field, the callback posts nothing.
                    _refreshTimer = new Timer(state =>
                    {
                        lock (_timerLock)
                        {
                            if (_refreshTimer != null)
                            {
                                _refreshTimer.Dispose();
                                _refreshTimer = null;
                                targetSyncContext?.Post(OnRefreshTimerCallback, state);
                            }
                        }
                    }, null, 5 * 60 * 1000, Timeout.Infinite);
                }
            }                    
        }

        void OnRefreshTimerCallback(object state)
        {
            // Null-conditional because a release may clear _result between the post and this call.
            _result?.Refresh();
        }    

        public Iterator<FieldReader> From(DateTime dt)
        {
            if (_disposed) throw new ObjectDisposedException("ForwardCurveTimeSeries");
            return From(dt, _bars, _detectedAggregation);
        }
        public TimeLine TimeLine => _timeLine;
        public IEnumerable<Field> AvailableFields => SupportedFields;
        public Field DefaultField => SpecialFields.Legacy.Close;
        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        public event EventHandler<TimeSeriesChangedEventArgs> Changed;
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged { add { } remove { } }        

        /// <summary>
        /// Events are cleared and PropertyChanged is detached before _result is disposed. _result
        /// is then nulled so that the still-attached ResponseReceived handler and ScheduleRefresh
        /// return early if they run later.
        /// </summary>
        protected override void OnReleased()
        {
            if (_disposed)
                return;

            TraceExt.TraceInfo(GetType().Name, "Disposing of time series. " + Description);

            Initialized = null;
            Changed = null;
            PropertyChanged = null;

            _result.PropertyChanged -= OnPropertyChanged;

            _result.Dispose();
            _result = null;

            lock (_timerLock)
            {
                _refreshTimer?.Dispose();
                _refreshTimer = null;
            }

            (_timeLine.Real as IDisposable)?.Dispose();

            IsInitialized = false;
            _disposed = true;
        }

        public Iterator<FieldReader> GetIterator()
        {
            if (_disposed) throw new ObjectDisposedException("ForwardCurveTimeSeries");
            // Builds the iterator over the current bar array, with the intraday flag taken from
            // the last detection.
            return new ForwardCurveIterator(_bars, -1, _detectedAggregation == AggregationType.Intraday);
        }
        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetIterator();
        }
        /// <summary>
        /// Valid only before release; afterwards _result is null.
        /// </summary>
        public SynchronizationStatus Status => _result.DownloadStatus.ToSynchronizationStatus();
        public string ErrorMessage => _result.ErrorDescription.ToStringSafe();

        string Description
        { 
            get
            {
                var strDate = _options.Date != null ? _options.Date.ToString() : "Today";

                return string.Format("Aggregation: {0}; Symbol: {1}; Date: {2}; Type: {3}; Contracts: {4}; Reference count: {5};",
                    AggregationType.Quarterly,
                    _symbol,
                    strDate,
                    _options.ValueType,
                    _options.CurveSize != null ? _options.CurveSize.ToString() : "All",
                    RefCount);
            }
        }

        public bool IsInitialized { get; private set; }
    }
}
