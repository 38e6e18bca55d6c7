/*
 * Turns an underlying dated series into a seasonal table. Each calendar year becomes one field,
 * named by its year, holding one value per day, week or month of a standard year. Rebuild reads
 * the underlying series from 1900 onward into a year-keyed list of arrays. The nested iterator
 * walks period slots, shows each slot as a date in 2001, and returns one value per year field. The
 * Helper implementations fix the slot count and the mapping from date to slot, and underlying
 * events cause either a full rebuild or, for a single date, an update of one slot, before being
 * re-raised with this object as sender.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Functional;

namespace Ellevo.Data.TorriRix
{
    public partial class SeasonalTimeSeries : RefCountedImpl, CountedTimeSeries
    {
        /// <summary>
        /// __start and __end bound the standard year 2001 that all slots map into; __minDate is
        /// where Rebuild starts reading.
        /// </summary>
        private static readonly DateTime __start = new DateTime(2001, 1, 1);
        private static readonly DateTime __end = new DateTime(2002, 1, 1);
        private static readonly DateTime __minDate = new DateTime(1900, 1, 1);
        private readonly Helper _helper;
        private readonly DateStream _dateStream;
        private readonly TimeSeries _underlying;
        private readonly SeasonalType _seasonalType;
        /// <summary>
        /// True when an underlying iterator implements BarDescriptor; only then do iterators here
        /// get a description provider.
        /// </summary>
        private bool _barDescriptionsSupported;

	    private const FieldQueryTypeSupport __fieldQueryTypesSupport = FieldQueryTypeSupport.Slow | FieldQueryTypeSupport.Boxed;
        internal SeasonalTimeSeries(TimeSeries underlying, SeasonalType seasonalType)
            : this(underlying, seasonalType, Actions.Empty, ReleasingCallbacks.AllowRelease)
        {
        }

        /// <summary>
        /// One field per year, in the same ascending order as the _prices keys; MyIterator finds a
        /// year's array by the field's position in this array.
        /// </summary>
        private Field<double?>[] _fields = QuadeRex.Collections.EmptyArray<Field<double?>>.Instance;
        /// <summary>
        /// Year to an array of NumberOfPeriods values; NaN marks a slot with no value.
        /// </summary>
        private SortedList<int, double[]> _prices = new SortedList<int, double[]>();
        /// <summary>
        /// While this is null, Rebuild and OnUnderlyingChanged return without doing anything.
        /// </summary>
        private FieldReaderHelper<double?> _fieldReadHelper;
        public SeasonalTimeSeries(TimeSeries underlying, SeasonalType seasonalType, Action callOnDispose, ReleasingCallback releasingCallback) : base(callOnDispose, releasingCallback, 1)
        {
            TimeLine = TimeLineUtilities.GetSeasonalTimeLine(seasonalType);
            _helper = GetHelper(seasonalType);
            _dateStream = TimeLineUtilities.GetSeasonalDateStream(seasonalType, DaysOfWeek.AllWeek);
            _underlying = underlying;
            _seasonalType = seasonalType;

            _underlying.Initialized += OnUnderlyingInitialized;
            _underlying.FieldsChanged += OnUnderlyingFieldsChanged;
            _underlying.Changed += OnUnderlyingChanged;
            _underlying.PropertyChanged += OnUnderlyingPropertyChanged;

            // Probed here only when the underlying series is already initialized; otherwise
            // OnUnderlyingInitialized probes it.
            if (_underlying.IsInitialized)
                _barDescriptionsSupported = _underlying.From(DateTime.Now) is BarDescriptor;

            OnAvailableFieldsChanged();
        }

        private Func<DateTime?, object, string> BarDescriptor
        {
            get
            {
                return _barDescriptionsSupported ? GetBarDescriptionAt : (Func<DateTime?, object, string>)null;
            }
        }

        private void Rebuild()
        {
            if (_fieldReadHelper == null)
                return;

            // Arrays of years already in _prices are reused and refilled in place, so when no year
            // is added or dropped _prices already holds the new values and is kept.
            SortedList<int, double[]> test = new SortedList<int, double[]>();
            bool needToRebuildFields = false;

            var i = _underlying.From(__minDate);
            while (i.MoveNext())
            {
                DateTime date = i.Current.Time;
                int year = date.Year;

                // Skipped days have no slot: 29 February for daily data, 31 December for weekly
                // data.
                if (_helper.Skip(date))
                    continue;
                
                double[] array;

                if (!test.TryGetValue(year, out array))
                {
                    if (_prices.TryGetValue(year, out array) == false)
                    {
                        needToRebuildFields = true;
                        array = new double[_helper.NumberOfPeriods];
                    }

                    // Every slot starts as NaN, so periods with no underlying point read as
                    // missing.
                    for (int j = 0; j < array.Length; j++)
                        array[j] = double.NaN;
                        
                    test[year] = array;
                }
                // The date is first normalized by the seasonal date stream and then mapped to its
                // slot.
                var normalized = _dateStream.Normalize(date);
                int index = _helper.DateToIndex(normalized);
                double? val = _fieldReadHelper.Get(i.Current);
                array[index] = val ?? double.NaN;
            }

            // Fields are replaced and FieldsChanged is raised only when a year is new or the year
            // count differs; data for 2019 to 2021 that gains a first 2022 point adds field 2022.
            if (needToRebuildFields || test.Count != _prices.Count)
            {
                _prices = test;
                _fields = _prices.Keys.Select(x => new CustomField<double?>(x.ToString())).ToArray();
                var f = FieldsChanged;
                if (f != null)
                    f(this, new FieldsChangedEventArgs(this));
            }

            // Changed is raised after every rebuild, with no date range.
            var r = Changed;
            if (r != null)
                r(this, new TimeSeriesChangedEventArgs(this));
        }

        void OnUnderlyingPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            // When the underlying status becomes Finished, fields and data are rebuilt before the
            // event is forwarded.
            if (e.MatchesWith("Status", true) && _underlying.Status == SynchronizationStatus.Finished)
                OnAvailableFieldsChanged();

            var t = PropertyChanged;
            if (t != null)
                t(this, e);
        }

        /// <summary>
        /// TryCreateFieldReadHelper runs first because Rebuild needs _fieldReadHelper.
        /// </summary>
        private void OnAvailableFieldsChanged()
        {
            TryCreateFieldReadHelper();
            Rebuild();  
        }

        void OnUnderlyingInitialized(Object sender, TimeSeriesChangedEventArgs e)
        {
            OnAvailableFieldsChanged();
            _barDescriptionsSupported = _underlying.From(DateTime.Now) is BarDescriptor;

            var t = Initialized;
            if (t != null)
                t(this, new TimeSeriesChangedEventArgs(this));
        }

        void OnUnderlyingChanged(Object sender, TimeSeriesChangedEventArgs e)
        {
            if (_fieldReadHelper == null)
                return;

            // A change to a single date updates one slot; any wider range falls back to Rebuild.
            if (e.From == e.To)
            {
                DateTime date = e.From;
                int year = date.Year;
                
                double[] array;
                
                // A year with no array yet needs a new field, so the full rebuild handles it.
                if (!_prices.TryGetValue(year, out array))
                {
                    Rebuild();
                    return;
                }

                // Skipped days return without raising Changed.
                if (_helper.Skip(date))
                    return;

                var iterator = _underlying.From(date);
                DateTime normalized = _dateStream.Normalize(date);
                // The slot is written only when the underlying iterator sits exactly on the
                // changed date; otherwise the old value stays, but Changed is still raised.
                if (iterator.Current.Time == date)
                {
                    double? val = _fieldReadHelper.Get(iterator.Current);
                    array[_helper.DateToIndex(normalized)] = val ?? double.NaN;
                }

                var r = Changed;
                if (r != null)
                {
                    // The change is reported as the single 2001 day with the normalized date's
                    // month and day.
                    var start = new DateTime(__start.Year, normalized.Month, normalized.Day);
                    r(this, new TimeSeriesChangedEventArgs(this, start, start));
                }
            
            }
            else
            {
                Rebuild();
            }
        }

        void OnUnderlyingFieldsChanged(Object sender, FieldsChangedEventArgs e)
        {
            OnAvailableFieldsChanged();
        }


        public TimeLine TimeLine { get; private set; }
        /// <summary>
        /// Returns an empty iterator until at least one year field exists. Otherwise the normalized
        /// date maps to its slot inside 2001, to the last slot at or after 2002-01-01, and to head
        /// (-1) before 2001. For monthly data, a normalized 2001-03-15 gives slot 2.
        /// </summary>
        public Iterator<FieldReader> From(DateTime dt)
        {
            bool alreadyInitialized = _fields?.Length > 0;
            
            if (!alreadyInitialized)
                return EmptyIterator<FieldReader>.Instance;

            var normalized = _dateStream.Normalize(dt);
            int pos = -1;
            if (__start <= normalized && normalized < __end)
            {
                pos = _helper.DateToIndex(normalized);
            }
            else if (normalized >= __end)
            {
                pos = _helper.NumberOfPeriods - 1;
            }

            return new MyIterator(pos, _helper, _prices, _fields, BarDescriptor);
        }

        public IEnumerable<Field> AvailableFields
        {
            get { return _fields; }
        }

        /// <summary>
        /// With more than one year, the second to last field is the default: for fields 2019, 2020
        /// and 2021 that is 2020. With one field it is that field, and with none it is null.
        /// </summary>
        public Field DefaultField
        {
            get
            {
                if (_fields?.Length > 1)
                    return _fields[_fields.Length - 2];

                return _fields?.LastOrDefault();
            }
        }

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        
        public event EventHandler<TimeSeriesChangedEventArgs> Changed;

        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Clears this object's own subscribers, detaches from the underlying series and disposes
        /// it.
        /// </summary>
        protected override void OnReleased()
        {
            Initialized = null;
            Changed = null;
            FieldsChanged = null;
            PropertyChanged = null;

            _underlying.Initialized -= OnUnderlyingInitialized;
            _underlying.FieldsChanged -= OnUnderlyingFieldsChanged;
            _underlying.Changed -= OnUnderlyingChanged;
            _underlying.PropertyChanged -= OnUnderlyingPropertyChanged;

            _underlying.Dispose();
        }

        /// <summary>
        /// The provider is wired in only while _barDescriptionsSupported is true, which is the
        /// probe that the cast to BarDescriptor depends on.
        /// </summary>
        private string GetBarDescriptionAt(DateTime? date, object context)
        {
            if (!date.HasValue)
                return null;

            var barDescriptorTimeSeries = (BarDescriptor) _underlying.From(date.Value);
            return barDescriptorTimeSeries.GetBarDescription(context);
        }

        /// <summary>
        /// Starts at head (slot -1), so the first MoveNext lands on slot 0.
        /// </summary>
        public Iterator<FieldReader> GetIterator()
        {
            return new MyIterator(-1, _helper, _prices, _fields, BarDescriptor);
        }
        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public TimeSeries Real
        {
            get
            {
                return _underlying;
            }
        }

        public SynchronizationStatus Status { get { return _underlying.Status; } }

        public string ErrorMessage { get { return _underlying.ErrorMessage; } }

        public bool IsInitialized { get { return _underlying.IsInitialized; } }

        /// <summary>
        /// 365 slots, one per day of 2001; 29 February is skipped because 2001 has no such day.
        /// </summary>
        private class DailyHelper : Helper
        {
            public int NumberOfPeriods
            {
                get { return 365; }
            }

            public bool Skip(DateTime dt)
            {
                return dt.Month == 2 && dt.Day == 29;
            }

            /// <summary>
            /// Maps month and day onto 2001: 1 March is day 60, which gives slot 59.
            /// </summary>
            public int DateToIndex(DateTime dt)
            {
                DateTime normalized = __start;
                normalized = new DateTime(normalized.Year, dt.Month, dt.Day);
                return normalized.DayOfYear - 1;
            }

            /// <summary>
            /// Slot 59 gives 2001-03-01.
            /// </summary>
            public DateTime IndexToDate(int index)
            {
                return __start.AddDays(index);
            }
        }
        /// <summary>
        /// 52 slots of seven days each, counted from 1 January.
        /// </summary>
        private class WeeklyHelper : Helper
        {
            /// <summary>
            /// Date of slot 0 as normalized by the weekly date stream; IndexToDate steps from it in
            /// whole weeks.
            /// </summary>
            private static readonly DateTime _normalizedStart = new SeasonalWeeklyDateStream().Normalize(__start);

            public int NumberOfPeriods
            {
                get { return 52; }
            }

            /// <summary>
            /// 31 December is day 365, which would give slot 364 / 7 = 52, one past the last slot.
            /// </summary>
            public bool Skip(DateTime dt)
            {
                return dt.Month == 12 && dt.Day == 31;
            }

            /// <summary>
            /// 8 January gives 7 / 7 = 1, and 30 December gives 363 / 7 = 51.
            /// </summary>
            public int DateToIndex(DateTime dt)
            {
                DateTime normalized = new DateTime(__start.Year, dt.Month, dt.Day);
                return (normalized.DayOfYear - 1) / 7;
            }

            public DateTime IndexToDate(int index)
            {
                return _normalizedStart.AddDays(7 * index);
            }
        }

        /// <summary>
        /// 12 slots, one per month, with no skipped days; slot 2 maps to 2001-03-01.
        /// </summary>
        private class MonthlyHelper : Helper
        {
            public int NumberOfPeriods
            {
                get { return 12; }
            }

            public bool Skip(DateTime dt)
            {
                return false;
            }

            public int DateToIndex(DateTime dt)
            {
                return dt.Month - 1;
            }

            public DateTime IndexToDate(int index)
            {
                return __start.AddMonths(index);
            }
        }

        /// <summary>
        /// Any type other than Daily, Weekly or Monthly throws ArgumentException.
        /// </summary>
        private static Helper GetHelper(SeasonalType seasonalType)
        {
            switch (seasonalType)
            {
                case SeasonalType.Daily:
                    return new DailyHelper();
                case SeasonalType.Weekly:
                    return new WeeklyHelper();
                case SeasonalType.Monthly:
                    return new MonthlyHelper();
                default:
                    throw new ArgumentException("Invalid seasonal type", "seasonalType");
            }
        }

        /// <summary>
        /// Slot count, days without a slot, and the mapping between a date in the standard year and
        /// its slot.
        /// </summary>
        private interface Helper
        {
            int NumberOfPeriods { get; }
            bool Skip(DateTime dt);
            int DateToIndex(DateTime dt);
            DateTime IndexToDate(int index);
        }
        /// <summary>
        /// Walks slots from -1 (head) to NumberOfPeriods - 1 over the price list and field array
        /// passed in. It keeps those references, so after Rebuild swaps _prices an existing
        /// iterator still reads the old list.
        /// </summary>
        private class MyIterator : Iterator<FieldReader>, BarDescriptor
        {
            private readonly Helper _helper;
            private readonly Field<double?>[] _fields;
            private readonly Func<DateTime?, object, string> _funcDescriptionProvider;
            private int _pos;
            private SortedList<int, double[]> _prices;

            public MyIterator(
                int pos, Helper helper, SortedList<int, double[]> prices, Field<double?>[] fields, Func<DateTime?, object, string> funcDescrptionProvider)
            {
                _pos = pos;
                _helper = helper;
                _prices = prices;
                _fields = fields;
                _funcDescriptionProvider = funcDescrptionProvider;
            }

            public bool IsOnHead
            {
                get { return _pos == -1; }
            }

            public FieldReader Current
            {
                get { return this; }
            }

            public DateTime Time
            {
                get { return _helper.IndexToDate(_pos); }
            }

            Object IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>
            /// Decrements down to head and returns false once the position is -1.
            /// </summary>
            public bool MovePrev()
            {
                if (_pos >= 0)
                    --_pos;

                return _pos != -1;
            }

            public Iterator<FieldReader> Copy()
            {
                return new MyIterator(_pos, _helper, _prices, _fields, _funcDescriptionProvider);
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Stops at the last slot without moving past it.
            /// </summary>
            public bool MoveNext()
            {
                if (_pos < _helper.NumberOfPeriods - 1)
                {
                    ++_pos;
                    return true;
                }

                return false;
            }

            public void Reset()
            {
                _pos = -1;
            }
            /// <summary>
            /// Only double? fields are served; any other type throws ArgumentException.
            /// </summary>
            public T Get<T>(Field<T> field)
            {
                if (typeof(T) == typeof(double?))
                    return (T) (Object) GetPrice((Field<double?>) (Object) field);
	            throw new ArgumentException("field");
            }

            /// <summary>
            /// The field's position in _fields selects the year's array, because both follow
            /// ascending year order; an unknown field or a NaN slot reads as null.
            /// </summary>
            public Object GetSlow(Field field)
            {
                var fields = _fields;
                int index = Array.IndexOf(fields, field);
                if (index < 0)
                    return null;

                double price = _prices.Values[index][_pos];

                if (Double.IsNaN(price))
                    return null;

                return price;
            }

            /// <summary>
            /// Same lookup as GetSlow, with a typed result.
            /// </summary>
            public double? GetPrice(Field<double?> field)
            {
                var fields = _fields;
                int index = Array.IndexOf(fields, field);
                if (index < 0)
                    return null;

                double price = _prices.Values[index][_pos];

                if (Double.IsNaN(price))
                    return null;

                return price;
            }

            /// <summary>
            /// Passes the slot's 2001 date to the provider; returns null when no provider was
            /// given.
            /// </summary>
            public string GetBarDescription(object context)
            {
                return _funcDescriptionProvider?.Invoke(Time, context);
            }
        }
    }
}
