/*
 * Exposes a forward curve as a time series fed by a live subscription whose list-change events
 * drive all updates. The constructor picks a multi-symbol or single-symbol subscription and hooks
 * its list and property events. A Reset re-detects the date aggregation over all bars and raises
 * Initialized once, while an added or changed item raises Changed for that bar's date only. One
 * ViewTimeLine over this series is kept for the whole lifetime, and its EffectiveAggregation is
 * updated in place. OnReleased unhooks and disposes the subscription and the timeline, after which
 * From and GetIterator throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    internal class LiveForwardCurveTimeSeries : ForwardCurveTimeSeriesBase, CountedTimeSeries, IEnumerable<FieldReader>
    {
        /// <summary>
        /// Created once and never replaced; aggregation changes only set EffectiveAggregation, so
        /// references callers already hold stay current.
        /// </summary>
        readonly ViewTimeLine _timeLine;
        LiveCollectionQueryResult<KnownFields, DateTime?, ForwardCurveBar> _subscription;
        bool _disposed;
        /// <summary>
        /// Starts as Monthly to match the timeline's initial aggregation; a Reset can set any
        /// detected value, while ItemAdded only moves it to Daily or Intraday.
        /// </summary>
        AggregationType _detectedAggregation = AggregationType.Monthly;

        public LiveForwardCurveTimeSeries(
            AsyncServerConnection connection, 
            SymbolEntity symbolEntity, 
            CurveOptions options, 
            Action callOnDispose, 
            ReleasingCallback releasingCallback) : base(connection, symbolEntity, options, callOnDispose, releasingCallback)
        {
            TraceExt.TraceInfo(GetType().Name, "Creating time series. " + Description);

            if (_symbol is MultiSymbolEntity multiSymbolEntity)
                _subscription = ForwardCurveQueryBuilder.GetMultiSymbolSubscription(QueryGenerators.AdviseForwardCurve(_connection), multiSymbolEntity, _options);
            else
                _subscription = ForwardCurveQueryBuilder.GetSingleSymbolSubscription(QueryGenerators.AdviseForwardCurve(_connection), _symbol, _options);

            _subscription.ListChanged += OnResultListChanged;
            _subscription.PropertyChanged += OnResultPropertyChanged;

            _timeLine = new ViewTimeLine(this, Aggregation.Monthly());
        }

        void OnResultPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forwards the subscription's status and error property names as this series' Status
            // and ErrorMessage notifications; null means all properties changed, and other names
            // are dropped.
            switch (e.PropertyName)
            {
                case null:
                    PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
                    return;

                case nameof(_subscription.DownloadStatus):
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
                    return;

                case nameof(_subscription.ErrorDescription):
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
                    return;
            }
        }

        void OnResultListChanged(object sender, ListChangedEventArgs e)
        {
            switch (e.ListChangedType)
            {
                case ListChangedType.Reset:
                    {
                        // Re-detects over every bar; any bar with a null DisplayDate makes .Value
                        // throw InvalidOperationException here.
                        var effectiveAggr = AggregationHelpers.DetectEffectiveAggregationForForwardCurve(_subscription.Select(bar => bar.DisplayDate.Value));
                        if (effectiveAggr != _detectedAggregation)
                        {
                            _detectedAggregation = effectiveAggr;
                            // Values outside these three leave EffectiveAggregation unchanged,
                            // while _detectedAggregation still records them.
                            switch (_detectedAggregation)
                            {
                                case AggregationType.Monthly:
                                    _timeLine.EffectiveAggregation = Aggregation.Monthly();
                                    break;

                                case AggregationType.Daily:
                                    _timeLine.EffectiveAggregation = Aggregation.Daily;
                                    break;

                                case AggregationType.Intraday:
                                    _timeLine.EffectiveAggregation = Aggregation.Intraday(60);
                                    break;
                            }
                        }

                        // IsInitialized flips before Initialized fires, so Initialized is raised
                        // only on the first Reset; Changed is raised on every Reset.
                        if (!IsInitialized)
                        {
                            IsInitialized = true;

                            Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                        }

                        Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                    }
                    break;

                // Incremental detection compares the new bar with one neighbour and can only move
                // Monthly to Daily, or either of them to Intraday; a return to a coarser
                // aggregation waits for the next Reset.
                case ListChangedType.ItemAdded:
                    {
                        var dt = _subscription[e.NewIndex].DisplayDate.Value;

                        // A single bar has no neighbour to compare with, and once the aggregation
                        // is Intraday nothing here changes it.
                        if (_detectedAggregation != AggregationType.Intraday && _subscription.Count > 1)
                        {
                            var dt1 = _subscription[e.NewIndex].DisplayDate.Value;
                            // The neighbour is the previous bar, or bar 1 when the new bar sits at
                            // index 0. For example, a neighbour at 00:00 and a new bar at 14:00
                            // give Intraday; both at 00:00 with the new bar on day 15 while
                            // Monthly give Daily.
                            var dt2 = _subscription[e.NewIndex == 0 ? 1 : e.NewIndex - 1].DisplayDate.Value;
                            if (dt1.TimeOfDay != dt2.TimeOfDay)
                            {
                                _detectedAggregation = AggregationType.Intraday;
                                _timeLine.EffectiveAggregation = Aggregation.Intraday(60);
                            }
                            else if (_detectedAggregation == AggregationType.Monthly && dt1.Day != 1)
                            {
                                _detectedAggregation = AggregationType.Daily;
                                _timeLine.EffectiveAggregation = Aggregation.Daily;
                            }
                        }
                        
                        // Outside intraday the change is reported at midnight of the bar's date;
                        // the event's range starts and ends at that same point.
                        if (_detectedAggregation != AggregationType.Intraday)
                            dt = _subscription[e.NewIndex].DisplayDate.Value.Date;

                        Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, dt, dt));
                    }
                    break;

                case ListChangedType.ItemChanged:
                    {
                        // An updated bar does not re-run detection; only its date is reported,
                        // truncated in the same way as for an added bar.
                        var dt = _subscription[e.NewIndex].DisplayDate.Value;

                        if (_detectedAggregation != AggregationType.Intraday)
                        {
                            dt = dt.Date;
                        }

                        Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, dt, dt));
                    }
                    break;
            }            
        }

        public Iterator<FieldReader> From(DateTime dt)
        {
            if (_disposed) throw new ObjectDisposedException("LiveForwardCurveTimeSeries");
            // Passes the live subscription and the current detection to the shared From overload.
            return From(dt, _subscription, _detectedAggregation);
        }

        public TimeLine TimeLine => _timeLine;
        public IEnumerable<Field> AvailableFields => SupportedFields;
        public Field DefaultField => SpecialFields.Legacy.Close;
        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        public event EventHandler<TimeSeriesChangedEventArgs> Changed;
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged { add { } remove { } }        

        /// <summary>
        /// Handlers are detached before the subscription is disposed and nulled. Status and
        /// ErrorMessage read _subscription, so they are valid only before this runs.
        /// </summary>
        protected override void OnReleased()
        {
            if (_disposed)
                return;

            TraceExt.TraceInfo(GetType().Name, "Disposing of time series. " + Description);

            Initialized = null;
            Changed = null;
            PropertyChanged = null;

            _subscription.ListChanged -= OnResultListChanged;
            _subscription.PropertyChanged -= OnResultPropertyChanged;
            _subscription.Dispose();
            _subscription = null;

            _timeLine.Dispose();

            IsInitialized = false;
            _disposed = true;
        }

        public Iterator<FieldReader> GetIterator()
        {
            if (_disposed) throw new ObjectDisposedException("ForwardCurveTimeSeries");
            // The intraday flag comes from the last detection, made either by a Reset or by an
            // added item.
            return new ForwardCurveIterator(_subscription, -1, _detectedAggregation == AggregationType.Intraday);
        }
        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetIterator();
        }

        public SynchronizationStatus Status => _subscription.DownloadStatus.ToSynchronizationStatus();
        public string ErrorMessage => _subscription.ErrorDescription.ToStringSafe();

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
