using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security;

namespace QuadeRex.Collections
{
    /// <summary>
    /// Advanced operations on <see cref="Array">arrays</see>.
    /// </summary>
    public static class ArrayExtensions
    {

        /// <summary>
        /// Test if a specified array is null or has zero length.
        /// Corresponds to the method available on <see cref="string"/>.
        /// </summary>
        /// <typeparam name="T">Type of array item.</typeparam>
        /// <param name="array">Array to test for null or empty.</param>
        /// <returns><c>true</c> if <paramref name="array"/> is empty or <c>null</c>, <c>false</c> otherwise.</returns>
        public static bool IsNullOrEmpty<T>(this T[] array) =>array == null || array.Length == 0;

        /// <summary>
        /// Appends an item to end of an array and returns the appended array.
        /// </summary>
        /// <remarks>
        /// If <paramref name="array"/> is <c>null</c>a new array containing only <paramref name="item"/> is returned.
        /// </remarks>
        /// <typeparam name="T">Type of values stored in the array.</typeparam>
        /// <param name="array">Array to append <paramref name="item"/> to.</param>
        /// <param name="item">Item to append to <paramref name="array"/>.</param>
        /// <param name="expandSize">Optional expansion size, defaults to 1.</param>
        /// <returns><paramref name="item"/> appended to <paramref name="array"/>.</returns>
        public static T[] AppendItem<T>(this T[] array, T item, int expandSize = 1)
        {
            if (array == null || array.Length == 0)
            {
                return new T[] { item };
            }
            T[] result = new T[array.Length + expandSize];
            Array.Copy(array, result, array.Length);
            result[array.Length] = item;
            return result;
        }

        /// <summary>
        /// Appends items to end of an array and returns the appended array.
        /// </summary>
        /// <remarks>
        /// If <paramref name="array"/> is <c>null</c> or empty, <paramref name="items"/> is returned.
        /// </remarks>
        /// <typeparam name="T">Type of values stored in the array.</typeparam>
        /// <param name="array">Array to append <paramref name="items"/> to.</param>
        /// <param name="items">Items to append to <paramref name="array"/>.</param>
        /// <returns><paramref name="items"/> appended to <paramref name="array"/>.</returns>
        public static T[] AppendItems<T>(this T[] array, params T[] items)
        {
            if (array == null || array.Length == 0)
            {
                return items;
            }
            T[] result = new T[array.Length + items.Length];
            array.CopyTo(result, 0);
            items.CopyTo(result, array.Length);
            return result;
        }

        /// <summary>
        /// Appends this array to the end of the specified items and returns the combined array.
        /// </summary>
        /// <remarks>
        /// If <paramref name="array"/> is <c>null</c> or empty, <paramref name="items"/> is returned.
        /// </remarks>
        /// <typeparam name="T">Type of values stored in the array.</typeparam>
        /// <param name="array">Array to append to the end of <paramref name="items"/>.</param>
        /// <param name="items">Items to be followed by <paramref name="array"/>.</param>
        /// <returns><paramref name="array"/> appended to <paramref name="items"/>.</returns>
        public static T[] AppendToItems<T>(this T[] array, params T[] items)
        {
            if (array == null || array.Length == 0)
            {
                return items;
            }
            T[] result = new T[items.Length + array.Length];
            items.CopyTo(result, 0);
            array.CopyTo(result, items.Length);
            return result;
        }

        /// <summary>
        /// Inserts this array at the start of an array of items and returns the combined array.
        /// </summary>
        /// <remarks>
        /// If <paramref name="array"/> is <c>null</c> or empty, <paramref name="items"/> is returned.
        /// </remarks>
        /// <typeparam name="T">Type of values stored in the array.</typeparam>
        /// <param name="array">Array to prepend to the start of <paramref name="items"/>.</param>
        /// <param name="items">Items to follow <paramref name="array"/>.</param>
        /// <returns><paramref name="array"/> prepended to the start of <paramref name="items"/>.</returns>
        public static T[] PrependToItems<T>(this T[] array, params T[] items)
        {
            if (array == null || array.Length == 0)
            {
                return items;
            }
            T[] result = new T[array.Length + items.Length];
            array.CopyTo(result, 0);
            items.CopyTo(result, array.Length);
            return result;
        }

        /// <summary>
        /// Copies the contents of this array to another array starting at a specified index.
        /// </summary>
        /// <typeparam name="T">Type of the items stored in this array.</typeparam>
        /// <param name="array">Array to copy items from.</param>
        /// <param name="sourceIndex">Index to start copying from.</param>
        /// <param name="destinationArray">Array to copy items to.</param>
        /// <returns>The number of items copied to <paramref name="destinationArray"/>.</returns>
        /// <seealso cref="Array.ConstrainedCopy(Array, int, Array, int, int)"/>
        public static int CopyFromIndex<T>(this T[] array, int sourceIndex, T[] destinationArray)
        {
            int size = Math.Min(destinationArray.Length, array.Length - sourceIndex);
            if (size > 0)
            {
                Array.ConstrainedCopy(array, sourceIndex, destinationArray, 0, size);
            }
            return size;
        }

        /// <summary>
        /// Returns a copy of part of a specified array by omitting a specified number of elements on the front of the array.
        /// </summary>
        /// <typeparam name="T">Type of elements of <paramref name="array"/>.</typeparam>
        /// <param name="array">Array to create a sub-part copy of.</param>
        /// <param name="startIndex">Zero-based index of first element to take elements from. Must be inside the array bounds; otherwise an empty array is returned.</param>
        /// <returns>A copy of <paramref name="array"/> starting from <paramref name="startIndex"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="array"/> was <c>null</c>.</exception>
        public static T[] SubArray<T>(this T[] array, int startIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            if (startIndex >= array.Length)
            {
                return EmptyArray<T>.Instance;
            }
            if (startIndex < 0)
            {
                startIndex = 0;
            }
            T[] result = new T[array.Length - startIndex];
            Array.ConstrainedCopy(array, startIndex, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// A quick convenience method to create an array consisting of exactly one value.
        /// </summary>
        /// <typeparam name="T">Type of value contained in the resulting array.</typeparam>
        /// <param name="value">Value to be included in the resulting array.</param>
        /// <returns>One-element array just like <paramref name="value"/> provided.</returns>
        public static T[] AsArray<T>(this T value)
        {
            return new T[] { value };
        }

        /// <summary>
        /// Determines if an array contains a specified value by using a specified comparer.
        /// </summary>
        /// <typeparam name="T">Type of the item to find.</typeparam>
        /// <param name="array">Array to search for <paramref name="value"/>.</param>
        /// <param name="value">Searched value.</param>
        /// <param name="comparer">Comparer to use when comparing items in <paramref name="array"/> against <paramref name="value"/>.</param>
        /// <returns><c>true</c> if <paramref name="array"/> contains <paramref name="value"/>, <c>false</c> otherwise.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="array"/> was <c>null</c> or <paramref name="comparer"/> was <c>null</c>.</exception>
        public static bool Contains<T>(this T[] array, T value, IEqualityComparer<T> comparer) => IndexOf(array, value, comparer) >= 0;

        /// <summary>
        /// Searches for the specified value in an array using specified comparer and returns the index of its first occurrence in the array.
        /// </summary>
        /// <typeparam name="T">Type of the item to find.</typeparam>
        /// <param name="array">Array to search for <paramref name="value"/>.</param>
        /// <param name="value">Searched value.</param>
        /// <param name="comparer">Comparer to use when comparing items in <paramref name="array"/> against <paramref name="value"/>.</param>
        /// <returns>The index of the first occurrence of <paramref name="value"/> in <paramref name="array"/>. If <paramref name="value"/> is not found, -1 is returned.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="array"/> was <c>null</c> or <paramref name="comparer"/> was <c>null</c>.</exception>
        public static int IndexOf<T>(this T[] array, T value, IEqualityComparer<T> comparer)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            if (comparer == null)
            {
                throw new ArgumentNullException(nameof(comparer));
            }
            for (int i = 0; i < array.Length; i++)
            {
                if (comparer.Equals(value, array[i]))
                {
                    return i;
                }
            }
            return -1;
        }

    }
}
