/*
 * Each position splits into a bucket, the int in _data, and a slot within it, and reads and writes
 * shift and mask that slot's two bits. TriStateBool converts between bool? and the two-bit code.
 * Add grows the array through EnsureCapacity, which keeps Capacity a multiple of sixteen, while
 * Count tracks how many elements are in use. A struct enumerator walks the same packed array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace QuadeRex
{
    /// <summary>
    /// List of nullable booleans, each element packed into 2 bits
    /// </summary>
    public partial class TriStateList : IList<bool?>
    {
        const int __elementsInInt32 = 16; // each element takes 2 bits, 16 elements take a full int32, and no bits would be left
        const int __elementMask     = 3;  // 0000000000000000000000000000 + 11, 2 bits

        int[] _data;

        /// <summary>
        /// Rounds the request up to whole ints and grows to at least double the current capacity.
        /// Example: capacity 16 and a request for 17 rounds to 32, so the array grows from one int
        /// to two; from empty, a request for 1 gives 16 and one int.
        /// </summary>
        void EnsureCapacity( int requiredCapacity )
        {
            var rem = requiredCapacity % __elementsInInt32;
            if ( rem > 0 )
                requiredCapacity += __elementsInInt32 - rem;

            if ( Capacity < requiredCapacity )
            {
                var newCapacity      = Math.Max( Capacity * 2, requiredCapacity );
                var newRequiredLength = newCapacity / __elementsInInt32;
                var newData          = new int[newRequiredLength];
                System.Array.Copy( _data, newData, _data.Length );
                _data    = newData;
                Capacity = newCapacity;
            }
        }



        public TriStateList()
        {
            // Starts on a shared empty array with Capacity 0, so the first Add allocates.
            _data = Collections.EmptyArray<int>.Instance;
        }


        public TriStateList(int capacity, bool? initValue = null)
        {
            ExceptionHelpers.ThrowIfNegative(capacity, nameof(capacity) );


            // A capacity of zero falls back to the shared empty array, as the parameterless
            // constructor does.
            if ( capacity > 0 )
            {
                _data = new int[capacity];
                var bin = TriStateBool.ToBinary( initValue );
                for ( int i = 0; i < _data.Length; i++ ) _data[i] = bin;
                Capacity = _data.Length * __elementsInInt32;
            }
            else
                _data = Collections.EmptyArray<int>.Instance;
        }



        public bool? this[int index]
        {
            get
            {
                ExceptionHelpers.ThrowIfOutOfRange(index, nameof(index), 0, Count );

                // Index.From splits the position into bucket and slot, and GetElementAt pulls out
                // the two bits.
                var itemIndex = Index.From( index );
                return TriStateBool.FromBinary( GetElementAt( itemIndex ) );
            }
            set
            {
                ExceptionHelpers.ThrowIfOutOfRange(index, nameof(index), 0, Count  );
                // Example: index 18 gives bucket 1 and slot 2, so bits 4 and 5 of _data[1] are
                // cleared by the inverted mask and then filled with the new code, leaving the
                // other fifteen elements untouched.
                var q = Math.DivRem(index, __elementsInInt32, out var r);
                var binValue = TriStateBool.ToBinary( value );
                _data[q] = ( _data[q] & ~( __elementMask << ( r*2 ) ) ) | ( binValue << ( r*2 ) );
            }
        }

        readonly partial struct Index : IEquatable<Index>
        {
            /// <summary>
            /// Cached value that From returns for position 0.
            /// </summary>
            public static Index Zero { get; } = new Index( 0, 0 );

            /// <summary>
            /// BucketIndex picks the int in _data; InBucketIndex is the two-bit slot within it, 0
            /// to 15.
            /// </summary>
            public readonly int BucketIndex;
            public readonly int InBucketIndex;

            public Index(int bucketIndex, int inBucketIndex)
            {
                BucketIndex   = bucketIndex;
                InBucketIndex = inBucketIndex;
            }

            /// <summary>
            /// Inverse of From: bucket 2, slot 3 maps back to 35.
            /// </summary>
            public int ToInt() => BucketIndex * __elementsInInt32 + InBucketIndex;

            public static Index From(int index)
            {
                ExceptionHelpers.ThrowIfNegative( index, nameof(index) );

                if ( index == 0 ) return Zero;

                var bucketIndex   = Math.DivRem( index, __elementsInInt32, out var inBucketIndex );
                return new Index( bucketIndex, inBucketIndex );
            }


            public static Index operator ++(Index index)
            {
                // After slot 15 the position moves to slot 0 of the next bucket.
                if ( index.InBucketIndex >= __elementsInInt32 - 1 )
                    return new Index( index.BucketIndex + 1, 0 );

                return new Index( index.BucketIndex, index.InBucketIndex + 1 );
            }

            public static bool operator >(in Index a, in Index b)
            {
                // Positions compare by bucket first and by slot only within the same bucket,
                // matching the order of ToInt.
                if ( a.BucketIndex > b.BucketIndex ) return true;
                return ( a.BucketIndex == b.BucketIndex ) && ( a.InBucketIndex > b.InBucketIndex );
            }

            public static bool operator <(in Index a, in Index b)
            {
                if ( b.BucketIndex > a.BucketIndex ) return true;
                return b.BucketIndex == a.BucketIndex && b.InBucketIndex > a.InBucketIndex;
            }

            public static bool operator >=( in Index a, in Index b )
            {
                if ( a.BucketIndex > b.BucketIndex ) return true;
                return ( a.BucketIndex == b.BucketIndex ) && !( a.InBucketIndex < b.InBucketIndex );
            }

            public static bool operator <=( in Index a, in Index b )
            {
                if ( b.BucketIndex > a.BucketIndex ) return true;
                return ( b.BucketIndex == a.BucketIndex ) && !( b.InBucketIndex < a.InBucketIndex );
            }

            public static bool operator ==(in Index a, in Index b)
            {
                return ( a.BucketIndex == b.BucketIndex ) &&
                       ( a.InBucketIndex == b.InBucketIndex );
            }

            public static bool operator !=( in Index a, in Index b )
            {
                return ( a.BucketIndex != b.BucketIndex ) ||
                       ( a.InBucketIndex != b.InBucketIndex );
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Combines both fields in unchecked arithmetic, so overflow wraps instead of
                    // throwing.
                    int hashCode = 1893670473;
                    hashCode = hashCode * -1521134295 + BucketIndex.GetHashCode();
                    hashCode = hashCode * -1521134295 + InBucketIndex.GetHashCode();
                    return hashCode;
                }
            }

            public override bool Equals(object obj)
            {
                if ( obj is Index index )
                    return Equals(index);

                return false;
            }

            public override string ToString()
            {
                return $"{BucketIndex}/{InBucketIndex}";
            }

        }



        /// <summary>
        /// The mask keeps only the wanted two bits, dropping higher slots and any sign bits the
        /// arithmetic shift carries in when slot 15 sets the top bit.
        /// </summary>
        int GetElementAt(Index index) => ( _data[index.BucketIndex] >> ( index.InBucketIndex * 2 ) ) & __elementMask;

        public int Count { get; private set; }
        public int Capacity { get; private set; }

        public bool IsReadOnly => false;

        public void Add(bool? item)
        {
            // Ensures room, then writes into the slot at position Count before incrementing it, so
            // the new element lands right after the last one.
            EnsureCapacity(Count + 1);
            var q = Math.DivRem(Count, __elementsInInt32, out var r);
            _data[q] = ( _data[q] & ~( __elementMask << ( r*2 ) ) ) | ( TriStateBool.ToBinary( item ) << ( r*2 ) );
            Count++;
        }

        public void Clear()
        {
            // Drops the array rather than zeroing it, so capacity returns to 0 and the next Add
            // reallocates.
            _data = Collections.EmptyArray<int>.Instance;
            Count = 0;
            Capacity = 0;
        }

        /// <summary>
        /// Returns the struct enumerator directly so foreach on a TriStateList avoids boxing; the
        /// interface versions below box it.
        /// </summary>
        public Enumerator GetEnumerator() => new Enumerator( _data, Count );
        IEnumerator<bool?> IEnumerable<bool?>.GetEnumerator()
        {
            return (IEnumerator<bool?>)GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return (IEnumerator)GetEnumerator();
        }

        public struct Enumerator : IEnumerator<bool?>
        {
            private readonly int[] _data;
            private readonly int   _count;


            private int _index;

            /// <summary>
            /// Yields exactly count elements from the array it was given, whatever Add later does
            /// to the list's count.
            /// </summary>
            public Enumerator(int[] data, int count)
            {
                _data  = data;
                _count = count;
                _index = -1;
            }

            public bool? Current
            {
                get
                {
                    // Decodes the element at _index the same way the indexer does.
                    var q        = Math.DivRem(_index, __elementsInInt32, out var r);
                    var binValue = ( _data[q] >> ( r * 2 ) ) & __elementMask;
                    return TriStateBool.FromBinary( binValue );
                }
            }

            object IEnumerator.Current => Current;

            public void Dispose() { }

            public bool MoveNext()
            {
                // Once _index reaches _count it stops advancing, so further calls keep returning
                // false.
                if ( _index < _count )
                {
                    _index++;
                    return _index < _count;
                }

                return false;
            }

            public void Reset()
            {
                _index = -1;
            }
        }

        public void Insert( int index, bool? item )
        {
            ExceptionHelpers.ThrowNotImplemented();
        }

        public void RemoveAt( int index )
        {
            ExceptionHelpers.ThrowNotImplemented();
        }

        public void CopyTo( bool?[] array, int arrayIndex )
        {
            ExceptionHelpers.ThrowNotImplemented();
        }

        public bool Remove( bool? item )
        {
            ExceptionHelpers.ThrowNotImplemented();
            return default;
        }
    }
}
