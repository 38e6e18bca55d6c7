/*
 * Restricts a time series iterator to records with from <= Time < to. Create picks the start
 * position from dt, clamped into the range, or returns an empty iterator when the range holds no
 * record at or before the clamped start. MoveNext refuses to stay on a record at or after to: it
 * steps back and reports the end, so Current remains the last in-range record. IsOnHead treats any
 * record before from as the head, making the range start behave like the start of the series.
 */
using System;
using System.Collections;
using System.Diagnostics;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    /// <summary>
    /// This iterator throws initial underlying iterator; its a façade
    /// </summary>
    public class TimeRangeIterator : Iterator<FieldReader>
    {
        private readonly Iterator<FieldReader> _real;
        private readonly DateTime _from;
        private readonly DateTime _to;

        private TimeRangeIterator(Iterator<FieldReader> real, DateTime from, DateTime to)
        {
            _real = real;
            _from = from;
            _to = to;
        }

        public static Iterator<FieldReader> Create(TimeSeries timeSeries, DateTime dt, DateTime from, DateTime to)
        {
            if (to <= dt)
            {
                // Uses the instant one tick before to, because to itself lies outside the
                // half-open range.
                Iterator<FieldReader> it = timeSeries.From(to - TimeSpan.FromTicks(1));

                // No record in range when that position is on the head or already earlier than
                // from.
                if (it.IsOnHead || it.Current.Time < from)
                    return EmptyIterator<FieldReader>.Instance;

                return new TimeRangeIterator(it, from, to);
            }

            if (dt < from)
                dt = from - TimeSpan.FromTicks(1);

            Iterator<FieldReader> real = timeSeries.From(dt);
            return new TimeRangeIterator(real, from, to);
        }

        public bool MovePrev()
        {
            if (_real.IsOnHead)
                return false;

            if (_real.Current.Time < _from)
                return false;

            // After stepping back, this returns false when the new record falls before from. The
            // underlying iterator has still moved, and this iterator is now on its head.
            return _real.MovePrev() && !this.IsOnHead;
        }

        public bool IsOnHead => _real.IsOnHead || (_real.Current.Time < _from);

        public Iterator<FieldReader> Copy()
        {
            return new TimeRangeIterator(_real.Copy(), _from, _to);
        }

        [Conditional("DEBUG")]
        private void VerifyIterator()
        {
            if (IsOnHead)
                throw new InvalidOperationException("Can't take current element from iterator that is on head");
        }

        public FieldReader Current => _real.Current;

        public void Dispose()
        {
            _real.Dispose();
        }

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            if (!_real.MoveNext())
                return false;

            // Example: with to at midnight on the 10th, a record stamped exactly then is excluded.
            // The underlying iterator steps back onto the last in-range record.
            if (_to <= _real.Current.Time)
            {
                _real.MovePrev();
                return false;
            }

            return true;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }
    }
}
