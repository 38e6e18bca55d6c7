/*
 * Exposes an existing time series only at a caller-chosen set of dates, reading every value from
 * the wrapped series. The constructor trims the requested dates to the span the wrapped series
 * covers, and From and GetIterator then hand out a DatesIterator that walks the wrapped iterator
 * and the date list together, stopping only where both hold the same time. Make picks a subclass
 * that also forwards a field-set id when the wrapped series supplies one. Change events are
 * accepted but never raised, and disposing the proxy disposes the wrapped series.
 */
using QuadeRex;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Ellevo.Data
{
    /*
     *
     * Provides specific timeseries only at given dates. Data is read from given real timeseries.
     */
    public class DateSpecificTimeSeriesProxy : TimeSeries
    {

        /// <summary>
        /// Owned by the proxy: Dispose passes straight through to it.
        /// </summary>
        private readonly TimeSeries _real;
        /// <summary>
        /// Requested dates inside the wrapped series' first..last range; BinarySearch in From needs
        /// them ascending, and the constructor keeps the caller's order.
        /// </summary>
        private readonly List<DateTime> _times;

        /// <summary>
        /// Private so that construction goes through Make, which decides whether the field-set id
        /// variant is needed.
        /// </summary>
        private DateSpecificTimeSeriesProxy(TimeSeries real, IEnumerable<DateTime> times)
        {
            _real = real;

            // Filter actual existing dates of timeseries

            using (var readerToInfinity = real.From(new DateTime(2200, 1, 1)))
            {
                // Positioning from a date far in the future leaves the reader on the last element,
                // so not being on head means the series has at least one element and gives its
                // last time.
                if (!readerToInfinity.IsOnHead)
                {
                    DateTime firstDate, lastDate;
                    using (var reader = real.GetIterator())
                    {
                        // We know that vector is not empty, because we read to it from infinity and it is not on head
                        reader.MoveNext();
                        firstDate = reader.Current.Time;
                        lastDate = readerToInfinity.Current.Time;
                        // Dates outside the series' range are dropped here; dates inside the range
                        // that have no matching element are skipped later by DatesIterator.
                        _times = new List<DateTime>(times.Where(x => firstDate <= x && x <= lastDate));
                        return;
                    }
                }
            }

            // Reached only when the series is empty; every iterator method then returns the shared
            // empty iterator.
            _times = new List<DateTime>();

        }

        public static DateSpecificTimeSeriesProxy Make(TimeSeries timeSeries, IEnumerable<DateTime> times)
        {
            // A non-null result selects the subclass so callers can still ask this proxy for a
            // field-set id.
            var wfsi = timeSeries.TryGetWithFieldSetId();
            return wfsi != null
                ? new WithFieldSetIdImpl(timeSeries, times, wfsi)
                : new DateSpecificTimeSeriesProxy(timeSeries, times);
        }

        public TimeLine TimeLine => throw new NotImplementedException();


        public Iterator<FieldReader> From(DateTime dt)
        {
            if (_times.Count == 0)
            {
                return EmptyIterator<FieldReader>.Instance;
            }

            // Example with dates Jan 1, Jan 5 and Jan 9 and dt Jan 7: BinarySearch returns ~2, so
            // index becomes 1 and the iterator starts on Jan 5; for dt before Jan 1 index is -1
            // and the iterator starts on head.
            var index = _times.BinarySearch(dt);
            if (index < 0)
            {
                // select previous date if it doesn't exactly match
                index = ~index - 1;
            }

            if (index >= 0)
            {
                var it = _real.From(_times[index]);
                // The wrapped iterator is already positioned at the chosen date, so the
                // DatesIterator begins at that index.
                return new DatesIterator(it, _times, index);
            }
            else
            {
                return GetIterator();
            }
        }

        public IEnumerable<Field> AvailableFields => _real.AvailableFields;
        public Field DefaultField => _real.DefaultField;
        /// <summary>
        /// Event accessors discard handlers, so subscribers are never notified of changes to the
        /// wrapped series.
        /// </summary>
        public event EventHandler<TimeSeriesChangedEventArgs> Initialized
        {
            add { }
            remove { }
        }
        public event EventHandler<TimeSeriesChangedEventArgs> Changed
        {
            add { }
            remove { }
        }
        public event EventHandler<FieldsChangedEventArgs> FieldsChanged
        {
            add { }
            remove { }
        }

        public void Dispose()
        {
            _real.Dispose();
        }

        public Iterator<FieldReader> GetIterator()
        {
            if (_times.Count == 0)
            {
                return EmptyIterator<FieldReader>.Instance;
            }

            var it = _real.GetIterator();
            return new DatesIterator(it, _times, -1);
        }

        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetIterator();
        }

        /// <summary>
        /// Both properties cast the wrapped series and throw InvalidCastException if it does not
        /// implement WithSynchronizationStatus.
        /// </summary>
        public SynchronizationStatus Status => ((WithSynchronizationStatus)_real).Status;
        public string ErrorMessage => ((WithSynchronizationStatus)_real).ErrorMessage;
        public bool IsInitialized => _real.IsInitialized;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// _pos is the index of the current date in _times, with -1 meaning before the first date;
        /// the wrapped iterator is moved in step with it.
        /// </summary>
        private class DatesIterator : Iterator<FieldReader>
        {
            private readonly Iterator<FieldReader> _real;
            private readonly List<DateTime> _times;
            private int _pos;

            public DatesIterator(Iterator<FieldReader> real, List<DateTime> times, int pos)
            {
                _real = real;
                _times = times;
                _pos = pos;
            }

            public bool MovePrev()
            {
                if (_pos >= 0)
                {
                    _pos--;
                    while (_pos >= 0)
                    {
                        var targetDate = _times[_pos];
                        // Steps the wrapped iterator back until it is at or before the target
                        // date; if it passes the target, that date has no element and the loop
                        // tries the next earlier one.
                        while (_real.Current.Time > targetDate && _real.MovePrev()) { }
                        if (_real.IsOnHead) return false;
                        if (_real.Current.Time == targetDate) return true;
                        _pos--;
                    }
                    return false;
                }

                return false;
            }

            public bool IsOnHead => _real.IsOnHead || _pos < 0;

            public Iterator<FieldReader> Copy()
            {
                // The copy shares the date list but gets its own copy of the wrapped iterator, so
                // moving one does not move the other.
                return new DatesIterator(_real.Copy(), _times, _pos);
            }

            [Conditional("DEBUG")]
            private void VerifyIterator()
            {
                if (IsOnHead)
                {
                    throw new InvalidOperationException("Can't take current element from iterator that is on head");
                }
            }

            public FieldReader Current
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get
                {
                    VerifyIterator();
                    return _real.Current;
                }
            }

            public void Dispose()
            {
                _real.Dispose();
            }

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                // An iterator on head is first stepped onto the wrapped series' first element so
                // that Current.Time can be compared.
                if (_real.IsOnHead && !_real.MoveNext()) return false;

                while (_pos < _times.Count - 1)
                {
                    _pos++;

                    var targetDate = _times[_pos];
                    while (_real.Current.Time < targetDate && _real.MoveNext()) { }

                    if (_real.Current.Time == targetDate) return true;
                    // Still before the target means the wrapped iterator ran out, so no later date
                    // can match.
                    if (_real.Current.Time < targetDate) return false;
                }

                return false;
            }

            public void Reset() => throw new NotImplementedException();

            public T Get<T>(Field<T> field)
            {
                return ((FieldValueReader)_real.Current).Get(field);
            }

            public object GetSlow(Field field)
            {
                return _real.Current.GetSlow(field);
            }

            /// <summary>
            /// Reads the date list, which equals the wrapped element's time whenever a move
            /// returned true.
            /// </summary>
            public DateTime Time => _times[_pos];
        }

        private sealed class WithFieldSetIdImpl : DateSpecificTimeSeriesProxy, WithFieldSetId
        {
            private readonly WithFieldSetId _idProvider;
            public WithFieldSetIdImpl(TimeSeries real, IEnumerable<DateTime> times, WithFieldSetId fieldSetIdProvider) :
                base(real, times)
            {
                _idProvider = fieldSetIdProvider ?? throw new ArgumentNullException(nameof(fieldSetIdProvider));
            }

            /// <summary>
            /// Forwards to the provider found in Make rather than to the wrapped series itself.
            /// </summary>
            FieldSetId WithFieldSetId.Id => _idProvider.Id;
        }

    }
}
