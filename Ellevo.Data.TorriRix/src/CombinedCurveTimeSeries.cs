/*
 * Builds a set of forward curves for one symbol, each taken at a date stepped back from a base
 * curve date, and joins them by time into one series. RefreshTimeSeries asks the connection for
 * one curve per offset and hands them to the status and field aggregators, and ResetHelper then
 * picks the value field. A CombinedCurveHelper<T> merges the curves into date-keyed bars holding
 * one value column per curve, and iterators read from those bars. Holidays must be loaded before
 * any curve dates are computed, so Init awaits them first. After that the curves are built once,
 * or rebuilt on each new UTC day.
 */
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using QuadeRex.Diagnostics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ellevo.Data.TorriRix
{
    internal partial class CombinedCurveTimeSeries : RefCountedImpl, CountedTimeSeries, ICombinedCurveTimeSeries
    {
        /// <summary>
        /// Validates its arguments, wires the field aggregator and status events, and then starts
        /// Init without awaiting it. The constructor therefore returns before any curve exists, and
        /// callers learn of data through Initialized and Changed.
        /// </summary>
        public CombinedCurveTimeSeries(GvIpcMarketConnection connection, SymbolEntity symbol, CurveOptions options,
                                       Action callOnDispose,
                                       ReleasingCallback releasingCallback)
            : base(callOnDispose, releasingCallback)
        {
            ExceptionHelpers.ThrowIfNull(connection, nameof(connection));
            ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));
            ExceptionHelpers.ThrowIfNull(options, nameof(options));
            ExceptionHelpers.ThrowIfNull(options.Offsets, nameof(options.Offsets));
            ExceptionHelpers.ThrowIfNull(callOnDispose, nameof(callOnDispose));

            // At least one offset group is needed, because the first entry of the first group
            // supplies the base curve and the default field.
            if (options.Offsets.IsEmpty)
                throw new ArgumentException("Curve offsets must not be empty.", nameof(options.Offsets));

            _connection = connection;
            // The symbol is cloned here, and again for each requested curve, so no curve shares
            // the caller's instance.
            _symbol = symbol.Clone();
            _options = options;
            _tokenSource = new CancellationTokenSource();
            _fieldsAggregator = new AvailableFieldsAggregator(IsEligibleField);
            _fieldsAggregator.FieldsChanged += OnAggregatedFieldsChanged;
            _status = new CombinedSynchronizationStatus();
            _status.PropertyChanged += OnStatusChanged;
            // TimeLine always returns this same proxy, and only its Real is swapped when the
            // curves are rebuilt.
            _timeLine = new TimeLineProxy { Real = TimeLineUtilities.GetTimeLine(Aggregation.ForwardCurve, DayOfWeek.Sunday) };
            _callOnDispose = callOnDispose;
            // With no date in the options, the base date is a relative offset of zero days, which
            // resolves against the current UTC date at each refresh.
            _date = _options.Date ?? __today;
            _timeSeries = new List<(TimeSeries, RelativeCurveDate)>();
            // This must run last, because Init can reach RefreshTimeSeries, which reads every
            // field set above.
            Init(_tokenSource.Token);
        }
        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        public event EventHandler<TimeSeriesChangedEventArgs> Changed;
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

        /// <summary>
        /// These fields come from the helper: the chosen field for the first curve plus one
        /// offset-named column for each other curve. CommonAvailableFields instead reports what the
        /// underlying curves share.
        /// </summary>
        public IEnumerable<Field> AvailableFields => Helper?.AvailableFields ?? EmptyEnumerable<Field>.Instance;

        public Field DefaultField => Helper?.DefaultField;
        public SynchronizationStatus Status => _status.Status;
        public string ErrorMessage => _status.ErrorMessage;
        public TimeLine TimeLine => _timeLine;
        public bool IsInitialized { get; private set; }

        public IEnumerable<Field> CommonAvailableFields => _fieldsAggregator.AvailableFields ?? EmptyEnumerable<Field>.Instance;
        public Field CommonDefaultField => _fieldsAggregator.DefaultField;
        public WithFieldSetId CommonIdHolder => _fieldsAggregator.IdHolder;
        public DateTime? CurveEffectiveDate
        {
            get
            {
                // The curves are scanned in offset order, and the first non-null effective date
                // wins, so the base curve takes priority when it has one.
                foreach (var (timeSeries, _) in _timeSeries)
                {
                    var underlyingTimeSeries = timeSeries.GetUnderlyingSourceTimeSeries();
                    if (underlyingTimeSeries is WithEffectiveCurveDate withCurveDate)
                    {
                        if (withCurveDate.CurveEffectiveDate != null)
                            return withCurveDate.CurveEffectiveDate;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Resolves the configured field name against the aggregated fields, falling back to the
        /// aggregator default when no name is set. An unknown name gives a null field, so GetHelper
        /// yields no helper and iteration returns empty.
        /// </summary>
        private void ResetHelper()
        {
            var fieldId = _options.Offsets.FieldName;
            Field field = fieldId == null ? _fieldsAggregator.DefaultField : _fieldsAggregator.AvailableFields.FirstOrDefault(f => f.Name == fieldId);
            Helper = GetHelper(field);
            FieldsChanged?.Invoke(this, new FieldsChangedEventArgs(this));
            Recalculate();
        }

        private ICombinedCurveHelper Helper
        {
            get => _helper;
            // Replacing the helper disposes the previous one, so setting null in OnReleased also
            // releases it.
            set
            {
                if (_helper != value)
                {
                    _helper?.Dispose();
                    _helper = value;
                }
            }
        }

        /// <summary>
        /// This is async void, so any exception other than cancellation escapes to the
        /// synchronization context. Cancellation from OnReleased ends it quietly.
        /// </summary>
        private async void Init(CancellationToken token)
        {
            try
            {
                // Until the real curves are assigned, the combined status holds a single entry
                // that is already marked Synchronized.
                var dummyStatus = new SynchronizationDummy();
                dummyStatus.Status = SynchronizationStatus.Synchronized;
                _status.Assign(dummyStatus.AsEnumerable());
                // CalculateDate reads _holidays, so no curve date can be computed before this
                // completes.
                _holidays = await GetHolidays(_symbol, token);
                token.ThrowIfCancellationRequested();

                // When the base date matches the first case of Match, the curves are built once.
                // Otherwise RefreshLoop rebuilds them every time the UTC day changes.
                var isForwardCol = _date.Match(_ => true, (_, _) => false);
                if (isForwardCol)
                {
                    RefreshTimeSeries(DateTime.UtcNow);
                }
                else
                {
                    RefreshLoop(token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static readonly CurveDate __today = new RelativeCurveDate(0, RelativeCurveDateType.Days);

        private void OnAggregatedFieldsChanged(AvailableFieldsAggregator a)
        {
            ResetHelper();
        }

        /// <summary>
        /// Only these seven nullable numeric field types can be combined. The list must stay in
        /// step with the cases in GetHelper and in Iterator.GetSlow.
        /// </summary>
        private static bool IsEligibleField(Field field)
        {
            switch (field)
            {
                case Field<double?> _:
                case Field<float?> _:
                case Field<FixedPoint?> _:
                case Field<long?> _:
                case Field<int?> _:
                case Field<uint?> _:
                case Field<short?> _:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Chooses the helper's value type from the field's nullable type. With no curves, or with
        /// a field of any other type, there is no helper.
        /// </summary>
        private ICombinedCurveHelper GetHelper(Field field)
        {
            if (_timeSeries is null || !_timeSeries.Any()) return null;

            switch (field)
            {
                case Field<double?> df:
                    return new CombinedCurveHelper<double>(df, ConstructFrom(df, _timeSeries));

                case Field<float?> ff:
                    return new CombinedCurveHelper<float>(ff, ConstructFrom(ff, _timeSeries));

                case Field<FixedPoint?> ff:
                    return new CombinedCurveHelper<FixedPoint>(ff, ConstructFrom(ff, _timeSeries));

                case Field<long?> lf:
                    return new CombinedCurveHelper<long>(lf, ConstructFrom(lf, _timeSeries));

                case Field<int?> lf:
                    return new CombinedCurveHelper<int>(lf, ConstructFrom(lf, _timeSeries));

                case Field<uint?> lf:
                    return new CombinedCurveHelper<uint>(lf, ConstructFrom(lf, _timeSeries));

                case Field<short?> lf:
                    return new CombinedCurveHelper<short>(lf, ConstructFrom(lf, _timeSeries));

                default:
                    return null;
            }
        }

        /// <summary>
        /// Throws once released. It returns the shared empty iterator while no helper or no joined
        /// bars exist.
        /// </summary>
        public Iterator<FieldReader> From(DateTime dt)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(CombinedCurveTimeSeries));
            if (Helper is null || !Helper.HasData) return EmptyIterator<FieldReader>.Instance;
            return Helper.GetIterator(dt);
        }

        /// <summary>
        /// Unlike From, this does not check for disposal. It returns an iterator positioned before
        /// the first bar.
        /// </summary>
        public Iterator<FieldReader> GetIterator()
        {
            if (!(Helper?.HasData ?? false)) return EmptyIterator<FieldReader>.Instance;
            var it = Helper.GetIterator();
            return it;
        }

        #region IEnumerable<FieldReader> Members

        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion IEnumerable<FieldReader> Members

        /// <summary>
        /// Tears everything down once: it drops subscribers, detaches from the status and from
        /// every curve, and disposes them. It then cancels the token, which stops Init and
        /// RefreshLoop, and finally runs the disposal callback.
        /// </summary>
        protected override void OnReleased()
        {
            if (_disposed) return;
            this.Initialized = null;
            this.Changed = null;
            this.PropertyChanged = null;
            _status.PropertyChanged -= OnStatusChanged;
            _status.Dispose();
            _fieldsAggregator.Dispose();
            Helper = null;

            foreach (var ts in _timeSeries.Select(ts => ts.Item1))
            {
                ts.Changed -= OnTimeSeriesChanged;
                ts.Dispose();
            }

            _timeSeries.Clear();
            _tokenSource.Cancel();
            _tokenSource.Dispose();
            IsInitialized = false;
            _callOnDispose();
            _disposed = true;
        }

        /// <summary>
        /// Rebuilds the curves, then waits in one-minute steps until the UTC date passes the last
        /// refresh time. For example, after a refresh at 10:30 on day D, the check compares D 00:00
        /// with D 10:30 and keeps waiting until D+1 00:00.
        /// </summary>
        private async void RefreshLoop(CancellationToken token)
        {
            while (true)
            {
                var lastRefreshTime = DateTime.UtcNow;
                RefreshTimeSeries(lastRefreshTime);

                // The refresh itself does not observe the token, so cancellation is checked only
                // between refreshes and during the delay.
                if (token.IsCancellationRequested) return;

                while (DateTime.UtcNow.Date <= lastRefreshTime)
                {
                    try
                    {
                        await TaskEx.Delay(TimeSpan.FromMinutes(1), token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the current curves and requests new ones, one for each step from 0 to Periods
        /// in every offset group. Step 0 is kept only in the first group. For groups [Days 2, Weeks
        /// 1] this yields Days 0, 1 and 2 plus Weeks 1, which is four curves, with Days 0 as the
        /// base.
        /// </summary>
        private void RefreshTimeSeries(DateTime now)
        {
            foreach (var ts in _timeSeries.Select(x => x.Item1))
            {
                ts.Changed -= OnTimeSeriesChanged;
                ts.Dispose();
            }

            var offsets = new List<(TimeSeries, RelativeCurveDate)>();
            var first = true;
            var initialized = true;

            //iterate over all offsets
            foreach (var o in _options.Offsets.Offsets)
            {
                // A group with Periods below zero adds no curves.
                for (var i = 0; i <= o.Periods; i++)
                {
                    //skip initial forward curve
                    if (i == 0 && !first)
                    {
                        continue;
                    }

                    var offset = new RelativeCurveDate(i, o.Type);
                    var date = CalculateDate(_date, offset, now);
                    var symv = _symbol.Clone();
                    var curveOpt = new CurveOptions(date, _options.ValueType, _options.CurveSize, null);
                    var ts = _connection.GetCurve(symv, curveOpt);
                    ts.Changed += OnTimeSeriesChanged;
                    // The result is initialized only when every curve already reports itself
                    // initialized. A curve that is not ready yet raises Initialized later through
                    // OnTimeSeriesChanged.
                    initialized &= ts.IsInitialized;
                    offsets.Add((ts, offset));
                }

                first = false;
            }

            IsInitialized = initialized;
            var timeSeries = offsets.Select(x => x.Item1);
            _status.Assign(timeSeries);
            var timeLines = timeSeries.Select(ts => ts.TimeLine);

            // If there are no time series we assign a monthly time line.
            _timeLine.Real = timeLines.Any() ? MergedTimeLine.Merge(timeLines) : new StreamTimeLine(new MonthlyDateStream(), Aggregation.Monthly(AggregatedPriceSelection.Average));
            _timeSeries.ResetWith(offsets);
            // The list is refilled before the aggregator and helper are reset, because GetHelper
            // and ConstructFrom read it.
            _fieldsAggregator.Underlying = timeSeries;
            ResetHelper();
        }

        /// <summary>
        /// Only the changed curve's column is rejoined. Initialized is raised once, on the first
        /// change after which the helper sees every curve initialized, and Changed follows every
        /// notification.
        /// </summary>
        private void OnTimeSeriesChanged(object sender, TimeSeriesChangedEventArgs e)
        {
            if (Helper is not null)
            {
                Helper.Recalculate(e.TimeSeries);

                if (!IsInitialized && Helper.Initialized)
                {
                    IsInitialized = true;
                    Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                }
            }

            Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
        }

        private void OnStatusChanged(object sender, PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// This is a full rejoin of all curves, and it follows the same Initialized-then-Changed
        /// order as OnTimeSeriesChanged.
        /// </summary>
        private void Recalculate()
        {
            if (Helper is not null)
            {
                Helper.Recalculate();
                if (!IsInitialized && Helper.Initialized)
                {
                    IsInitialized = true;
                    Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
                }
            }

            Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
        }

        /// <summary>
        /// Finds a single top-level symbol whose holiday calendar drives date stepping. Stored
        /// formulas are fetched, inline formulas are read as they are, and any other expression is
        /// the symbol itself. A status error, or no single symbol, gives an empty calendar, and
        /// cancellation propagates to Init.
        /// </summary>
        private async Task<HolidayCalendar> GetHolidays(SymbolEntity entity, CancellationToken token)
        {
            // top level instrument symbol
            string symbol = null;

            try
            {
                string formula = null;
                if (FormulaUtilities.IsUserDefinedFormula(entity))
                {
                    using (var query = _connection.GetFormula(entity.Expression, null, true))
                    {
                        await query.WaitAsync().WithCancellation(token);
                        formula = query.Result.FirstOrDefault()?.Definition;
                    }
                }
                else if (FormulaUtilities.IsInlineFormula(entity))
                {
                    formula = entity.Expression;
                }
                else
                {
                    symbol = entity.Expression;
                }
                if (formula != null)
                {
                    var s = ExtractSymbols(formula).ToList();
                    // Duplicates are not removed, so a formula naming the same symbol twice counts
                    // as two and gets no calendar.
                    symbol = s.Count == 1 ? s[0] : null;
                }

                if (symbol != null)
                {
                    var holidays = _connection.GetHolidays(symbol);
                    await holidays.WaitAsync().WithCancellation(token);
                    return new HolidayCalendar(holidays.Items);
                }
            }
            catch (SynchronizationStatusErrorException)
            {
            }

            return new HolidayCalendar(EmptyEnumerable<DateTime>.Instance);
        }

        /// <summary>
        /// Yields every identifier in the formula, descending into nested inline formulas and
        /// skipping references to stored formulas.
        /// </summary>
        private static IEnumerable<string> ExtractSymbols(string formula)
        {
            foreach (var value in Lexer.Lex(formula).Where(t => t.Type == Lexer.TokenType.Identifier).Select(t => FormulaUtilities.Unescape(t.Value)))
            {
                if (FormulaUtilities.IsInlineFormula(value))
                {
                    foreach (var s in ExtractSymbols(value))
                    {
                        yield return s;
                    }
                }
                else if (!FormulaUtilities.IsUserDefinedFormula(value))
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// Resolves the base date, which is an exact date or a relative step back from the current
        /// UTC date. It then applies the curve's own offset and moves the result to the previous
        /// weekday.
        /// </summary>
        private ExactCurveDate CalculateDate(CurveDate date, RelativeCurveDate offset, DateTime now)
        {
            var baseDate = date.As(
                exact => exact.Date,
                relative => CalculateDate(now.Date, relative));

            return new ExactCurveDate(CalculateDate(baseDate, offset).PreviousWeekday());
        }

        /// <summary>
        /// The sign of Periods is dropped, so every offset steps backward. Days are counted as
        /// workdays through the holiday calendar, while weeks, months and years are calendar
        /// arithmetic. Weeks 2 from day D gives D minus 14 days.
        /// </summary>
        private DateTime CalculateDate(DateTime date, RelativeCurveDate offset)
        {
            var offs = Math.Abs(offset.Periods);
            var baseDate = offset.Type switch
            {
                RelativeCurveDateType.Days => _holidays.PreviousWorkday(date, offs),
                RelativeCurveDateType.Weeks => date.AddDays(-7 * offs),
                RelativeCurveDateType.Months => date.AddMonths(-offs),
                RelativeCurveDateType.Years => date.AddYears(-offs),
                _ => throw new ArgumentException("Invalid relative curve date type.", nameof(offset.Type))
            };

            // Every result, including the calendar-stepped ones, is passed once more through the
            // calendar with a count of zero.
            return _holidays.PreviousWorkday(baseDate, 0);
        }

        /// <summary>
        /// Pairs each curve with the field its column is read from. The first curve keeps the
        /// chosen field, and the others get a field of the same data type named by the offset's
        /// invariant-culture text, so the column names do not depend on the current culture.
        /// </summary>
        internal static IEnumerable<(TimeSeries, Field<T>)> ConstructFrom<T>(Field<T> defaultField, IEnumerable<(TimeSeries, RelativeCurveDate)> timeSeries)
        {
            var first = true;
            foreach (var (ts, offset) in timeSeries)
            {
                if (first)
                {
                    first = false;
                    yield return (ts, defaultField);
                    continue;
                }

                var name = offset.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var curveField = new CustomField<T>(name, defaultField.DataType);
                yield return (ts, curveField);
            }
        }

        private sealed class EmptyCombinedCurveIterator<T> : ICombinedCurveIterator
        {
            public static EmptyCombinedCurveIterator<T> Instance { get; } = new();
            public bool IsOnHead => true;
            public FieldReader Current => throw new InvalidOperationException("Iterator is empty.");
            public DateTime Time => throw new InvalidOperationException("Iterator is empty.");
            object IEnumerator.Current => Current;

            public Iterator<FieldReader> Copy() => this;

            public T1 Get<T1>(Field<T1> field) => throw new InvalidOperationException("Iterator is empty.");

            public object GetSlow(Field field) => throw new InvalidOperationException("Iterator is empty.");

            public bool MoveNext() => false;

            public bool MovePrev() => false;

            public void Reset()
            {
            }

            public void Dispose()
            {
            }
        }

        private sealed class CombinedCurveHelper<T> : ICombinedCurveHelper where T : struct
        {
            private readonly Field<T?> _defaultField;
            private readonly List<TimeSeriesInfo> _timeSeriesInfos;
            /// <summary>
            /// Bars are kept in date order with at least one non-null value each, and From relies
            /// on this order for its binary search.
            /// </summary>
            private Bar[] _bars;

            public bool Initialized { get; private set; }
            public bool HasData => _bars.Length != 0;
            public IEnumerable<Field> AvailableFields => _timeSeriesInfos?.Select(info => info.Field) ?? EmptyEnumerable<Field>.Instance;
            /// <summary>
            /// This is the field passed to the constructor, because the first curve is paired with
            /// it in ConstructFrom.
            /// </summary>
            public Field DefaultField => AvailableFields.FirstOrDefault();

            public CombinedCurveHelper(Field<T?> defaultField, IEnumerable<(TimeSeries, Field<T?>)> timeSeries)
            {
                _defaultField = defaultField ?? throw new ArgumentNullException(nameof(defaultField));
                _bars = EmptyArray<Bar>.Instance;
                _timeSeriesInfos = new();
                // Each curve's position in the input becomes its column index in every Bar.
                timeSeries.Select((x, i) => new TimeSeriesInfo(x.Item1, x.Item2, i)).Iter(_timeSeriesInfos.Add);
            }

            public ICombinedCurveIterator GetIterator(DateTime dt)
            {
                if (_bars.Length != 0)
                {
                    // A miss returns the complement of the insertion point, so the iterator starts
                    // at the last bar before dt. For dates [1, 3, 5], dt 4 gives ~2, which becomes
                    // index 1 (date 3). dt 0 gives -1 and stays on the head, and dt 6 gives index
                    // 2.
                    var index = _bars.BinarySearch(0, _bars.Length, dt, bar => bar.Date);
                    if (index < -1) index = ~index - 1;
                    return new Iterator(_bars, _timeSeriesInfos, index);
                }

                return EmptyCombinedCurveIterator<T>.Instance;
            }

            public ICombinedCurveIterator GetIterator()
            {
                if (_bars.Length != 0)
                {
                    return new Iterator(_bars, _timeSeriesInfos, -1);
                }

                return EmptyCombinedCurveIterator<T>.Instance;
            }

            public void Recalculate()
            {
                // The curves are joined one at a time onto the running bars, each filling its own
                // column. Bars with every value null are dropped only once all curves are joined.
                IEnumerable<Bar> bars = EmptyEnumerable<Bar>.Instance;

                for (var i = 0; i < _timeSeriesInfos.Count; i++)
                {
                    bars = Join(bars, _timeSeriesInfos[i].TimeSeries, _defaultField, i);
                }

                _bars = bars.Where(bar => bar.Values.Any(value => value != null)).ToArray();
                CheckInitialized();
            }

            public void Recalculate(TimeSeries timeSeries)
            {
                // Notifications from a curve not in this helper are ignored.
                var index = _timeSeriesInfos.IndexOf(info => info.TimeSeries == timeSeries);
                if (index < 0) return;
                var bars = Join(_bars, timeSeries, _defaultField, index);
                // Dropping all-null bars here means a bar disappears when this curve's update
                // leaves it with no values.
                _bars = bars.Where(bar => bar.Values.Any(value => value != null)).ToArray();
                CheckInitialized();
            }

            private void CheckInitialized()
            {
                if (!Initialized && AllTimeSeriesInitialized())
                {
                    Initialized = true;
                }
            }

            /// <summary>
            /// Merges a curve's readers with the bars by time. Unmatched readers start new bars,
            /// and unmatched bars get null in this column. Existing Bar objects are written in
            /// place, so iterators made earlier share them.
            /// </summary>
            private IEnumerable<Bar> Join(IEnumerable<Bar> bars, TimeSeries timeSeries, Field<T?> defaultField, int index)
            {
                DateTime ReaderTimeSelector(FieldReader reader) => ((TimeReader)reader).Time;
                DateTime BarDateSelector(Bar bar) => bar.Date;

                return timeSeries.FullOuterJoinSorted(
                    bars,
                    ReaderTimeSelector,
                    BarDateSelector,
                    (reader, bar) =>
                    {
                        // A new bar takes the reader's time and has one slot for each curve.
                        bar ??= new Bar(reader?.Time ?? bar.Date, _timeSeriesInfos.Count);
                        if (defaultField != null)
                            bar.Values[index] = reader?.Get(defaultField);

                        return bar;
                    });
            }

            private bool AllTimeSeriesInitialized()
            {
                foreach (var ts in _timeSeriesInfos)
                {
                    if (!ts.TimeSeries.IsInitialized) return false;
                }

                return true;
            }

            /// <summary>
            /// After this, AvailableFields is empty. Existing iterators are unaffected, because
            /// each keeps its own copy of the list.
            /// </summary>
            public void Dispose()
            {
                _timeSeriesInfos.Clear();
            }

            private sealed class TimeSeriesInfo
            {
                public TimeSeries TimeSeries { get; }
                public Field<T?> Field { get; }
                public int Index { get; }

                public TimeSeriesInfo(TimeSeries timeSeries, Field<T?> field, int index)
                {
                    TimeSeries = timeSeries;
                    Field = field;
                    Index = index;
                }
            }

            private sealed class Bar
            {
                public readonly DateTime Date;
                public readonly T?[] Values;

                public Bar(DateTime date, int length)
                {
                    Date = date;
                    Values = new T?[length];
                }
            }

            /// <summary>
            /// Walks a fixed bar array by index, where -1 is the head before the first bar. Time
            /// and the value getters index the array, so they fail on the head.
            /// </summary>
            private sealed class Iterator : ICombinedCurveIterator
            {
                private readonly Bar[] _bars;
                private readonly List<TimeSeriesInfo> _timeSeriesInfos;
                private readonly int _lastIndex;
                private int _position;

                public Iterator(Bar[] bars, List<TimeSeriesInfo> timeSeriesInfos, int position)
                {
                    _bars = bars;
                    _timeSeriesInfos = new List<TimeSeriesInfo>(timeSeriesInfos);
                    _position = position;
                    _lastIndex = bars.Length - 1;
                }

                public DateTime Time => _bars[_position].Date;
                public bool IsOnHead => _position == -1;
                public FieldReader Current => this;
                object IEnumerator.Current => this;

                public Iterator<FieldReader> Copy() => new Iterator(_bars, _timeSeriesInfos, _position);

                public void Dispose()
                {
                }

                public T1 Get<T1>(Field<T1> field)
                {
                    if (field == null) throw new ArgumentNullException(nameof(field));
                    var index = _timeSeriesInfos.IndexOf(x => field.Equals(x.Field));
                    // The value is boxed and then unboxed to T1, so a null slot comes back as null
                    // for a nullable T1.
                    if (index >= 0) return (T1)(object)_bars[_position].Values[index];
                    throw new ArgumentException($"Unknown field - {field}.");
                }

                public object GetSlow(Field field) => field switch
                {
                    Field<double?> doubleField => Get(doubleField),
                    Field<float?> floatField => (double?)Get(floatField),
                    Field<FixedPoint?> fixedField => (object)Get(fixedField),
                    Field<long?> longField => (double?)Get(longField), // NB! for some reason the compiler picks another overload when not explicitly casted
                    Field<int?> intField => (double?)Get(intField),
                    Field<uint?> uintField => (double?)Get(uintField),
                    Field<short?> shortField => (double?)Get(shortField),
                    null => throw new ArgumentNullException(nameof(field)),
                    _ => throw new ArgumentException($"Unsupported field type {field}")
                };

                public bool MoveNext()
                {
                    if (_position < _lastIndex)
                    {
                        ++_position;
                        return true;
                    }

                    return false;
                }

                /// <summary>
                /// Stops at the head. It returns false when it reaches -1, so moving back from the
                /// first bar reports no bar.
                /// </summary>
                public bool MovePrev()
                {
                    if (_position >= 0)
                    {
                        --_position;
                    }

                    return _position != -1;
                }

                public void Reset()
                {
                    _position = -1;
                }
            }
        }

        #region Private Data

        private readonly GvIpcMarketConnection _connection;
        private readonly SymbolEntity _symbol;
        private readonly CurveOptions _options;
        private readonly AvailableFieldsAggregator _fieldsAggregator;
        private readonly CurveDate _date;
        private readonly CancellationTokenSource _tokenSource;
        private readonly CombinedSynchronizationStatus _status;
        private readonly TimeLineProxy _timeLine;
        private readonly Action _callOnDispose;
        /// <summary>
        /// Each pair is a curve and the offset it was taken at. The first pair is the base curve,
        /// and the order matches the helper's columns.
        /// </summary>
        private readonly List<(TimeSeries, RelativeCurveDate)> _timeSeries;
        private HolidayCalendar _holidays;
        private bool _disposed;
        private ICombinedCurveHelper _helper;

        /// <summary>
        /// Hides the value type of CombinedCurveHelper&lt;T&gt; from the outer class, which handles
        /// each helper only through this interface.
        /// </summary>
        private interface ICombinedCurveHelper : WithFields, IDisposable
        {
            bool Initialized { get; }
            bool HasData { get; }
            void Recalculate();
            void Recalculate(TimeSeries timeSeries);
            ICombinedCurveIterator GetIterator(DateTime dt);
            ICombinedCurveIterator GetIterator();
        }

        #endregion Private Data
    }

    /// <summary>
    /// The common members describe the fields the underlying curves share, while the WithFields
    /// members describe the joined, offset-named columns.
    /// </summary>
    public interface ICombinedCurveTimeSeries : WithFields, WithEffectiveCurveDate, IDisposable, WithSynchronizationStatus
    {
        IEnumerable<Field> CommonAvailableFields { get; }
        Field CommonDefaultField { get; }
        WithFieldSetId CommonIdHolder { get; }
    }
}
