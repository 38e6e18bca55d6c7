/*
 * Keeps a forward curve current through a live subscription that the server updates, instead of
 * polling. OnQueryInitiated builds a dynamic query ordered by key and hooks ListChanged and
 * PropertyChanged. It then syncs the status and replays a Reset if the download has already
 * finished. A Reset detects the aggregation again from every row and marks the series initialized.
 * Single-row adds and changes raise Changed for that row's time only, and adds can refine the
 * aggregation. One ViewTimeLine is kept for the whole lifetime and only its EffectiveAggregation
 * changes. Data is exposed only while the subscription's status is Success.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{

    [DebuggerDisplay("{ToDebugString()}")]
    internal sealed class DynamicLiveForwardCurveTimeSeries : DynamicForwardCurveTimeSeriesBase, CountedTimeSeries
    {
        private const string __traceCategory = "DynamicLiveForwardCurveTimeSeries";

        /// <summary>
        /// The live rows, ordered by the key field chosen in SelectOrderedByKey; index neighbours
        /// are what OnResultListChanged compares when it refines the aggregation.
        /// </summary>
        private LiveCollectionQueryResult<KnownFields, DateTime?, FieldValues> _subscription;

        public DynamicLiveForwardCurveTimeSeries(AsyncServerConnection asyncConnection, SymbolEntity symbolEntity, CurveOptions curveOptions, FieldSet fieldSet, Action releasedCallback, ReleasingCallback releasingCallback)
            : base(asyncConnection, symbolEntity, curveOptions, fieldSet, releasedCallback, releasingCallback)
        {
            Start();
        }

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        public event EventHandler<TimeSeriesChangedEventArgs> Changed;
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

        protected override TimeLine CreateTimeLineOverride(AggregationType defaultAggregationType)
        {
            // This ViewTimeLine is never replaced; OnDetectedAggregationChanged updates its
            // aggregation in place.
            return new ViewTimeLine(this, GetAggregation(defaultAggregationType));
        }

        protected override void OnInitialized()
        {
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

        /// <summary>
        /// Mutates the existing timeline, so holders of TimeLine keep a valid object across
        /// aggregation changes.
        /// </summary>
        protected override void OnDetectedAggregationChanged(AggregationType oldValue, AggregationType newValue)
        {
            ((ViewTimeLine)TimeLine).EffectiveAggregation = GetAggregation(newValue);
        }

        protected override void OnQueryInitiated(FieldsCollection fields, string keyField)
        {
            _subscription = MakeQuery(fields);

            // The handlers are attached before the status is read, so any change after this point
            // still arrives through them.
            _subscription.ListChanged += OnResultListChanged;
            _subscription.PropertyChanged += OnResultPropertyChanged;

            UpdateStatusFromSubscription(_subscription);
            // A subscription that finished before the handlers were attached is replayed as a
            // Reset, so initialization and aggregation detection still happen.
            if (_subscription.DownloadStatus == DownloadStatus.Success)
                OnResultListChanged(_subscription, new ListChangedEventArgs(ListChangedType.Reset, 0));
            return;

            LiveCollectionQueryResult<KnownFields, DateTime?, FieldValues> MakeQuery(FieldsCollection availableFields)
            {
                TraceExt.TraceInfo(__traceCategory, $"Making query for: {ToDebugString()}");

                // Every live query goes through the advise generator, whatever the symbol's root.
                var result = ForwardCurveQueryBuilder.GetDynamicSingleSymbolQuery(QueryGenerators.AdviseForwardCurve(AsyncConnection), SymbolEntity, CurveOptions);
                var queryFields = GetQueryFields(availableFields);
                return result.SelectOrderedByKey(queryFields, keyField);
            }
        }

        private void OnResultPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // ErrorDescription changes also refresh the status, so the message stays current even
            // when DownloadStatus does not change.
            if (NotifyPropertyChangedHelpers.MatchesWithAny(e, @"DownloadStatus", @"ErrorDescription"))
            {
                UpdateStatusFromSubscription(_subscription);
                if (_subscription.DownloadStatus == DownloadStatus.Success)
                {
                    // FirstOrNull yields null on an empty subscription, which leaves dateOrNull
                    // null and keeps the current effective date.
                    var dateOrNull = _subscription.FirstOrNull()?.Get<DateTime?>(_curveEffectiveDateIndex);
                    if (dateOrNull != null)
                        CurveEffectiveDate = dateOrNull.GetValueOrDefault();
                }
            }
        }

        /// <summary>
        /// A Reset rescans every row. ItemAdded and ItemChanged report only the affected row's
        /// time, and other change types are ignored.
        /// </summary>
        private void OnResultListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.Reset)
            {
                // Setting DetectedAggregation after a full rescan means a Reset can move the
                // aggregation back from Intraday, which the ItemAdded branch never does.
                DetectedAggregation = AggregationHelpers.DetectEffectiveAggregationForForwardCurve(_subscription.Select(bar => bar.Time.Value));
                IsInitialized = true;

                var handler = Changed;
                if (handler != null)
                    TimeSeriesEventHelper.Invoke(handler, this);
                return;
            }

            if (e.ListChangedType == ListChangedType.ItemAdded)
            {
                var dt = _subscription[e.NewIndex].Time.Value;
                // Refines the aggregation only when it is not yet intraday and a neighbour exists.
                // The new row is compared with the row before it, or with the row after it when
                // inserted at index 0. For example, rows at midnight on day 1 of each month are
                // Monthly; a new midnight row on day 15 turns the series Daily, and a new row at
                // 14:30 turns it Intraday.
                if(DetectedAggregation != AggregationType.Intraday && _subscription.Count > 1)
                {
                    // Detect intraday aggregation:
                    var x = _subscription[e.NewIndex].Time.Value;
                    var y = _subscription[e.NewIndex == 0 ? 1 : e.NewIndex - 1].Time.Value;
                    if (x.TimeOfDay != y.TimeOfDay)
                    {
                        DetectedAggregation = AggregationType.Intraday;
                    }
                    // Now check if we switched back from monthly to daily:
                    else if (DetectedAggregation == AggregationType.Monthly && x.Day != 1)
                    {
                        DetectedAggregation = AggregationType.Daily;
                    }
                }

                // Outside intraday, a change is reported at midnight of its day so the range lines
                // up with daily and monthly bars.
                if(DetectedAggregation != AggregationType.Intraday)
                    dt = _subscription[e.NewIndex].Time.Value.Date;

                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, dt, dt));
            }
            else if (e.ListChangedType == ListChangedType.ItemChanged)
            {
                var dt = _subscription[e.NewIndex].Time.Value;
                if(DetectedAggregation != AggregationType.Intraday)
                    dt = dt.Date;
                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, dt, dt));
            }
        }

        /// <summary>
        /// A null source gives NotSynchronized with no message.
        /// </summary>
        private void UpdateStatusFromSubscription(IDownloadStatus statusSource)
        {
            var status = statusSource != null ? statusSource.DownloadStatus.ToSynchronizationStatus() : SynchronizationStatus.NotSynchronized;
            string statusMessage = statusSource?.ErrorDescription?.ToString();
            UpdateStatus(status, statusMessage);
        }

        /// <summary>
        /// Maps the detected type to the Aggregation set on the view timeline; any other unlisted
        /// value throws.
        /// </summary>
        private Aggregation GetAggregation(AggregationType detectedAggregationType)
        {
            switch (detectedAggregationType)
            {
                case AggregationType.Monthly:
                    return Aggregation.Monthly();

                case AggregationType.Daily:
                    return Aggregation.Daily;

                case AggregationType.Intraday:
                    return Aggregation.Intraday(Aggregation.MinIntradayCompression);

                default:
                    throw new NotSupportedException($"Unsupported value for detected aggregation type: {detectedAggregationType}");
            }
        }

        public Iterator<FieldReader> From(DateTime dt)
        {
            if (IsReleased)
                throw new ObjectDisposedException(@"DynamicForwardCurveTimeSeries");

            // Returns an empty iterator until the subscription reports Success, so callers see an
            // empty series while downloading or after an error.
            return _subscription?.DownloadStatus == DownloadStatus.Success ? From(dt, _subscription) : EmptyIterator<FieldReader>.Instance;
        }

        public Iterator<FieldReader> GetIterator()
        {
            if (IsReleased)
                throw new ObjectDisposedException(@"DynamicForwardCurveTimeSeries");

            return _subscription?.DownloadStatus == DownloadStatus.Success ? GetIterator(_subscription) : EmptyIterator<FieldReader>.Instance;
        }
        public IEnumerator<FieldReader> GetEnumerator() => GetIterator();
        IEnumerator IEnumerable.GetEnumerator() => GetIterator();

        /// <summary>
        /// Runs the base release first, then unhooks and disposes the subscription, disposes the
        /// timeline and drops event handlers.
        /// </summary>
        protected override void OnReleased()
        {
            base.OnReleased();

            // Dispose these resources only if the object has now been released permanently,
            // i.e. if this instance has been destructed by the garbage collector,
            // or when this is the last remaining call to release of a formerly acquired instance...
            TraceExt.TraceInfo(GetType().Name, $"Disposing Dynamic Live ForwardCurve time series: {ToDebugString()}");

            if (_subscription != null)
            {
                _subscription.ListChanged -= OnResultListChanged;
                _subscription.PropertyChanged -= OnResultPropertyChanged;
                _subscription.Dispose();
                _subscription = null;
            }

            ((ViewTimeLine)TimeLine).Dispose();

            Initialized = null;
            Changed = null;
            FieldsChanged = null;
        }

        private string ToDebugString()
        {
            return $"{__traceCategory} - Symbol: {SymbolEntity}; Date: {CurveOptions.Date?.ToString() ?? @"Today"}; Type: {CurveOptions.ValueType}; Contracts: {CurveOptions.CurveSize?.ToString() ?? @"All"}; Reference count: {RefCount};";
        }
    }
}
