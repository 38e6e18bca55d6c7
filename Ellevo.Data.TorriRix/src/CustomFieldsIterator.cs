/*
 * Walks a sequence of records formed by joining a head storage with a tail list of field values,
 * and serves as its own current record reader. Positions below the head count read from the head
 * by field name and position. Higher positions index into the tail, translating the field name to
 * a column index through the fields collection. Position -1 sits before the first record. An
 * optional midpoint helper takes over one field and computes its value from the current record
 * instead of reading stored data.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    public sealed class CustomFieldsIterator : Iterator<FieldReader>, FieldReader
    {
        private readonly CustomFieldsStorage _head;
        private readonly IList<FieldValues> _tail;
        private readonly FieldsCollection _fields;
        private readonly MidPointHelper? _midPoint;
        /// <summary>
        /// Fixed at construction as head count plus tail count, so the MoveNext bound does not
        /// follow later changes to either collection.
        /// </summary>
        private readonly int _length;
        private int _position;

        public CustomFieldsIterator(CustomFieldsStorage head, int position)
            : this(head, null, null, position)
        {
        }

        public CustomFieldsIterator(CustomFieldsStorage head, IList<FieldValues>? tail, FieldsCollection? fields, int position, MidPointHelper? midPoint = default)
        {
            ExceptionHelpers.ThrowIfNull(head, nameof(head));
            _head = head;
            // A null tail becomes an empty list, so the iterator then covers only the head
            // records.
            _tail = tail ?? EmptyArray<FieldValues>.Instance;
            _fields = fields;
            _length = _head.Count + _tail.Count;
            _position = position;
            _midPoint = midPoint;
            // The range check runs last because it needs the combined length computed above.
            ExceptionHelpers.ThrowIfOutOfRange(position, nameof(position), -1, _length);
        }

        public bool IsOnHead => _position == -1;
        public FieldReader Current => this;
        object IEnumerator.Current => Current;
        public DateTime Time
        {
            get
            {
                if (_position < _head.Count)
                {
                    return _head[_position];
                }
                else
                {
                    // The tail index is offset by the head count: with 3 head records, position 4
                    // reads tail element 1.
                    return _tail[_position - _head.Count].Time!.Value;
                }
            }
        }

        public T Get<T>(Field<T> field)
        {
            // The midpoint check comes first, so that field is never looked up in the head or the
            // tail.
            if (_midPoint?.Field == field)
            {
                return (T)(object)_midPoint.Read(Current);
            }
            if (_position < _head.Count)
            {
                return _head.Get<T>(field.Name, _position);
            }
            else if (_fields.TryGetValue(field.Name, out var column))
            {
                return _tail[_position - _head.Count].Get<T>(column.Index);
            }
            throw new ArgumentException("Unknown field: " + field.Name);
        }

        public object GetSlow(Field field)
        {
            if (_midPoint?.Field == field)
            {
                return _midPoint.Read(Current);
            }
            if (_position < _head.Count)
            {
                return _head.GetSlow(field.Name, _position);
            }
            else if (_fields.TryGetValue(field.Name, out var column))
            {
                return _tail[_position - _head.Count].GetSlow(column.Index, column.Type);
            }
            throw new ArgumentException("Unknown field: " + field.Name);
        }

        public bool MoveNext()
        {
            if (_position < _length - 1)
            {
                _position++;
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool MovePrev()
        {
            if (_position >= 0)
            {
                _position -= 1;
            }
            // Returns false once the iterator is back on the head position, even when a step was
            // taken, e.g. moving from 0 to -1.
            return _position != -1;
        }

        public Iterator<FieldReader> Copy()
        {
            // The copy shares head, tail, fields and midpoint helper but has its own position, so
            // moving it leaves this iterator where it is.
            return new CustomFieldsIterator(_head, _tail, _fields, _position, _midPoint);
        }

        public void Reset()
        {
            _position = -1;
        }

        public void Dispose()
        {
        }
    }
}
