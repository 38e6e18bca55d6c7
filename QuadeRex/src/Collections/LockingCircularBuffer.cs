using System;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A buffer of the last items added, up to its capacity; the oldest item is dropped first.
    /// Index 0 is the oldest item. Callers lock the buffer around each use.
    /// </summary>
    public class LockingCircularBuffer<T>
    {
        private readonly T[] _items;
        private int _start;

        public LockingCircularBuffer(int capacity)
        {
            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity));

            _items = new T[capacity];
        }

        public int Length { get; private set; }

        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= Length)
                    throw new ArgumentOutOfRangeException(nameof(index));

                return _items[(_start + index) % _items.Length];
            }
        }

        public void Add(T item)
        {
            if (Length < _items.Length)
            {
                _items[(_start + Length) % _items.Length] = item;
                Length++;
            }
            else
            {
                _items[_start] = item;
                _start = (_start + 1) % _items.Length;
            }
        }

        public void Clear()
        {
            Array.Clear(_items, 0, _items.Length);
            _start = 0;
            Length = 0;
        }

        public T[] ToArray()
        {
            var result = new T[Length];
            for (int i = 0; i < Length; i++)
                result[i] = this[i];

            return result;
        }
    }
}
