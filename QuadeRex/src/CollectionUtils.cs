using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeRex
{
    public static class CollectionUtils
    {
        /// <summary>
        /// Puts the value at index <paramref name="size"/> of the buffer, growing the buffer by <paramref name="growBy"/> when it is full;
        /// returns the new size.
        /// </summary>
        public static int AddToBuffer<T>( ref T[] buffer, int size, T value, int growBy )
        {
            if ( size >= buffer.Length )
                Array.Resize( ref buffer, buffer.Length + Math.Max( growBy, 1 ) );

            buffer[size] = value;
            return size + 1;
        }

        /// <summary>
        /// True when both lists are null, or hold equal items in the same order.
        /// </summary>
        public static bool ListsEqual<T>( IEnumerable<T> x, IEnumerable<T> y )
        {
            if ( ReferenceEquals( x, y ) )
                return true;

            return x != null && y != null && x.SequenceEqual( y );
        }
    }
}
