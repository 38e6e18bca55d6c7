using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using QuadeRex.Diagnostics;

// ReSharper disable once CheckNamespace
namespace QuadeRex.Collections
{
    /// <summary>
    /// A Span-like aligned array slice for efficient slicing.
    /// </summary>
    public readonly struct Slice<T> : IEnumerable<T>
    {
        private readonly T[] _array;

        /// <summary>
        /// Gets the starting position of the slice within the array.
        /// </summary>
        public int Start { get; }

        /// <summary>
        /// Gets the length of the slice.
        /// </summary>
        public int Length { get; }

        public Slice(T[] array)
        {
            ExceptionHelpers.ThrowIfNull(array, nameof(array));
            
            _array = array;
            Start = 0;
            Length = _array.Length;
        }

        public Slice(T[] array, int start)
        {
            ExceptionHelpers.ThrowIfNull(array, nameof(array));

            if (unchecked((uint)start > (uint)array.Length))
                ThrowStartOffsetOutOfRangeException(nameof(start));

            Length = array.Length - start;
            _array = (Length == 0) ? EmptyArray<T>.Instance : array;
            Start = (Length == 0) ? 0 : start;
        }

        public Slice(T[] array, int start, int length)
        {
            ExceptionHelpers.ThrowIfNull(array, nameof(array));

            if (unchecked((uint)start > (uint)array.Length))
                ThrowStartOffsetOutOfRangeException(nameof(start));

            if (unchecked((uint)length > (uint)(array.Length - start)))
                ThrowLengthOutOfRangeException(nameof(length));

            _array = (length == 0) ? EmptyArray<T>.Instance : array;
            Start = (length == 0) ? 0 : start;
            Length = length;
        }

        /// <summary>
        /// Returns a reference to the specified element of the slice.
        /// </summary>
        public ref T this[int index]
        {
            get
            {
                if (unchecked((uint)index >= (uint)Length))
                    ExceptionHelpers.ThrowIndexOutOfRange();

                return ref _array[Start + index];
            }
        }

        /// <summary>
        /// Forms a slice out of the given slice, starting at 'start'.
        /// </summary>
        public Slice<T> SubSlice(int start)
            => SubSlice(start, Length - start);

        /// <summary>
        /// Forms a slice out of the given slice, starting at 'start', of given length
        /// </summary>
        public Slice<T> SubSlice(int start, int length)
        {
            if (unchecked((uint)start > (uint)Length))
                ThrowStartOffsetOutOfRangeException(nameof(start));

            if (unchecked((uint)length > (uint)(Length - start)))
                ThrowLengthOutOfRangeException(nameof(length));

            return new Slice<T>(_array, Start + start, length);
        }

        /// <summary>
        /// Forms a slice out of the given slice.
        /// </summary>
        public Span<T> Span => new Span<T>(_array, Start, Length);

        /// <summary>
        /// Forms a slice out of the given slice.
        /// </summary>
        public ReadOnlySpan<T> AsReadOnlySpan() => new ReadOnlySpan<T>(_array, Start, Length);

        /// <summary>
        /// Defines an implicit conversion of a <see cref="Slice{T}"/> to a <see cref="Span{T}"/>
        /// </summary>
        public static implicit operator Span<T>(Slice<T> slice) => slice.Span;

        /// <summary>
        /// Defines an implicit conversion of a <see cref="Slice{T}"/> to a <see cref="ReadOnlySpan{T}"/>
        /// </summary>
        public static implicit operator ReadOnlySpan<T>(Slice<T> slice) => slice.AsReadOnlySpan();

        /// <summary>
        /// Defines an implicit conversion of a <see cref="Slice{T}"/> to a <see cref="ReadOnlySlice{T}"/>
        /// </summary>
        public static implicit operator ReadOnlySlice<T>(Slice<T> slice) => new ReadOnlySlice<T>(slice._array, slice.Start, slice.Length);

        /// <summary>
        /// Defines an implicit conversion of a <see cref="Slice{T}"/> to a <see cref="ArraySegment{T}"/>
        /// </summary>
        public static implicit operator ArraySegment<T>(Slice<T> slice) => new ArraySegment<T>(slice._array, slice.Start, slice.Length);

        /// <summary>
        /// Defines an implicit conversion of a <see cref="ArraySegment{T}"/> to a <see cref="Slice{T}"/>
        /// </summary>
        public static implicit operator Slice<T>(ArraySegment<T> segment) => new Slice<T>(segment.Array, segment.Offset, segment.Count);

        /// <summary>
        /// Returns an enumerator for the Slice.
        /// </summary>
        public IEnumerator<T> GetEnumerator() => new ReadOnlySlice<T>.Enumerator(_array, Start, Length);

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => new ReadOnlySlice<T>.Enumerator(_array, Start, Length);

        IEnumerator IEnumerable.GetEnumerator() => new ReadOnlySlice<T>.Enumerator(_array, Start, Length);

        internal static void ThrowStartOffsetOutOfRangeException(string paramName)
        {
            ExceptionHelpers.ThrowArgumentOutOfRange(paramName, "Starting offset must be within bounds of the array.");
        }

        internal static void ThrowLengthOutOfRangeException(string paramName)
        {
            ExceptionHelpers.ThrowArgumentOutOfRange(paramName, "Slice must be completely within the bounds of the array.");
        }
    }
}
