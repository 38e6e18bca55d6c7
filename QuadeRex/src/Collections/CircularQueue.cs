using System;
using System.Collections.Generic;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A first-in first-out queue whose items can also be reached by index (0 is the next to leave).
    /// </summary>
    public class CircularQueue<T>
    {
        private T[] _items = new T[4];
        private int _start;

        public int Count { get; private set; }

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)Count)
                    throw new ArgumentOutOfRangeException(nameof(index));

                return _items[(_start + index) % _items.Length];
            }
        }

        public void Enque(T item)
        {
            if (Count == _items.Length)
            {
                var larger = new T[_items.Length * 2];
                for (int i = 0; i < Count; i++)
                    larger[i] = this[i];

                _items = larger;
                _start = 0;
            }

            _items[(_start + Count) % _items.Length] = item;
            Count++;
        }

        public T Dequeue()
        {
            if (Count == 0)
                throw new InvalidOperationException("The queue is empty.");

            var item = _items[_start];
            _items[_start] = default;
            _start = (_start + 1) % _items.Length;
            Count--;
            return item;
        }

        /// <summary>
        /// Searches the queue, which must be in order, with a function that tells how an item compares to the one sought:
        /// the index of the item, or a negative number when there is none.
        /// </summary>
        public int BinarySearch(Func<T, int> compareToSought)
        {
            int low = 0;
            int high = Count - 1;
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                int order = compareToSought(this[middle]);
                if (order == 0)
                    return middle;

                if (order < 0)
                    low = middle + 1;
                else
                    high = middle - 1;
            }

            return ~low;
        }
    }
}
