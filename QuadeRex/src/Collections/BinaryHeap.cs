using System;
using System.Collections.Generic;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A priority queue: <see cref="Peek"/> and <see cref="Pop"/> give the smallest item by the comparer.
    /// </summary>
    public class BinaryHeap<T>
    {
        private readonly List<T> _items;
        private readonly IComparer<T> _comparer;

        public BinaryHeap()
            : this(0, null)
        {
        }

        public BinaryHeap(int capacity)
            : this(capacity, null)
        {
        }

        public BinaryHeap(IComparer<T> comparer)
            : this(0, comparer)
        {
        }

        public BinaryHeap(int capacity, IComparer<T> comparer)
        {
            _items = new List<T>(capacity);
            _comparer = comparer ?? Comparer<T>.Default;
        }

        public int Count => _items.Count;

        public void Push(T item)
        {
            _items.Add(item);
            for (int child = _items.Count - 1; child > 0;)
            {
                int parent = (child - 1) / 2;
                if (_comparer.Compare(_items[child], _items[parent]) >= 0)
                    break;

                Swap(child, parent);
                child = parent;
            }
        }

        public T Peek()
        {
            if (_items.Count == 0)
                throw new InvalidOperationException("The heap is empty.");

            return _items[0];
        }

        public T Pop()
        {
            var top = Peek();
            int last = _items.Count - 1;
            _items[0] = _items[last];
            _items.RemoveAt(last);

            for (int parent = 0; ;)
            {
                int smallest = parent;
                int left = 2 * parent + 1;
                int right = left + 1;
                if (left < _items.Count && _comparer.Compare(_items[left], _items[smallest]) < 0)
                    smallest = left;
                if (right < _items.Count && _comparer.Compare(_items[right], _items[smallest]) < 0)
                    smallest = right;
                if (smallest == parent)
                    break;

                Swap(parent, smallest);
                parent = smallest;
            }

            return top;
        }

        private void Swap(int i, int j)
        {
            var item = _items[i];
            _items[i] = _items[j];
            _items[j] = item;
        }
    }
}
