using System;
using System.Collections;
using System.Collections.Generic;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A read-only view of a range of a list; it reads the list itself, so it sees the list's changes.
    /// </summary>
    public sealed class ListRangeView<T> : IList<T>, IReadOnlyList<T>
    {
        private readonly IList<T> _list;
        private readonly int _start;

        public ListRangeView(IList<T> list, int start, int count)
        {
            _list = list ?? throw new ArgumentNullException(nameof(list));
            if (start < 0 || count < 0 || start + count > list.Count)
                throw new ArgumentOutOfRangeException(nameof(count));

            _start = start;
            Count = count;
        }

        public int Count { get; }

        public bool IsReadOnly => true;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)Count)
                    throw new ArgumentOutOfRangeException(nameof(index));
                return _list[_start + index];
            }
            set => throw new NotSupportedException();
        }

        public int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < Count; i++)
            {
                if (comparer.Equals(_list[_start + i], item))
                    return i;
            }

            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int arrayIndex)
        {
            for (int i = 0; i < Count; i++)
                array[arrayIndex + i] = _list[_start + i];
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return _list[_start + i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        void IList<T>.Insert(int index, T item) => throw new NotSupportedException();

        void IList<T>.RemoveAt(int index) => throw new NotSupportedException();

        void ICollection<T>.Add(T item) => throw new NotSupportedException();

        void ICollection<T>.Clear() => throw new NotSupportedException();

        bool ICollection<T>.Remove(T item) => throw new NotSupportedException();
    }
}
