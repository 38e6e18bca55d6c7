/*
 * Provides an unbounded timeline of dates that starts at a given date and moves by the stream's
 * Next and Previous. Moves always succeed and the iterator is never on its head. Dispose has
 * nothing to release, Reset throws, and Copy gives an independent iterator at the same date
 * sharing the same stream.
 */
using System;
using System.Collections;
using QuadeRex;

namespace Ellevo.Data
{
    internal class TimeLineIterator : Iterator<DateTime>
    {
        private DateTime _dt;
        private DateStream _stream;

        public TimeLineIterator(DateTime dt, DateStream stream)
        {
            this._dt = dt;
            this._stream = stream;
        }

        public bool MovePrev()
        {
            _dt = _stream.Previous(_dt);
            return true;
        }

        public bool IsOnHead => false;

        public Iterator<DateTime> Copy()
        {
            return new TimeLineIterator(_dt, _stream);
        }

        public DateTime Current => _dt;

        public void Dispose() { }

        object IEnumerator.Current => _dt;

        public bool MoveNext()
        {
            _dt = _stream.Next(_dt);
            return true;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }
    }
}
