/*
 * Holds a snapshot of a forward curve and, when given a positive interval, downloads it again on a
 * timer. OnQueryInitiated builds an asynchronous query. If the query has already finished, it
 * handles it at once; otherwise it waits for DownloadStatus changes. Each finished query is
 * handled once and then disposed. A success fills _bars, detects the aggregation and moves the
 * timeline end to the last bar; an error leaves the series empty. Both outcomes arm a one-shot
 * timer, and that timer posts back to the captured synchronization context to start a fresh query.
 * The timeline sits behind a TimeLineProxy so it can be swapped when the detected aggregation
 * changes.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Ellevo.Data.TorriRix
{

    [DebuggerDisplay("{ToDebugString()}")]
    internal sealed class DynamicForwardCurveTimeSeries : DynamicForwardCurveTimeSeriesBase, CountedTimeSeries
    {
        private const string __traceCategory = "DynamicForwardCurveTimeSeries";

        /// <summary>
        /// Used as the timer's due time in milliseconds; zero turns refreshing off, because
        /// ScheduleRefresh returns when the interval is not positive.
        /// </summary>
        private readonly int _refreshInterval;
        /// <summary>
        /// Serialises access to _refreshTimer between the thread-pool timer callback,
        /// ScheduleRefresh and OnReleased.
        /// </summary>
        private readonly object _timerLock = new object();
        /// <summary>
        /// Non-null only while a refresh is pending, so at most one timer exists at a time.
        /// </summary>
        private Timer _refreshTimer;
        /// <summary>
        /// Rows with a non-null Time from the last successful response, an empty array after an
        /// error, and null after release.
        /// </summary>
        private FieldValues[] _bars;
        /// <summary>
        /// The query in flight; ClearQuery sets it back to null once a response has been handled.
        /// </summary>
        private AsyncQueryResult<FieldValues> _query;

        public DynamicForwardCurveTimeSeries(AsyncServerConnection asyncConnection, SymbolEntity symbolEntity, CurveOptions curveOptions, FieldSet fieldSet, int refreshInterval, Action releasedCallback, ReleasingCallback releasingCallback)
            : base(asyncConnection, symbolEntity, curveOptions, fieldSet, releasedCallback, releasingCallback)
        {
            // Only negative values are rejected; zero is accepted and means no automatic refresh.
            if (refreshInterval < 0)
                throw new ArgumentOutOfRangeException(nameof(refreshInterval), "Refresh interval must be a non-negative value.");

            _refreshInterval = refreshInterval;

            // Runs after _refreshInterval is assigned, so anything Start triggers sees the final
            // interval.
            Start();
        }

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        public event EventHandler<TimeSeriesChangedEventArgs> Changed;
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;
        protected override TimeLine CreateTimeLineOverride(AggregationType defaultAggregationType)
        {
            // The proxy gives consumers one stable TimeLine object while
            // OnDetectedAggregationChanged replaces the real one behind it.
            return new TimeLineProxy { Real = GetTimeLine(defaultAggregationType) };
        }

        protected override void OnInitialized()
        {
            // Copying the delegate to a local keeps an unsubscribe between the null check and the
            // call from leaving a null to invoke.
            var handler = Initialized;
            if (handler != null)
                TimeSeriesEventHelper.Invoke(handler, this);
        }

        protected override void OnFieldsChanged(FieldsCollection fields, string keyField, Func<FieldValues, double?> midPointCalc)
        {
            var handler = FieldsChanged;
            if (handler != null)
                TimeSeriesEventHelper.Invoke(handler, this);
        }

        protected override void OnDetectedAggregationChanged(AggregationType oldValue, AggregationType newValue)
        {
            // The cast holds because CreateTimeLineOverride always returns a TimeLineProxy.
            var timelineProxy = (TimeLineProxy)TimeLine;

            // The new timeline is installed before the old one is disposed, so the proxy never
            // points at a disposed timeline; going from Daily to Monthly, for example, replaces a
            // DailyTimeLine with a StreamTimeLine.
            var oldTimeLine = timelineProxy.Real;
            timelineProxy.Real = GetTimeLine(newValue);
            (oldTimeLine as IDisposable)?.Dispose();
        }

        protected override void OnQueryInitiated(FieldsCollection fields, string keyField)
        {
            _query = MakeQuery(fields);

            // A query that is already finished is handled and cleared here, and no handler is
            // attached to it; only a still-running query gets the PropertyChanged subscription.
            if (TryHandleQueryResponse())
                return;

            _query.PropertyChanged += OnQueryPropertyChanged;
            return;

            AsyncQueryResult<FieldValues> MakeQuery(FieldsCollection availableFields)
            {
                TraceExt.TraceInfo(__traceCategory, $"Making query for: {ToDebugString()}");

                // The root test on the symbol expression chooses between the forward-curve and the
                // daily-curve generator; both then go through the same single-symbol builder with
                // SymbolEntity and CurveOptions.
                var query = ForwardCurveHelpers.IsDataVeldeliaRoot(SymbolEntity.Expression)
                    ? ForwardCurveQueryBuilder.GetSingleSymbolQuery(QueryGenerators.GetForwardCurve(AsyncConnection).Async, SymbolEntity, CurveOptions)
                    : ForwardCurveQueryBuilder.GetSingleSymbolQuery(QueryGenerators.GetDailyCurve(AsyncConnection).Async, SymbolEntity, CurveOptions);
                var queryFields = GetQueryFields(availableFields);
                // Projects the result onto the fields GetQueryFields picks from those available,
                // keyed by the keyField captured from the enclosing method.
                return query.Select(queryFields, keyField);
            }
        }

        private void OnQueryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IsReleased)
                return;

            // Events from a query that has already been cleared or replaced are stale and are
            // dropped.
            if (!ReferenceEquals(sender, _query))
                return;

            if (NotifyPropertyChangedHelpers.MatchesWith(e, @"DownloadStatus"))
                TryHandleQueryResponse();
        }

        /// <summary>
        /// Returns false while the download is still waiting or running. Otherwise Success goes to
        /// OnResponseReceived and every other status to OnResponseError, and the method returns
        /// true. ClearQuery sits in finally, so even if a handler throws, the query is unhooked and
        /// disposed and _query is null for the next refresh.
        /// </summary>
        private bool TryHandleQueryResponse()
        {
            var status = _query.DownloadStatus;
            switch (status)
            {
                case DownloadStatus.Waiting:
                case DownloadStatus.Running:
                    return false;
            }

            try
            {
                if (status == DownloadStatus.Success)
                    OnResponseReceived(_query);
                else
                    OnResponseError(_query);
            }
            finally
            {
                ClearQuery();
            }

            return true;
        }
        private void OnResponseError(AsyncQueryResult<FieldValues> query)
        {
            // An empty array rather than null keeps From and GetIterator working, so a failed
            // download shows as an empty series.
            _bars = EmptyArray<FieldValues>.Instance;
            // With no bars, the timeline end falls back to the current clock.
            UpdateTimeLineTermination();
            // Errors are retried after the interval too. If SynchronizationContext.Current is null
            // here, the timer still fires but posts nothing, so no new query starts.
            ScheduleRefresh(SynchronizationContext.Current);
            UpdateStatus(SynchronizationStatus.Error, query.ErrorDescription?.ToString() ?? @"Unknown error.");
        }

        private void OnResponseReceived(AsyncQueryResult<FieldValues> query)
        {
            // Rows without a Time are dropped, so later reads of Time.Value on _bars cannot hit
            // null.
            _bars = query.Where(bar => bar.Time != null).ToArray();

            // The effective date comes from the first raw row, which may be one of the dropped
            // null-Time rows, and is read only when a column index was found.
            var firstOrNull = query.FirstOrNull();
            if (firstOrNull != null && _curveEffectiveDateIndex != -1)
            {
                var dateOrNull = firstOrNull.Value.Get<DateTime?>(_curveEffectiveDateIndex);
                if(dateOrNull != null)
                    CurveEffectiveDate = dateOrNull.GetValueOrDefault();
            }

            DetectedAggregation = AggregationHelpers.DetectEffectiveAggregationForForwardCurve(_bars.Select(bar => bar.Time.Value));

            // Runs after aggregation detection, so LastTime is set on whichever timeline the proxy
            // holds after detection.
            UpdateTimeLineTermination();

            ScheduleRefresh(SynchronizationContext.Current);

            // The status is stored without notifying, because the single
            // NotifyAllPropertiesChangedChanged at the end reports it together with the other
            // changes.
            UpdateStatusNoNotify(SynchronizationStatus.Success);

            IsInitialized = true;

            // Notify changed:
            var handler = Changed;
            if (handler != null)
                TimeSeriesEventHelper.Invoke(handler, this);

            NotifyAllPropertiesChangedChanged();
        }

        /// <summary>
        /// The timeline end becomes the Time of the last bar; with three bars, the third bar's Time
        /// becomes LastTime. Without bars, the current UTC clock value is used with its Kind
        /// cleared.
        /// </summary>
        private void UpdateTimeLineTermination()
        {
            var termination = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
            if (_bars?.Length > 0)
            {
                var item = _bars[_bars.Length - 1].Time;
                if (item != null) termination = item.Value;
            }

            // Only daily and stream timelines carry a LastTime; a ViewTimeLine used for intraday
            // is left as it is.
            switch (((TimeLineProxy)TimeLine).Real)
            {
                case DailyTimeLine dailyTimeLine:
                    dailyTimeLine.LastTime = termination;
                    break;

                case StreamTimeLine streamTimeLine:
                    streamTimeLine.LastTime = termination;
                    break;
            }
        }

        /// <summary>
        /// Arms one one-shot timer. It does nothing after release, when the interval is zero, or
        /// when a timer is already pending, so repeated calls within one interval do not stack.
        /// </summary>
        private void ScheduleRefresh(SynchronizationContext targetSyncContext)
        {
            if (IsReleased)
                return;

            if (_refreshInterval <= 0)
                return;

            lock (_timerLock)
            {
                if (_refreshTimer != null)
                    return;

                // Period -1 means the timer fires once after _refreshInterval milliseconds and
                // never repeats.
                _refreshTimer = new Timer(
                    state =>
                    {
                        lock (_timerLock)
                        {
                            // OnReleased disposes and nulls the timer under the same lock, so a
                            // callback that races with release exits here.
                            if (_refreshTimer == null)
                                return;

                            // The timer is cleared before posting so the next response can arm a
                            // new one through ScheduleRefresh.
                            _refreshTimer.Dispose();
                            _refreshTimer = null;

                            // Posting moves the refresh off the thread-pool thread and onto the
                            // context that handled the last response.
                            targetSyncContext?.Post(OnRefreshTimerCallback, state);
                        }
                    },
                    null,
                    _refreshInterval,
                    -1);
            }
        }


        /// <summary>
        /// Starts a new query only when none exists or the previous one has reached a terminal
        /// state; a query still running is left alone.
        /// </summary>
        private void OnRefreshTimerCallback(object state)
        {
            if (IsReleased)
                return;

            if (_query == null)
            {
                InitiateQuery();
            }
            else if (Helpers.IsTerminalState(_query))
            {
                ClearQuery();
                InitiateQuery();
            }
        }

        /// <summary>
        /// The field is nulled first, and the handler is removed before Dispose so the disposing
        /// query cannot call back into OnQueryPropertyChanged.
        /// </summary>
        private void ClearQuery()
        {
            var query = _query;
            _query = null;

            if (query == null)
                return;

            query.PropertyChanged -= OnQueryPropertyChanged;
            query.Dispose();
        }

        /// <summary>
        /// Intraday gets a view timeline over this series at the minimum intraday compression; any
        /// other unlisted aggregation type throws.
        /// </summary>
        private TimeLine GetTimeLine(AggregationType detectedAggregationType)
        {
            switch (detectedAggregationType)
            {
                case AggregationType.Monthly:
                    return new StreamTimeLine(new MonthlyDateStream(), Aggregation.Monthly());

                case AggregationType.Daily:
                    return new DailyTimeLine();

                case AggregationType.Intraday:
                    return new ViewTimeLine(this, Aggregation.Intraday(Aggregation.MinIntradayCompression));

                default:
                    throw new NotSupportedException($"Unsupported value for detected aggregation type: {detectedAggregationType}");
            }
        }

        public Iterator<FieldReader> From(DateTime dt)
        {
            if (IsReleased)
                throw new ObjectDisposedException(__traceCategory);

            // Delegates to the base helper over the current snapshot; a later refresh replaces
            // _bars but not an iterator's array.
            return From(dt, _bars);
        }

        public Iterator<FieldReader> GetIterator()
        {
            if (IsReleased)
                throw new ObjectDisposedException(__traceCategory);

            return GetIterator(_bars);
        }
        public IEnumerator<FieldReader> GetEnumerator() => GetIterator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetIterator();

        /// <summary>
        /// Order of release: base, in-flight query, pending timer under its lock, the real timeline
        /// behind the proxy, then handlers and bars.
        /// </summary>
        protected override void OnReleased()
        {
            base.OnReleased();

            // Dispose these resources only if the object has now been released permanently,
            // i.e. if this instance has been destructed by the garbage collector,
            // or when this is the last remaining call to release of a formerly acquired instance...
            TraceExt.TraceInfo(__traceCategory, $"Disposing Dynamic ForwardCurve time series: {ToDebugString()}");
            ClearQuery();
            lock (_timerLock)
            {
                _refreshTimer?.Dispose();
                _refreshTimer = null;
            }
            (((TimeLineProxy)TimeLine).Real as IDisposable)?.Dispose();

            Initialized = null;
            Changed = null;
            FieldsChanged = null;
            // After this, From and GetIterator throw ObjectDisposedException before they would
            // read the null array.
            _bars = null;
        }

        private string ToDebugString()
        {
            // Shows "Today" when no curve date is set and "All" when no curve size is set.
            return $"{__traceCategory} - Symbol: {SymbolEntity}; Date: {CurveOptions.Date?.ToString() ?? @"Today"}; Type: {CurveOptions.ValueType}; Contracts: {CurveOptions.CurveSize?.ToString() ?? @"All"}; Reference count: {RefCount};";
        }

    }
}
