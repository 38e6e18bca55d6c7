using System;
using System.Collections.Generic;

namespace QuadeRex.Collections
{
    public static class ListExtensions
    {
        /// <summary>
        /// Searches a sorted range of the list as <see cref="List{T}.BinarySearch(int, int, T, IComparer{T})"/> does:
        /// the index of the item, or the bitwise complement of the index where it would be inserted.
        /// </summary>
        public static int BinarySearch<T>(IList<T> list, int index, int count, T item, IComparer<T> comparer)
        {
            comparer ??= Comparer<T>.Default;
            int low = index;
            int high = index + count - 1;
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                int order = comparer.Compare(list[middle], item);
                if (order == 0)
                    return middle;

                if (order < 0)
                    low = middle + 1;
                else
                    high = middle - 1;
            }

            return ~low;
        }

        /// <summary>
        /// Searches a range of the list, sorted by the key, for the key (in the key's default order without a comparer).
        /// </summary>
        public static int BinarySearch<T, TKey>(this IList<T> list, int index, int count, TKey key, Func<T, TKey> keySelector, IComparer<TKey> comparer = null)
        {
            comparer ??= Comparer<TKey>.Default;
            int low = index;
            int high = index + count - 1;
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                int order = comparer.Compare(keySelector(list[middle]), key);
                if (order == 0)
                    return middle;

                if (order < 0)
                    low = middle + 1;
                else
                    high = middle - 1;
            }

            return ~low;
        }

        /// <summary>
        /// Searches the list, which must be in order, with a function that tells how an item compares to the one sought:
        /// the index of the item, or the complement of the index where it would stand.
        /// </summary>
        public static int BinarySearch<T>(this IList<T> list, Func<T, int> compareToSought)
        {
            return list.BinarySearch(0, list.Count, 0, compareToSought, Comparer<int>.Default);
        }

        /// <summary>
        /// Removes the first item that is the very object given (not one equal to it).
        /// </summary>
        public static bool RemoveByRef<T>(this List<T> list, T item) where T : class
        {
            int index = list.FindIndex(x => ReferenceEquals(x, item));
            if (index < 0)
                return false;

            list.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Removes the items whose key is greater than the given key; returns how many went.
        /// </summary>
        public static int RemoveGreaterThan<T, TKey>(this List<T> list, Func<T, TKey> keySelector, TKey key)
        {
            var comparer = Comparer<TKey>.Default;
            return list.RemoveAll(x => comparer.Compare(keySelector(x), key) > 0);
        }
    }
}
