using QuadeRex.Diagnostics;

// ReSharper disable once CheckNamespace
namespace QuadeRex.Collections
{
    public static class SliceHelper
    {
        /// <summary>
        /// Slices an array.
        /// </summary>
        /// <param name="array">Array to slice.</param>
        public static Slice<T> ToSlice<T>(this T[] array)
        {
            return new Slice<T>(array);
        }

        /// <summary>
        /// Slices an array.
        /// </summary>
        /// <param name="array">Array to slice.</param>
        /// <param name="start">The starting position of the slice within the array.</param>
        public static Slice<T> ToSlice<T>(this T[] array, int start)
        {
            return new Slice<T>(array, start);
        }

        /// <summary>
        /// Slices an array.
        /// </summary>
        /// <param name="array">Array to slice.</param>
        /// <param name="start">The starting position of the slice within the array.</param>
        /// <param name="length">The length of the slice.</param>
        public static Slice<T> ToSlice<T>(this T[] array, int start, int length)
        {
            return new Slice<T>(array, start, length);
        }
    }
}
