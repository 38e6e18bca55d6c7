using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuadeRex.Collections
{
    /// <summary>
    /// An array that can't be changed. The default value holds no array (<see cref="IsDefault"/>).
    /// Two arrays are equal when they hold equal items in the same order.
    /// </summary>
    public readonly struct ReadOnlyArray<T> : IReadOnlyListEx<T>, IList<T>, IEquatable<ReadOnlyArray<T>>
    {
        private readonly T[] _array;

        public static readonly ReadOnlyArray<T> Empty = new ReadOnlyArray<T>(EmptyArray<T>.Instance);

        public static ReadOnlyArray<T> EmptyUnsafe => Empty;

        public ReadOnlyArray(IEnumerable<T> items)
        {
            _array = items?.ToArray() ?? throw new ArgumentNullException(nameof(items));
        }

        private ReadOnlyArray(T[] array)
        {
            _array = array;
        }

        public bool IsDefault => _array == null;

        public bool IsDefaultOrEmpty => _array == null || _array.Length == 0;

        public bool IsEmpty => _array.Length == 0;

        public ReadOnlyArray<T>? AsNullable => _array == null ? (ReadOnlyArray<T>?)null : this;

        public int Length => _array.Length;

        public int Count => _array.Length;

        public T this[int index] => _array[index];

        T IList<T>.this[int index]
        {
            get => _array[index];
            set => throw new NotSupportedException();
        }

        bool ICollection<T>.IsReadOnly => true;

        public int IndexOf(T item) => Array.IndexOf(_array, item);

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int arrayIndex) => _array.CopyTo(array, arrayIndex);

        void IList<T>.Insert(int index, T item) => throw new NotSupportedException();

        void IList<T>.RemoveAt(int index) => throw new NotSupportedException();

        void ICollection<T>.Add(T item) => throw new NotSupportedException();

        void ICollection<T>.Clear() => throw new NotSupportedException();

        bool ICollection<T>.Remove(T item) => throw new NotSupportedException();

        public IEnumerable<T> AsEnumerable() => this;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_array ?? EmptyArray<T>.Instance)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(ReadOnlyArray<T> other)
        {
            if (_array == other._array)
                return true;

            return _array != null && other._array != null && _array.SequenceEqual(other._array);
        }

        public override bool Equals(object obj) => obj is ReadOnlyArray<T> other && Equals(other);

        public override int GetHashCode() => _array == null ? 0 : HashCodeUtils.Combine(_array);

        public static bool operator ==(ReadOnlyArray<T> left, ReadOnlyArray<T> right) => left.Equals(right);

        public static bool operator !=(ReadOnlyArray<T> left, ReadOnlyArray<T> right) => !left.Equals(right);

        /// <summary>
        /// Wraps the array without copying it: the caller must not change it afterwards.
        /// </summary>
        public static implicit operator ReadOnlyArray<T>(T[] array) => new ReadOnlyArray<T>(array);
    }
}
