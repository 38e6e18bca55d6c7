/*
 * Presents a window of the seasonal year, from one month and day to another, over a series whose
 * fields are named by year, and lets the window run past 31 December. Both bounds are pinned to
 * 2001, and an end earlier than the start moves into 2002, so a November to February window
 * becomes 2001-11-01 to 2002-02-28. The nested Iterator walks the 2001 part with one inner
 * iterator and the wrapped part with a second one. For the wrapped part it shifts times forward a
 * year and reads each year field from the following year's field. Events of the wrapped series are
 * re-raised with this object as sender, changes outside the window are dropped, and Dispose
 * detaches from the wrapped series and disposes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    public class SeasonalDateRangeTimeSeries : TimeSeries, ITimeSeriesProxy
    {
        /// <summary>
        /// Reference year for every date in the window; 2001 has no 29 February.
        /// </summary>
        private const int Year = 2001;

        private readonly TimeSeries _real;
        private readonly DateTime _fromDate;
        private readonly DateTime _toDate;
        private readonly SeasonalType _seasonalType;
        private readonly StreamTimeLine _timeLine;

        private bool _disposed = false;

        /// <summary>
        /// Both bounds must be days that exist in 2001; 29 February makes the DateTime constructor
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        private SeasonalDateRangeTimeSeries(TimeSeries real, SeasonalType seasonalType, AnnualDate from, AnnualDate to)
        {
            _real = real;
            _fromDate = new DateTime(Year, from.Month, from.Day);
            // _fromDate must be set first because NormalizeYear compares against it; an end before
            // the start moves into 2002 and marks a window that wraps past year end.
            _toDate = NormalizeYear(new DateTime(Year, to.Month, to.Day));
            _seasonalType = seasonalType;
            _timeLine = TimeLineUtilities.GetSeasonalTimeLine(seasonalType);
            // The time line ends at the end date, which may be in 2002.
            _timeLine.LastTime = _toDate;

            // Each handler re-raises with this object as sender; Dispose removes these
            // subscriptions again.
            _real.Initialized += OnInitialized;
            _real.Changed += OnChanged;
            _real.FieldsChanged += OnFieldsChanged;
            ((INotifyPropertyChanged)_real).PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// Returns the subclass that also implements WithFieldSetId when the wrapped series
        /// supplies one, so that id stays reachable through the wrapper.
        /// </summary>
        public static SeasonalDateRangeTimeSeries Make(TimeSeries real, SeasonalType seasonalType, AnnualDate from, AnnualDate to)
        {
            var withFieldSetId = real.TryGetWithFieldSetId();
            return withFieldSetId == null
                ? new SeasonalDateRangeTimeSeries(real, seasonalType, from, to)
                : new WithFieldSetIdImpl(real, seasonalType, from, to, withFieldSetId);
        }

        public TimeSeries Real
        {
            get { return _real; }
        }

        public TimeLine TimeLine { get { return _timeLine; } }

        public IEnumerable<Field> AvailableFields { get { return _real.AvailableFields; } }

        public Field DefaultField { get { return _real.DefaultField; } }

        public SynchronizationStatus Status { get { return _real.Status; } }

        public string ErrorMessage { get { return _real.ErrorMessage; } }

        public bool IsInitialized { get { return _real.IsInitialized; } }

        /// <summary>
        /// The Iterator constructor clamps dt into the window and picks the inner iterator to start
        /// on.
        /// </summary>
        public Iterator<FieldReader> From(DateTime dt)
        {
            return new Iterator(_real, _seasonalType, dt, _fromDate, _toDate);
        }


        /// <summary>
        /// Starting one day before the window leaves the inner iterator before _fromDate, which
        /// Iterator.IsOnHead treats as head, so the first MoveNext lands on the window's first day.
        /// </summary>
        public Iterator<FieldReader> GetIterator()
        {
            return new Iterator(_real, _seasonalType, _fromDate.AddDays(-1), _fromDate, _toDate);
        }

        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Repeated calls do nothing once _disposed is set; the wrapper owns _real and disposes it
        /// after detaching its own handlers.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            Initialized = null;
            Changed = null;
            FieldsChanged = null;
            PropertyChanged = null;

            _real.Initialized -= OnInitialized;
            _real.Changed -= OnChanged;
            _real.FieldsChanged -= OnFieldsChanged;
            ((INotifyPropertyChanged)_real).PropertyChanged -= OnPropertyChanged;

            _real.Dispose();
            _disposed = true;
        }

        public event EventHandler<TimeSeriesChangedEventArgs> Initialized;

        public event EventHandler<TimeSeriesChangedEventArgs> Changed;

        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Chains two iterators over the wrapped series: _first covers the window's days in 2001,
        /// and _second replays the series from its start as the wrapped 2002 days. _active is
        /// always one of the two, and ReferenceEquals on it decides the time shift and the field
        /// mapping.
        /// </summary>
        private class Iterator : Iterator<FieldReader>, FieldReader
        {
            private readonly TimeSeries _timeSeries;
            private readonly SeasonalType _seasonalType;
            private Iterator<FieldReader> _first;
            private Iterator<FieldReader> _second;
            private Iterator<FieldReader> _active;
            private readonly DateTime _startDate;
            private readonly DateTime _endDate;

            /// <summary>
            /// Maps each year field from 1900 to 2099 to the field of the following year. On a
            /// wrapped day, reading field 2005 at 2002-01-10 returns field 2006 at 2001-01-10.
            /// </summary>
            private static readonly Dictionary<Field, Field> _next =
                Enumerable.Range(1900, 200).ToDictionary(ToSeasonalField, year => ToSeasonalField(year + 1));

            public Iterator(TimeSeries timeSeries, SeasonalType seasonalType, DateTime from, DateTime startDate, DateTime endDate)
            {
                _timeSeries = timeSeries;
                _seasonalType = seasonalType;
                _startDate = startDate;
                _endDate = endDate;
                // Clamps the requested start to the range from the day before the window to its
                // end.
                var normalized = DateTimeHelpers.Min(DateTimeHelpers.Max(from, startDate.AddDays(-1)), endDate);
                // For a November to February window, 2002-01-10 falls in the wrapped part, so
                // _first is parked at 2001-12-31 and _second starts at 2001-01-10; a date in 2001
                // starts _first there and leaves _second on its head.
                if (normalized.Year <= Year)
                {
                    _first = _timeSeries.From(normalized);
                    _second = _timeSeries.GetIterator();
                    _active = _first;
                }
                else
                {
                    _first = _timeSeries.From(new DateTime(Year, 12, 31));
                    _second = _timeSeries.From(normalized.AddYears(-1));
                    _active = _second;
                }
            }

            private Iterator(TimeSeries timeSeries, SeasonalType seasonalType, DateTime startDate, DateTime endDate, Iterator<FieldReader> first, Iterator<FieldReader> second)
            {
                _timeSeries = timeSeries;
                _seasonalType = seasonalType;
                _startDate = startDate;
                _endDate = endDate;
                _first = first.Copy();
                _second = second.Copy();
                // _second leaves its head only after _first runs out, so whichever of the two has
                // moved is the active one.
                _active = _second.IsOnHead ? _first : _second;
            }

            public DateTime Time
            {
                get
                {
                    ThrowIfOnHead();
                    // Times from _second are shifted a year forward so the wrapped days read as
                    // 2002 and follow the 2001 days.
                    return ReferenceEquals(_active, _first)
                        ? _active.Current.Time
                        : _active.Current.Time.AddYears(1);
                }
            }

            public FieldReader Current
            {
                get
                {
                    ThrowIfOnHead();
                    return this;
                }
            }

            public bool IsOnHead
            {
                get
                {
                    // Also counts as head while _first sits before the window start, as it does
                    // after GetIterator or Reset.
                    return _active.IsOnHead || ReferenceEquals(_active, _first) && _first.Current.Time < _startDate;
                }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                // The walk ends once the current time equals _endDate; for a window that does not
                // wrap, this stops inside _first.
                if (!IsOnHead && Time == _endDate)
                    return false;

                if (ReferenceEquals(_active, _first))
                {
                    if (_active.MoveNext())
                        return true;

                    // When the 2001 part runs out, the walk continues on _second, whose first move
                    // lands on the series start and is shown in 2002.
                    _active = _second;
                    return _active.MoveNext();
                }

                return _active.MoveNext();
            }

            public bool MovePrev()
            {
                if (IsOnHead)
                    return false;

                // Stepping back inside _first fails once it passes the window start.
                if (ReferenceEquals(_active, _first))
                    return _active.MovePrev() && _active.Current.Time >= _startDate;

                // Stepping back off the start of _second hands over to _first at the position
                // where it was left.
                if (!_active.MovePrev())
                {
                    _active = _first;
                    if (_active.IsOnHead)
                        return false;
                }

                return true;
            }
            
            public Iterator<FieldReader> Copy()
            {
                return new Iterator(_timeSeries, _seasonalType, _startDate, _endDate, _first, _second);
            }

            /// <summary>
            /// Recreates both inner iterators at the same start that GetIterator uses.
            /// </summary>
            public void Reset()
            {
                _first.Dispose();
                _second.Dispose();
                _first = _timeSeries.From(_startDate.AddDays(-1));
                _second = _timeSeries.GetIterator();
                _active = _first;
            }

            public T Get<T>(Field<T> field)
            {
                return (T)GetSlow(field);
            }

            /// <summary>
            /// Wrapped days read the next year's field through _next; a field that is not a key
            /// there makes the dictionary lookup throw KeyNotFoundException.
            /// </summary>
            public Object GetSlow(Field field)
            {
                return ReferenceEquals(_active, _first)
                    ? _first.Current.GetSlow(field)
                    : _second.Current.GetSlow(_next[field]);
            }

            public void Dispose()
            {
                _first.Dispose();
                _second.Dispose();
            }
            
            private void ThrowIfOnHead()
            {
                if (IsOnHead)
                    throw new InvalidOperationException("Iterator is on head");
            }

            /// <summary>
            /// Builds a double? field named by the year number.
            /// </summary>
            private static Field ToSeasonalField(int year)
            {
                return new CustomField<double?>(year.ToString());
            }
        }

        /// <summary>
        /// Re-raised with new arguments that name this wrapper; the original arguments are not
        /// passed on.
        /// </summary>
        void OnInitialized(Object sender, TimeSeriesChangedEventArgs args)
        {
            var h = Initialized;
            if (h != null)
                h(this, new TimeSeriesChangedEventArgs(this));
        }

        void OnChanged(Object sender, TimeSeriesChangedEventArgs args)
        {
            // A reset change is forwarded whole, without a date range.
            if (args.Reset)
            {
                var h = Changed;
                if (h != null)
                    h(this, new TimeSeriesChangedEventArgs(this));

                return;
            }

            // Projects the changed span onto the window's calendar and clips it. For a November 1
            // to February 28 window, a change on January 10 maps to 2002-01-10 and passes; one on
            // June 5 clips to Nov 1..Jun 5, which is empty, so nothing is raised.
            var fromDate = NormalizeYear(new DateTime(Year, args.From.Month, args.From.Day));
            var toDate = NormalizeYear(new DateTime(Year, args.To.Month, args.To.Day));

            fromDate = DateTimeHelpers.Max(fromDate, _fromDate);
            toDate = DateTimeHelpers.Min(toDate, _toDate);
            if (fromDate <= toDate)
            {
                var h = Changed;
                if (h != null)
                    h(this, new TimeSeriesChangedEventArgs(this, fromDate, toDate));
            }
         }

        /// <summary>
        /// Adds only the WithFieldSetId id, read from the provider that Make found; a null provider
        /// throws ArgumentNullException.
        /// </summary>
        private sealed class WithFieldSetIdImpl : SeasonalDateRangeTimeSeries, WithFieldSetId
        {
            private readonly WithFieldSetId _idProvider;

            public WithFieldSetIdImpl(TimeSeries real, SeasonalType seasonalType, AnnualDate from, AnnualDate to, WithFieldSetId fieldSetIdProvider)
                : base(real, seasonalType, from, to)
            {
                _idProvider = fieldSetIdProvider ?? throw new ArgumentNullException(nameof(fieldSetIdProvider));
            }

            FieldSetId WithFieldSetId.Id => _idProvider.Id;
        }

        void OnFieldsChanged(Object sender, FieldsChangedEventArgs args)
        {
            var h = FieldsChanged;
            if (h != null)
                h(this, new FieldsChangedEventArgs(this));
        }

        /// <summary>
        /// Moves dates before the window start into 2002, so every day of the window falls between
        /// _fromDate and _toDate.
        /// </summary>
        DateTime NormalizeYear(DateTime dt)
        {
            return dt < _fromDate ? dt.AddYears(1) : dt;
        }
        /// <summary>
        /// Forwards the same arguments; only the sender changes.
        /// </summary>
        private void OnPropertyChanged(Object sender, PropertyChangedEventArgs args)
        {
            var h = PropertyChanged;
            if (h != null)
                h(this, args);
        }
    }
}
