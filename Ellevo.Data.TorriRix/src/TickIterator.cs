/*
 * Walks tick bars held in two lists, head then tail, as one index range, acting both as the
 * iterator and as the current element. Position -1 is the head state; MoveNext and MovePrev step
 * over the combined range, and CurrentBar maps a position to its list. Only Close (double?) and
 * Volume (long?) can be read, either typed through cached static delegates chosen by T or boxed
 * through GetSlow. Time is the bar's date, unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

using System.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Specialized "bar iterator" for <see cref="TickBar"/>s.
    /// Much simpler than e.g. <see cref="IntradayIterator"/>
    /// because has no complex logic for:
    /// 1) reading security fields ('Default value' semantics)
    /// 2) dealing with 'head' and 'tail' portions of user period
    ///    (because they are irrelevant for 'tick period')
    /// </summary>
    [DebuggerDisplay("TickIterator: {ToString()}")]
    internal class TickIterator : Iterator<FieldReader>, FieldReader, TimeReader
    {
        private readonly IList<TickBar> _head;
        private readonly IList<TickBar> _tail;

        // -1 means head
        private int _position;

        #region Construction

        public TickIterator(IList<TickBar> head, IList<TickBar> tail, int position)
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
            // Stops at -1; stepping back from position 0 reaches head and returns false.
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
        /// Copies share the lists and duplicate only the position.
        /// </summary>
        public Iterator<FieldReader> Copy()
        {
            return new TickIterator(_head, _tail, _position);
        }

        /// <summary>
        /// Current is this iterator, so it reflects later moves rather than a fixed tick.
        /// </summary>
        public FieldReader Current
        {
            get { return this; }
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
            // Example: 1 head tick and 2 tail ticks allow positions up to 2; from 2 this returns
            // false.
            if (_position < _head.Count + _tail.Count - 1)
            {
                ++_position;
                return true;
            }

            return false;
        }

        public void Reset()
        {
            // After Reset, the next MoveNext lands on position 0.
            _position = -1;
        }
        #endregion

        #region FieldReader

        public T Get<T>(Field<T> field)
        {

            // Dispatch is by T alone. The cast succeeds because for double? or long? the delegate
            // type matches exactly. A wrong field of the right type still reaches the reader's
            // exception.
            if (typeof(T) == typeof(double?))
            {
                var untypedReader = DoubleReader;
                var typedReader = (Func<TickIterator, Field, T>)(object)untypedReader;
                return typedReader(this,field);
            }else if (typeof(T) == typeof(long?))
            {
                var untypedReader = LongReader;
                var typedReader = (Func<TickIterator, Field, T>)(object)untypedReader;
                return typedReader(this, field);
            }
            throw new ArgumentException("Unknown field: " + field);
                
        }

        #region NON GENERIC API

        public object GetSlow(Field field)
        {
            if (field == Fields.Close)
            {
                return CurrentBar.Close;
            }
            if (field == Fields.Volume)
            {
                return CurrentBar.Volume;
            }
            throw new ArgumentException("Unknown field: " + field);
        }

        #endregion

        #endregion

        #region TimeReader

        public DateTime Time 
        {
            // Unlike the intraday iterator, the time is not rounded; a null Date throws
            // InvalidOperationException from .Value.
            get { return CurrentBar.Date.Value; }
        }

        private TickBar CurrentBar
        {
            get
            {
                // With 2 head ticks, position 3 reads tail[1]; must not be used on head.
                int i = _position;
                return i < _head.Count ? _head[i] : _tail[i - _head.Count];
            }
        }

        #endregion

        #region Outlined logics for reading fields

        static Func<TickIterator, Field, double?> DoubleReader = ReadDoubleImpl;
        static Func<TickIterator, Field, long?> LongReader = ReadLongImpl;

        private static double? ReadDoubleImpl(TickIterator it, Field field)
        {
            if (field == Fields.Close)
            {
                return it.CurrentBar.Close;
            }

            throw new ArgumentException("Unknown field: " + field);
        }

        private static long? ReadLongImpl(TickIterator it, Field field)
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
            // On head there is no bar to read a time from, so a placeholder is printed.
            if (!IsOnHead)
                return Time.ToString();

            return "Head";
        }

    }
}
