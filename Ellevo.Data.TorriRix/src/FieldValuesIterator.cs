/*
 * Steps through a list of field-value bars by index and acts as its own current FieldReader, so
 * field reads always refer to the bar at the current position. Position -1 is the head, before the
 * first bar, and MoveNext and MovePrev stop at the last bar and at -1. Subclasses hook in through
 * virtual members: FilterTime adjusts the reported time, CreateCopyOverride keeps Copy returning
 * the derived type, and the TryGet lookups can be overridden per field.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    internal partial class FieldValuesIterator : Iterator<FieldReader>
    {
        private int _position;

        public FieldValuesIterator(FieldsCollection fields, IList<FieldValues> bars, int position)
        {
            this.Fields = fields ?? throw new ArgumentNullException(nameof(fields));
            Bars = bars ?? throw new ArgumentNullException(nameof(bars));
            // Accepts -1 up to the last index; for an empty list only -1 is valid.
            if ((position < -1) || (position >= Bars.Count))
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            _position = position;
        }

        public bool IsOnHead => (_position == -1);

        /// <summary>
        /// The bar's time must be set; it is passed through FilterTime before being returned.
        /// </summary>
        public DateTime Time => FilterTime(Bars[_position].Time!.Value);

        public FieldReader Current => this;

        object IEnumerator.Current => this;

        protected FieldsCollection Fields { get; }
        protected IList<FieldValues> Bars { get; }

        protected virtual DateTime FilterTime(DateTime dateTime)
        {
            return dateTime;
        }

        public Iterator<FieldReader> Copy()
        {
            // Routed through the virtual factory so a subclass copy keeps its extra state; the
            // copy shares Fields and Bars but not the position.
            return CreateCopyOverride(Fields, Bars, _position);
        }

        protected virtual Iterator<FieldReader> CreateCopyOverride(FieldsCollection fields, IList<FieldValues> bars, int position)
        {
            return new FieldValuesIterator(fields, bars, position);
        }

        public bool MoveNext()
        {
            // Stops on the last bar: with 3 bars, position 2 returns false and stays put.
            if (_position < (Bars.Count - 1))
            {
                _position++;
                return true;
            }
            return false;
        }

        public bool MovePrev()
        {
            if (_position >= 0)
            {
                _position--;
            }
            // True only while on a bar; stepping from 0 to -1 moves but still returns false.
            return (_position > -1);
        }

        public T Get<T>(Field<T> field)
        {
            if (TryGet(field, _position, out T value))
            {
                return value;
            }
            throw new ArgumentException("Unknown field: " + field.Name);
        }

        public object GetSlow(Field field)
        {
            if (TryGetSlow(field, _position, out object value))
            {
                return value;
            }
            throw new ArgumentException("Unknown field: " + field.Name);
        }

        public void Reset()
        {
            _position = -1;
        }

        void IDisposable.Dispose()
        {
        }

        [Conditional("DEBUG")]
        private void VerifyIterator()
        {
            if (IsOnHead)
            {
                throw new InvalidOperationException("Can't take current element from iterator that is on head.");
            }
        }
    }
}
