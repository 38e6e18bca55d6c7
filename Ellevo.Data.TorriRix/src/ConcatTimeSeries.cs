/*
 * Stitches two market data sources into one time series: a daily series for the resolved
 * continuation symbol up to a split time, and a futures curve after it. The constructor starts two
 * asynchronous symbol resolutions and tracks them in a combined status. As each resolves, the
 * pending resolution in the status is replaced by the created series, handlers are hooked, and the
 * daily time line learns its dates. Events from either source are trimmed to that source's side of
 * the split and re-raised as events of this series. Reading goes through ConcatIterator, which
 * walks the daily part first and then the curve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Until both resolver callbacks have run, _symbol and _curve stay null, and readers see only
    /// the side that exists; IsInitialized stays false.
    /// </summary>
    internal class ConcatTimeSeries : TimeSeries
    {
        private TimeSeries _symbol;
        private TimeSeries _curve;

        private SymbolResolver _symbolResolver;
        private SymbolResolver _curveResolver;

        /// <summary>
        /// Split as given by the continuation; _realSplit below is the concrete time derived from
        /// it and the daily data.
        /// </summary>
        private readonly CurveDate _split;
        private readonly TimeLine _timeLine;
        /// <summary>
        /// Equals the requested aggregation except for Expiration and MinDaysToExpiration, which
        /// become Monthly; it drives the time line and SetLastTime, while the daily series still
        /// gets the requested aggregation.
        /// </summary>
        private readonly Aggregation _effectiveAggregation;
        /// <summary>
        /// Holds whatever is still pending: first the two resolutions, later the created series;
        /// its PropertyChanged is forwarded as ours.
        /// </summary>
        private readonly CombinedSynchronizationStatus _status;

        private Field _field;
        private DateTime _realSplit;
        private bool _disposed;

        /// <summary>
        /// Setting an equal field is a no-op; only a real change raises FieldsChanged.
        /// </summary>
        private Field Field
        {
            set
            {
                if (FieldHelper.Equals(_field, value))
                {
                    return;
                }

                _field = value;

                var handler = FieldsChanged;
                if (handler == null)
                {
                    return;
                }

                TimeSeriesEventHelper.Invoke(handler, this);
            }
        }

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;

        public event EventHandler<TimeSeriesChangedEventArgs> Changed;

        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public ConcatTimeSeries(MarketConnection connection, ContinuationChartEntity continuation, Aggregation aggregation)
        {
            ExceptionHelpers.ThrowIfNull(connection, nameof(connection));
            ExceptionHelpers.ThrowIfNull(continuation, nameof(continuation));

            var searchFacet = connection.AsFacet<SymbolSearchFacet>();
            var seriesFacet = connection.AsFacet<TimeSeriesFacet>();
            var curveFacet = connection.AsFacet<CurveFacet>();

            var symbol = new SingleSymbolEntity(continuation.Expression, continuation.ToArray());
            // A continuation with no separate curve entity is used as its own curve source.
            var curve = continuation.Curve ?? continuation;

            var dailyResolved = searchFacet.Resolve(symbol);
            var curveResolved = searchFacet.ResolveFuturesRoot(curve);

            var effectiveAggregation = aggregation;
            if (aggregation.Type == AggregationType.Expiration ||
                aggregation.Type == AggregationType.MinDaysToExpiration)
            {
                effectiveAggregation = Aggregation.Monthly(aggregation.PriceSelection);
            }

            _split = continuation.Date;
            _timeLine = TimeLineUtilities.GetTimeLine(effectiveAggregation);
            _effectiveAggregation = effectiveAggregation;
            _status = new CombinedSynchronizationStatus(dailyResolved, curveResolved);
            _field = GetField();
            _realSplit = GetRealSplit();

            // Runs when the daily resolution completes; an invalid result falls back to the
            // unresolved symbol, so a daily series is created either way.
            _symbolResolver = dailyResolved.OnResolved(() =>
            {
                var resolved = dailyResolved.IsValidSymbol == true ? dailyResolved.Symbol : null;

                _symbol = seriesFacet.GetTimeSeries(GetResolvedSymbol(symbol, resolved), aggregation);
                _status.Add(_symbol);
                _status.Remove(dailyResolved);

                _symbol.Initialized += OnInitialized;
                _symbol.Changed += OnDailyChanged;
                _symbol.FieldsChanged += OnFieldsChanged;

                Initialize();

                IncludeDates(_symbol);
            });
            
            // Curve resolution first tries the futures root; if that is not valid, the plain
            // symbol is resolved again and its option root, when there is one, is used instead,
            // else the original curve entity.
            _curveResolver = curveResolved.OnResolved(() =>
            {
                if (curveResolved.IsValidSymbol == true)
                {
                    Create(curveResolved.Symbol);
                }
                else
                {
                    var result = curveResolved;
                    // Reassigning the captured local matters: Create removes curveResolved from
                    // the status, so after the fallback it removes the second resolution, not the
                    // first.
                    curveResolved = searchFacet.Resolve(symbol);
                    _status.Add(curveResolved);
                    _status.Remove(result);

                    // The first resolver is no longer needed; the field is overwritten so Dispose
                    // releases the newer one.
                    _curveResolver?.Dispose();
                    _curveResolver = curveResolved.OnResolved(() =>
                    {
                        var optionRoot = curveResolved.IsValidSymbol == true
                            ? curveResolved.TryGetOptionRoot()
                            : null;

                        if (optionRoot != null)
                        {
                            Create(optionRoot);
                        }
                        else
                        {
                            Create(null);
                        }
                    });
                }
            });

            _status.PropertyChanged += OnStatusChanged;

            void Create(string resolved)
            {
                // The curve is requested with the unprocessed continuation split, not _realSplit.
                var options = new CurveOptions(_split, 0, null, null);

                _curve = curveFacet.GetCurve(GetResolvedSymbol(curve, resolved), options);
                _status.Add(_curve);
                _status.Remove(curveResolved);

                _curve.Initialized += OnInitialized;
                _curve.Changed += OnCurveChanged;
                _curve.FieldsChanged += OnFieldsChanged;

                Initialize();
                IncludeDates(_curve);
            }
        }

        /// <summary>
        /// The data field appears only once known; the two drawing flags are always offered and are
        /// answered by ConcatIterator itself.
        /// </summary>
        public IEnumerable<Field> AvailableFields
        {
            get
            {
                if (_field != null)
                {
                    yield return _field;
                }

                yield return ContinuationTimeSeries.DrawShade;
                yield return ContinuationTimeSeries.DrawTime;
            }
        }

        public TimeLine TimeLine => _timeLine;

        public Field DefaultField => _field;

        /// <summary>
        /// True only when both series exist and both report initialized.
        /// </summary>
        public bool IsInitialized => (_symbol?.IsInitialized ?? false) && (_curve?.IsInitialized ?? false);

        public SynchronizationStatus Status => _status.Status;

        public string ErrorMessage => _status.ErrorMessage;

        /// <summary>
        /// Captures _realSplit and the current series at call time; an iterator made before a
        /// series resolves never sees that series.
        /// </summary>
        public Iterator<FieldReader> From(DateTime dt) => new ConcatIterator(_field, _symbol, _curve, _realSplit, dt);

        public Iterator<FieldReader> GetIterator() => From(DateTime.MinValue);

        public IEnumerator<FieldReader> GetEnumerator() => GetIterator();

        IEnumerator IEnumerable.GetEnumerator() => GetIterator();

        /// <summary>
        /// Shared by both resolver callbacks; the split is recomputed first because the daily
        /// series may have just appeared, and Initialized fires only for the second of the two
        /// arrivals.
        /// </summary>
        private void Initialize()
        {
            _realSplit = GetRealSplit();

            if (IsInitialized)
            {
                Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            }

            Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));

            // A null property name tells listeners that every property may have changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

            Field = GetField();

            // Reset TimeLine's LastTime.
            SetLastTime();
        }

        private void IncludeDates(TimeSeries timeSeries)
        {
            IncludeDates(timeSeries, DateTime.MinValue, DateTime.MaxValue);
        }

        /// <summary>
        /// Only a DailyTimeLine keeps a set of dates; other time lines are left untouched. Points
        /// from the iterator's start up to and including `to` are added, stopping early at the end
        /// of the series.
        /// </summary>
        private void IncludeDates(TimeSeries timeSeries, DateTime from, DateTime to)
        {
            if (_timeLine is DailyTimeLine dailyTimeLine)
            {
                using (var iterator = timeSeries.From(from))
                {
                    // Starting on the head with nothing after it means the series has no points
                    // from `from` on.
                    if (iterator.IsOnHead && !iterator.MoveNext())
                    {
                        return;
                    }

                    while (iterator.Current.Time <= to)
                    {
                        dailyTimeLine.Include(iterator.Current.Time);

                        if (!iterator.MoveNext())
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The last time comes from the daily series, then is overridden by the curve whenever it
        /// has any point. For non-monthly aggregations the curve is read forward and stops at its
        /// sixth point: with ten monthly points, lastTime becomes the sixth; with four, the fourth.
        /// Monthly aggregation uses the curve's final point instead.
        /// </summary>
        private void SetLastTime()
        {
            DateTime? lastTime = null;

            // FromEx(DateTime.MaxValue) not on head is read as positioned on the last point.
            using (var iterator = _symbol?.FromEx(DateTime.MaxValue))
            {
                if (iterator != null && !iterator.IsOnHead)
                {
                    lastTime = iterator.Current.Time;
                }
            }

            if (_curve != null && _effectiveAggregation.Type != AggregationType.Monthly)
            {
                const int pollingPeriodMonths = 6;
                int monthCount = 0;

                using (var iterator = _curve.GetIterator())
                {
                    while (iterator.MoveNext())
                    {
                        lastTime = iterator.Current.Time;

                        if (++monthCount >= pollingPeriodMonths)
                        {
                            break;
                        }
                    }
                }
            }
            else if (_curve != null)
            {
                using (var iterator = _curve.FromEx(DateTime.MaxValue))
                {
                    if (!iterator.IsOnHead)
                    {
                        lastTime = iterator.Current.Time;
                    }
                }
            }

            // With no data in either series the current UTC time is used.
            SetLastTime(lastTime ?? DateTime.UtcNow);
        }

        /// <summary>
        /// Time lines other than daily and stream keep their own last time.
        /// </summary>
        private void SetLastTime(DateTime lastTime)
        {
            switch (_timeLine)
            {
                case DailyTimeLine dailyTimeLine:
                    dailyTimeLine.LastTime = lastTime;
                    break;

                case StreamTimeLine streamTimeLine:
                    streamTimeLine.LastTime = lastTime;
                    break;
            }
        }

        /// <summary>
        /// Either series may initialize first; the event is raised once both report ready.
        /// </summary>
        private void OnInitialized(object sender, TimeSeriesChangedEventArgs args)
        {
            if (IsInitialized)
            {
                Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            }
        }

        /// <summary>
        /// Daily data decides a relative split, so the split is refreshed before clipping. A
        /// non-reset change is clipped to end at _realSplit: with From at day 10, To at day 20 and
        /// _realSplit at day 15 plus one tick, listeners get day 10 to day 15 plus one tick; a
        /// change starting after the split is dropped.
        /// </summary>
        private void OnDailyChanged(object sender, TimeSeriesChangedEventArgs args)
        {
            _realSplit = GetRealSplit();
            SetLastTime();

            IncludeDates(_symbol, args.From, args.To);

            if (args.Reset)
            {
                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            }
            else if (args.From <= _realSplit)
            {
                var to = QuadeRex.DateTimeHelpers.Min(args.To, _realSplit);

                if (args.From <= to)
                {
                    Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, args.From, to));
                }
            }
        }

        /// <summary>
        /// The split is not recomputed here because GetRealSplitCore reads only the daily series. A
        /// non-reset change is clipped to start at _realSplit; a change ending before it is
        /// dropped.
        /// </summary>
        private void OnCurveChanged(object sender, TimeSeriesChangedEventArgs args)
        {
            SetLastTime();

            IncludeDates(_curve, args.From, args.To);

            if (args.Reset)
            {
                Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
            }
            else if (args.To >= _realSplit)
            {
                var from = QuadeRex.DateTimeHelpers.Max(args.From, _realSplit);

                if (from <= args.To)
                {
                    Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, from, args.To));
                }
            }
        }

        /// <summary>
        /// The source field is ignored; the field is rebuilt from both series with the daily one
        /// preferred.
        /// </summary>
        private void OnFieldsChanged(object sender, FieldsChangedEventArgs args)
        {
            Field = GetField();
        }

        private void OnStatusChanged(object sender, PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        private Field GetField()
        {
            // Falls back to the legacy close field while neither series has resolved.
            return _symbol?.DefaultField ?? _curve?.DefaultField ?? SpecialFields.Legacy.Close;
        }

        private DateTime GetRealSplit()
        {
            var date = GetRealSplitCore();

            // The curve date is represented as DateTime.MinValue, we want to also sweep the first day.
            return date.AddTicks(1);
        }

        /// <summary>
        /// An exact split is used as given. Otherwise the daily series is searched from the
        /// relative effective date, or from DateTime.MaxValue for any other split kind, and the
        /// time it lands on becomes the split. With no daily series or no point there, the split is
        /// DateTime.MinValue, so after the added tick the curve covers nearly everything.
        /// </summary>
        private DateTime GetRealSplitCore()
        {
            // We cache the result, so we can avoid the overhead of the ConcatIterator::MoveNext.

            if (_split is ExactCurveDate exact)
            {
                return exact.Date;
            }

            var expireBefore = DateTime.MaxValue;

            if (_split is RelativeCurveDate relative)
            {
                expireBefore = relative.Type.GetEffectiveDate(DateTime.UtcNow, relative.Periods);
            }

            using (var iterator = _symbol?.From(expireBefore))
            {
                if (iterator == null || iterator.IsOnHead && !iterator.MoveNext())
                {
                    return DateTime.MinValue;
                }

                return iterator.Current.Time;
            }
        }

        /// <summary>
        /// A null resolution keeps the original entity; so does an expression update that returns
        /// null.
        /// </summary>
        private static SymbolEntity GetResolvedSymbol(SymbolEntity original, string resolved)
        {
            if (resolved == null)
            {
                return original;
            }

            return FormulaUtilities.GetUpdatedSymbolExpression(original, resolved) ?? original;
        }

        /// <summary>
        /// Repeat calls do nothing. Our own subscribers are cleared first so that disposing the
        /// parts raises nothing outward; resolvers are disposed so their callbacks cannot create
        /// series afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Initialized = null;
            Changed = null;
            FieldsChanged = null;
            PropertyChanged = null;

            if (_symbol != null)
            {
                _symbol.Initialized -= OnInitialized;
                _symbol.Changed -= OnDailyChanged;
                _symbol.FieldsChanged -= OnFieldsChanged;
                _symbol.Dispose();
            }

            if (_curve != null)
            {
                _curve.Initialized -= OnInitialized;
                _curve.Changed -= OnCurveChanged;
                _curve.FieldsChanged -= OnFieldsChanged;
                _curve.Dispose();
            }

            _symbolResolver?.Dispose();
            _curveResolver?.Dispose();

            _status.PropertyChanged -= OnStatusChanged;
            _status.Dispose();

            _disposed = true;
        }

        /// <summary>
        /// Reads the daily iterator until it runs out, then continues on the curve iterator;
        /// _active is always one of the two. It is also its own FieldReader, so Current returns
        /// this and reads go to the active part.
        /// </summary>
        private class ConcatIterator : Iterator<FieldReader>, FieldReader
        {
            private readonly Field _field;
            private readonly Field _dailyField;
            private readonly Field _curveField;
            /// <summary>
            /// Time of the last daily point before the split; set only when both series exist, the
            /// daily series has such a point and the curve has at least one point. Otherwise it
            /// stays null, and the drawing flags are false on every daily point.
            /// </summary>
            private readonly DateTime? _dailyLast;
            private readonly Iterator<FieldReader> _daily;
            private readonly Iterator<FieldReader> _curve;
            private Iterator<FieldReader> _active;

            public ConcatIterator(Field field, TimeSeries daily, TimeSeries curve, DateTime split, DateTime dt)
            {
                _field = field;
                _dailyField = daily?.DefaultField;
                _curveField = curve?.DefaultField;

                // A missing series becomes an empty iterator, so the rest of the class never
                // checks for null.
                _daily = daily != null
                    ? TimeRangeIterator.Create(daily, dt, DateTime.MinValue, split)
                    : EmptyIterator<FieldReader>.Instance;

                _curve = curve != null
                    ? TimeRangeIterator.Create(curve, dt, split, DateTime.MaxValue)
                    : EmptyIterator<FieldReader>.Instance;

                // Starts on the curve only when the start time is at or past the split and the
                // curve has a current point; otherwise reading begins in the daily part.
                _active = dt < split || _curve.IsOnHead ? _daily : _curve;

                if (daily != null && curve != null)
                {
                    // From(split - 1 tick) lands on the daily point just before the split, if any.
                    using (var dailyIterator = daily.From(split.AddTicks(-1)))
                    using (var curveIterator = curve.GetIterator())
                    {
                        if (!dailyIterator.IsOnHead && curveIterator.MoveNext())
                        {
                            _dailyLast = dailyIterator.Current.Time;
                        }
                    }
                }
            }

            /// <summary>
            /// Used by Copy to carry over already positioned parts and field lookups; _dailyLast is
            /// left unset.
            /// </summary>
            private ConcatIterator(Field field, Field dailyField, Field curveField, Iterator<FieldReader> daily, Iterator<FieldReader> curve, Iterator<FieldReader> active)
            {
                _field = field;
                _dailyField = dailyField;
                _curveField = curveField;
                _daily = daily;
                _curve = curve;
                _active = active;
            }

            public bool IsOnHead => _active.IsOnHead;

            public DateTime Time => _active.Current.Time;

            public FieldReader Current => this;

            object IEnumerator.Current => this;

            /// <summary>
            /// The drawing flags are checked before the data field. Their cached bool readers are
            /// cast through object to the requested T, which succeeds when T is bool. The data
            /// field must equal the series field, and the value is read from the active part only
            /// if that part's own default field has type T; otherwise default is returned.
            /// </summary>
            public T Get<T>(Field<T> field)
            {
                if ((Field)field == ContinuationTimeSeries.DrawShade)
                {
                    return ((Func<ConcatIterator, T>)(object)_drawShadeReader)(this);
                }

                if ((Field)field == ContinuationTimeSeries.DrawTime)
                {
                    return ((Func<ConcatIterator, T>)(object)_drawTimeReader)(this);
                }

                if (field != _field)
                {
                    throw new ArgumentException($"Unknown field: {field}.");
                }

                if (ReferenceEquals(_active, _daily) && _dailyField is Field<T> dailyAsTypedField)
                {
                    return _daily.Current.Get(dailyAsTypedField);
                }

                if (ReferenceEquals(_active, _curve) && _curveField is Field<T> curveAsTypedField)
                {
                    return _curve.Current.Get(curveAsTypedField);
                }

                return default;
            }

            /// <summary>
            /// Untyped version of Get: same order of checks, matching on the field's Type rather
            /// than on a generic type.
            /// </summary>
            public object GetSlow(Field field)
            {
                if (field == ContinuationTimeSeries.DrawShade)
                {
                    return ReadDrawShade(this);
                }

                if (field == ContinuationTimeSeries.DrawTime)
                {
                    return ReadDrawTime(this);
                }

                if (field != _field)
                {
                    throw new ArgumentException($"Unknown field: {field}.");
                }

                if (ReferenceEquals(_active, _daily) && field.Type == _dailyField?.Type)
                {
                    return _daily.Current.GetSlow(_dailyField);
                }

                if (ReferenceEquals(_active, _curve) && field.Type == _curveField?.Type)
                {
                    return _curve.Current.GetSlow(_curveField);
                }

                return null;
            }

            /// <summary>
            /// When the daily part ends, control passes to the curve and one MoveNext puts it on
            /// its first point; once the curve ends there is nothing further.
            /// </summary>
            public bool MoveNext()
            {
                if (_active.MoveNext())
                {
                    return true;
                }

                if (ReferenceEquals(_active, _daily))
                {
                    _active = _curve;
                    return _active.MoveNext();
                }

                return false;
            }

            /// <summary>
            /// Stepping back past the curve's first point hands over to the daily part, which still
            /// sits where it stopped; the result is whether it has a current point.
            /// </summary>
            public bool MovePrev()
            {
                if (_active.MovePrev())
                {
                    return true;
                }

                if (ReferenceEquals(_active, _curve))
                {
                    _active = _daily;
                    return !_active.IsOnHead;
                }

                return false;
            }

            /// <summary>
            /// Both parts are copied so the copy moves independently, and the copy keeps the same
            /// part active.
            /// </summary>
            public Iterator<FieldReader> Copy()
            {
                var daily = _daily.Copy();
                var curve = _curve.Copy();
                var active = ReferenceEquals(_active, _daily) ? daily : curve;

                return new ConcatIterator(_field, _dailyField, _curveField, daily, curve, active);
            }

            /// <summary>
            /// Parts are positioned by time at creation, so there is no start state to return to.
            /// </summary>
            public void Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Both parts are disposed even when one is the shared empty iterator.
            /// </summary>
            public void Dispose()
            {
                _daily.Dispose();
                _curve.Dispose();
            }

            /// <summary>
            /// Created once so Get does not build a delegate on each call.
            /// </summary>
            private static readonly Func<ConcatIterator, bool> _drawShadeReader = ReadDrawShade;
            private static readonly Func<ConcatIterator, bool> _drawTimeReader = ReadDrawTime;

            /// <summary>
            /// True on every curve point and on the last daily point before the split.
            /// </summary>
            private bool ReadDrawShade()
            {
                if (ReferenceEquals(_active, _curve))
                {
                    return true;
                }
                else if (ReferenceEquals(_active, _daily) && !_daily.IsOnHead)
                {
                    return _daily.Current.Time == _dailyLast;
                }

                return false;
            }

            /// <summary>
            /// True only on the last daily point before the split, marking where the curve takes
            /// over.
            /// </summary>
            private bool ReadDrawTime()
            {
                if (ReferenceEquals(_active, _daily) && !_daily.IsOnHead)
                {
                    return _daily.Current.Time == _dailyLast;
                }

                return false;
            }

            /// <summary>
            /// Static wrappers give the cached delegates a signature that takes the iterator
            /// explicitly.
            /// </summary>
            private static bool ReadDrawShade(ConcatIterator iterator) => iterator.ReadDrawShade();

            private static bool ReadDrawTime(ConcatIterator iterator) => iterator.ReadDrawTime();
        }
    }
}
