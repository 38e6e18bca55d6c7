/*
 * Walks intraday bars held in two lists, head then tail, as one index range, acting both as the
 * iterator and as the current element it returns. Position -1 is the head state; MoveNext and
 * MovePrev step through the combined range, and CurrentBar maps a position to its list. Typed
 * reads dispatch on T to one of two cached static delegates, while GetSlow returns boxed values;
 * both use Close when High or Low is missing. Time rounds bar times down to ten-minute boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data.TorriRix;
using System.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Specialized "bar iterator" for <see cref="IntradayBar"/>s.
    /// Unlike <see cref="TickIterator"/>,
    /// needs to implement a complex lookup logic
    /// ("MidPoint" field needs "High" and "Low" fields in output description,
    /// if 'High' is not set, 'Close' field value from the bar is used instead) 
    /// </summary>
    [DebuggerDisplay("IntradayIterator: {ToString()}")]
    internal class IntradayIterator : Iterator<FieldReader>, FieldReader, TimeReader
    {
        private readonly IList<IntradayBar> _head;
        private readonly IList<IntradayBar> _tail;

        // -1 means head
        private int _position;

        #region Construction

        internal IntradayIterator(IList<IntradayBar> head, IList<IntradayBar> tail, int position)
        {
            _head = head;
            _tail = tail;
            _position = position;
        }

        #endregion

        /// <summary>
        /// Moves iterator to previous bar within the user period.
        /// </summary>
        /// <returns>
        /// true if iterator has been moved
        /// false iterator is currently at the beginning of time (will remain unchanged in that case)
        /// </returns>
        public bool MovePrev()
        {
            // Never goes below -1. Stepping back from position 0 lands on head and returns false,
            // and so does calling this while already on head.
            if (_position >= 0)
            {
                --_position;
            }

            return !(_position == -1);
        }

        public bool IsOnHead
        {
            get
            {
                return _position == -1;
            }
        }

        #region Overrides of Iterator<FieldReader>

        /// <summary>
        /// The copy shares both lists and duplicates only the position, so copies move
        /// independently over the same bars.
        /// </summary>
        public Iterator<FieldReader> Copy()
        {
            return new IntradayIterator(_head, _tail, _position);
        }

        public FieldReader Current
        {
            // The iterator is its own current element, so a saved Current follows later moves
            // instead of staying on one bar.
            get { return this; }
        }

        [Conditional("DEBUG")]
        private void VerifyIterator()
        {
            if (IsOnHead)
            {
                throw new InvalidOperationException("Can't take current element from iterator that is on head");
            }
        }

        #endregion

        #region Overrides of Enumerator

        public void Dispose()
        {
        }

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            // Example: 2 head bars and 3 tail bars give a last position of 4; from 4 this returns
            // false and the position stays.
            if (_position < _head.Count + _tail.Count - 1)
            {
                ++_position;
                return true;
            }

            return false;
        }

        public void Reset()
        {
            // After Reset, the next MoveNext lands on position 0, the first head bar.
            _position = -1;
        }
        #endregion

        #region FieldReader

        public T Get<T>(Field<T> field)
        {
            // Dispatch is by the field's value type. The cast through object is valid because for
            // T = double? the delegate type matches exactly. Any other T throws, even for a known
            // field.
            if (typeof(T) == typeof(double?))
            {
                var untypedReader = _doubleReader;
                var typedReader = (Func<IntradayIterator, Field, T>)(object)untypedReader;
                return typedReader(this, field);
            }
            else if (typeof(T) == typeof(long?))
            {
                var untypedReader = _longReader;
                var typedReader = (Func<IntradayIterator, Field, T>)(object)untypedReader;
                return typedReader(this, field);
            }
            else
            {
                throw new ArgumentException("Unknown field: " + field);
            }
        }

        public object GetSlow(Field field)
        {
            IntradayBar bar = CurrentBar;
            if (field == Fields.Close)
            {
                return bar.Close;
            }

            if (field == Fields.High)
            {
                // A bar without High or Low reports its Close instead.
                return bar.High ?? bar.Close;
            }

            if (field == Fields.Low)
            {
                return bar.Low ?? bar.Close;
            }

            if (field == Fields.Open)
            {
                return bar.Open;
            }

            if (field == Fields.Volume)
            {
                return bar.Volume;
            }

            // MidPoint averages the fallback-adjusted High and Low: High 10 and Low 8 give 9. With
            // High missing, Close 9 and Low 8 give 8.5. If Close is also missing, the lifted
            // arithmetic yields null.
            if (field == Fields.MidPoint)
            {
                double? high = Get(Fields.High);
                double? low = Get(Fields.Low);

                double? r = high + low;
                const double two = 2;
                return r / two;
            }
            throw new ArgumentException("Unknown field: " + field);
        }

        #endregion

        #region TimeReader

        public DateTime Time
        {
            get 
            {
                // Requires a trade date; a null TradeDate makes .Value throw
                // InvalidOperationException.
                DateTime dateTime = CurrentBar.TradeDate.Value;
                // Subtracts the remainder of ticks modulo ten minutes, so 10:37:15 becomes
                // 10:30:00.
                dateTime -= new TimeSpan(dateTime.Ticks % (TimeSpan.TicksPerMinute * 10));
                return dateTime; 
            }
        }

        private IntradayBar CurrentBar
        {
            get
            {
                // Positions below head.Count index the head list and the rest index the tail: with
                // 3 head bars, position 4 is tail[1]. Must not be read on head, where -1 would
                // index the head list.
                int i = _position;
                return i < _head.Count ? _head[i] : _tail[i - _head.Count];
            }
        }
        #endregion

        #region Outlined logics for reading fields

        private static readonly Func<IntradayIterator, Field, double?> _doubleReader = ReadDoubleImpl;
        private static readonly Func<IntradayIterator, Field, long?> _longReader = ReadLongImpl;
       
        private static double? ReadDoubleImpl(IntradayIterator it, Field field)
        {
            var bar = it.CurrentBar;
            if (field == Fields.Close)
            {
                return bar.Close;
            }

            if (field == Fields.High)
            {
                return bar.High ?? bar.Close;
            }

            if (field == Fields.Low)
            {
                return bar.Low ?? bar.Close;
            }

            if (field == Fields.Open)
            {
                return bar.Open;
            }

            if (field == Fields.MidPoint)
            {
                double? high = it.Get(Fields.High);
                double? low = it.Get(Fields.Low);

                double? r = high + low;
                const double two = 2;
                return r / two;
            }

            throw new ArgumentException("Unknown field: " + field);
        }

        /// <summary>
        /// Volume is the only long field; any other field throws.
        /// </summary>
        private static long? ReadLongImpl(IntradayIterator it, Field field)
        {
            if (field == Fields.Volume)
            {
                return it.CurrentBar.Volume;
            }

            throw new ArgumentException("Unknown field: " + field);
        }

        #endregion
        public override string ToString()
        {
            if (!IsOnHead)
                return Time.ToString();

            return "Head";
        }
    }
}
