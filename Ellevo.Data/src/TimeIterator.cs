/*
 * Walks the times of a series and keeps going past both ends of the data by stepping through a
 * date stream, so MoveNext and MovePrev always succeed and IsOnHead is always false. _position is
 * the state: 0 means the underlying iterator is on a real record and Current is that record's
 * time. -1 means before the data, and 1 means after it; in both cases Current is the synthetic
 * date in _current. The only values ever assigned to _position are -1, 0 and 1. Leaving the data
 * in either direction records the boundary record's time, and stepping back across it returns to
 * position 0.
 */
using System;
using System.Collections;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// This iterator is backed by a time series iterator; execpt it allows
    /// to traverse throughtout weekends and holidays
    /// </summary>
    public class TimeIterator : Iterator<DateTime>
    {
        private readonly Iterator<TimeReader> _iterator;
        private readonly DateStream _dateStream;
        private int _position;
        private DateTime _current;

        public TimeIterator(Iterator<TimeReader> iterator, DateStream dateStream)
        {
            _iterator = iterator.Copy();
            _dateStream = dateStream;

            // Starting before the data, the underlying iterator is moved onto the first record,
            // and _current is set to the stream date before it. The first MoveNext then lands on
            // that first record.
            if (_iterator.IsOnHead)
            {
                --_position;
                if (_iterator.MoveNext())
                {
                    _current = _dateStream.Previous(_iterator.Current.Time);
                }
                else
                {
                    // For an empty series the synthetic timeline starts from the normalized
                    // current UTC time.
                    _current = _dateStream.Normalize(DateTime.UtcNow);
                }
            }
        }

        public TimeIterator(TimeSeries timeSeries, DateStream dateStream, DateTime dt)
        {
            _iterator = timeSeries.FromEx(dt);
            _dateStream = dateStream;
            _current = _dateStream.Normalize(dt);

            if (_iterator.IsOnHead)
            {
                --_position;
                _iterator.MoveNext();
            }
            else if (dt > _iterator.Current.Time)
            {
                Iterator<TimeReader> next = _iterator.Copy();
                if (!next.MoveNext())
                {
                    ++_position;
                }
            }
        }

        private TimeIterator(Iterator<TimeReader> iterator, DateStream dateStream, int position, DateTime current)
        {
            this._iterator = iterator.Copy();
            this._dateStream = dateStream;
            this._position = position;
            this._current = current;
        }

        public bool MovePrev()
        {
            if (_position == 0)
            {
                var last = _iterator.Current.Time;
                if (!_iterator.MovePrev())
                {
                    --_position;
                    // Stepping back off the first record switches to synthetic dates, and the
                    // underlying iterator is moved back onto that record. A later MoveNext then
                    // compares against it.
                    _current = _dateStream.Previous(last);

                    //  Restore _iterator to point to 'last'
                    _iterator.MoveNext();
                }
            }
            else
            {
                _current = _dateStream.Previous(_current);
                // Coming back from after the data, position 0 is restored once the synthetic date
                // reaches the last record's time. Example with records on the 5th and 6th and a
                // daily stream: from the 8th, MovePrev gives the 7th and stays at 1, then the 6th
                // switches to 0.
                if (_position > 0 && _current <= _iterator.Current.Time)
                {
                    _position = 0;
                }
            }

            return true;
        }

        public bool IsOnHead => false;

        public Iterator<DateTime> Copy()
        {
            return new TimeIterator(this._iterator, this._dateStream, this._position, this._current);
        }

        public DateTime Current
        {
            get
            {
                return _position == 0 ? _iterator.Current.Time : _current;
            }
        }

        public void Dispose()
        {
            _iterator.Dispose();
        }

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            if (_position == 0)
            {
                bool success = _iterator.MoveNext();
                if (!success)
                {
                    // Stepping past the last record switches to synthetic dates, starting with the
                    // stream date after the underlying iterator's current time.
                    ++_position;
                    _current = _dateStream.Next(_iterator.Current.Time);
                }
            }
            else
            {
                _current = _dateStream.Next(_current);
                // The mirror of MovePrev: coming forward from before the data, the record is
                // re-entered once the synthetic date reaches its time.
                if (_position < 0 && !_iterator.IsOnHead && _current >= _iterator.Current.Time)
                {
                    _position = 0;
                }
            }

            return true;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }
    }
}
