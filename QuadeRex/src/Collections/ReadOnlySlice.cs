/*
 * Describes a read-only window of Start and Length over an array, without copying it. Constructors
 * and SubSlice check bounds with unsigned comparisons, and any zero-length result is normalized to
 * the shared empty array with Start 0. The slice converts to ReadOnlySpan<T>, and enumeration uses
 * a struct Enumerator over absolute array indexes.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace QuadeRex.Collections
{
	public readonly partial struct ReadOnlySlice<T>
		: IEnumerable<T>
	{
		private readonly T[] _array;

		public int Start { get; }

		public int Length { get; }

		public ReadOnlySlice(T[] array)
		{
			Diagnostics.ExceptionHelpers.ThrowIfNull(array, nameof(array));

			_array = array;
			Start = 0;
			Length = _array.Length;
		}

		public ReadOnlySlice(T[] array, int start)
		{
			Diagnostics.ExceptionHelpers.ThrowIfNull(array, nameof(array));

			// Casting to uint turns a negative start into a huge value, so one comparison rejects
			// both negative and past-the-end starts. A start equal to the length is allowed and
			// yields an empty slice.
			if ((uint)start > (uint)array.Length)
			{
				Slice<T>.ThrowStartOffsetOutOfRangeException(nameof(start));
			}

			Length = array.Length - start;

			// Example: an array of 4 with start 4 gives Length 0, so the slice drops the caller's
			// array and reports Start 0.
			if (Length == 0)
			{
				_array = EmptyArray<T>.Instance;
			}
			else
			{
				_array = array;
			}

			Start = Length == 0 ? 0 : start;
		}

		public ReadOnlySlice(T[] array, int start, int length)
		{
			Diagnostics.ExceptionHelpers.ThrowIfNull(array, nameof(array));

			if ((uint)start > (uint)array.Length)
			{
				Slice<T>.ThrowStartOffsetOutOfRangeException(nameof(start));
			}
			// The subtraction cannot go negative because start has already been checked against
			// the array length.
			if ((uint)length > (uint)(array.Length - start))
			{
				Slice<T>.ThrowLengthOutOfRangeException(nameof(length));
			}

			if (length == 0)
			{
				_array = EmptyArray<T>.Instance;
			}
			else
			{
				_array = array;
			}

			Start = length == 0 ? 0 : start;
			Length = length;
		}

		public ReadOnlySlice<T> SubSlice(int start)
		{
			return SubSlice(start, Length - start);
		}

		/// <summary>
		/// Offsets are relative to this slice: with Start 3 and Length 5, SubSlice(1, 2) covers
		/// array indexes 4 and 5.
		/// </summary>
		public ReadOnlySlice<T> SubSlice(int start, int length)
		{
			if ((uint)start > (uint)Length)
			{
				Slice<T>.ThrowStartOffsetOutOfRangeException(nameof(start));
			}
			if ((uint)length > (uint)(Length - start))
			{
				Slice<T>.ThrowLengthOutOfRangeException(nameof(length));
			}

			return new ReadOnlySlice<T>(
				_array,
				Start + start,
				length);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return new Enumerator(_array, Start, Length);
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			return new Enumerator(_array, Start, Length);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new Enumerator(_array, Start, Length);
		}

		public ReadOnlySpan<T> Span => new ReadOnlySpan<T>(_array, Start, Length);

		public static implicit operator ReadOnlySpan<T>(ReadOnlySlice<T> slice)
		{
			return slice.Span;
		}

		public static implicit operator ReadOnlySlice<T>(ArraySegment<T> segment)
		{
			return new ReadOnlySlice<T>(segment.Array, segment.Offset, segment.Count);
		}

		public partial struct Enumerator
			: IEnumerator<T>
		{
			private readonly T[] _array;
			private readonly int _startIndex;
			private readonly int _length;
			private int _currentIndex;

			internal Enumerator(T[] array, int start, int length)
			{
				_array = array;
				_length = length;
				// The index begins one before start so the first MoveNext lands on start. For
				// start 2 and length 3 it visits 2, 3 and 4, and the move to 5 fails.
				_startIndex = start - 1;
				_currentIndex = _startIndex;
			}

			T IEnumerator<T>.Current => Current;
			object IEnumerator.Current => Current;

			public bool MoveNext()
			{
				var position = _currentIndex + 1;
				if (position < _startIndex + 1 + _length)
				{
					_currentIndex = position;
					return true;
				}

				return false;
			}

			/// <summary>
			/// Returns to the position before the first element.
			/// </summary>
			void IEnumerator.Reset()
			{
				_currentIndex = _startIndex;
			}

			void IDisposable.Dispose()
			{
			}
		}
	}
}
