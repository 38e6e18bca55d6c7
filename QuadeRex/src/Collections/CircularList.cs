using System;
using System.Collections;
using System.Collections.Generic;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A list of at most <see cref="Capacity"/> items in a ring buffer. <see cref="Add"/> appends and drops the first item when
    /// full; <see cref="Insert(T)"/> prepends and drops the last item when full.
    /// </summary>
    public class CircularList<T> : IList<T>
    {
        private readonly T[] _items;
        private int _start;

        public CircularList(int capacity)
        {
            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity));

            _items = new T[capacity];
        }

        public int Capacity => _items.Length;

        public int Count { get; private set; }

        bool ICollection<T>.IsReadOnly => false;

        public T First => this[0];

        public T Last => this[Count - 1];

        /// <summary>
        /// Setting the item just past the end appends it.
        /// </summary>
        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return _items[Slot(index)];
            }
            set
            {
                if (index == Count)
                {
                    Add(value);
                    return;
                }

                CheckIndex(index);
                _items[Slot(index)] = value;
            }
        }

        public void Add(T item)
        {
            if (Count == _items.Length)
            {
                _items[_start] = item;
                _start = (_start + 1) % _items.Length;
            }
            else
            {
                _items[Slot(Count)] = item;
                Count++;
            }
        }

        public void Insert(T item)
        {
            _start = (_start - 1 + _items.Length) % _items.Length;
            _items[_start] = item;
            if (Count < _items.Length)
                Count++;
        }

        void IList<T>.Insert(int index, T item) => throw new NotSupportedException();

        public void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < Count - 1; i++)
                _items[Slot(i)] = _items[Slot(i + 1)];

            _items[Slot(Count - 1)] = default;
            Count--;
        }

        /// <summary>
        /// Removes the first <paramref name="count"/> items.
        /// </summary>
        public void TrimStart(int count)
        {
            if (count < 0 || count > Count)
                throw new ArgumentOutOfRangeException(nameof(count));

            for (int i = 0; i < count; i++)
                _items[Slot(i)] = default;

            _start = Slot(count);
            Count -= count;
        }

        public void Clear()
        {
            Array.Clear(_items, 0, _items.Length);
            _start = 0;
            Count = 0;
        }

        public int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < Count; i++)
            {
                if (comparer.Equals(this[i], item))
                    return i;
            }

            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;

            RemoveAt(index);
            return true;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            for (int i = 0; i < Count; i++)
                array[arrayIndex + i] = this[i];
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private int Slot(int index) => (_start + index) % _items.Length;

        private void CheckIndex(int index)
        {
            if ((uint)index >= (uint)Count)
                throw new ArgumentOutOfRangeException(nameof(index));
        }
    }
}
