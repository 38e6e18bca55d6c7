using System.Collections.Generic;
using System.Linq;

namespace QuadeRex.Collections
{
    public static class ListHelpers
    {
        /// <summary>
        /// The items of the list from <paramref name="start"/> up to, not including, <paramref name="end"/>.
        /// </summary>
        public static IEnumerable<T> Slice<T>(this IList<T> list, int start, int end)
        {
            return Enumerable.Range(start, end - start).Select(i => list[i]);
        }

        /// <summary>
        /// Whether the sorted list holds the item, found by a binary search.
        /// </summary>
        public static bool BinaryContains<T>(this IList<T> list, T item)
        {
            return ListExtensions.BinarySearch(list, 0, list.Count, item, Comparer<T>.Default) >= 0;
        }

        /// <summary>
        /// The item after <paramref name="item"/>, or the default when it is the last one or not in the list.
        /// </summary>
        public static T NextOrDefault<T>(this IList<T> list, T item)
        {
            var index = list.IndexOf(item);
            return index >= 0 && index + 1 < list.Count ? list[index + 1] : default;
        }

        /// <summary>
        /// The item before <paramref name="item"/>, or the default when it is the first one or not in the list.
        /// </summary>
        public static T PreviousOrDefault<T>(this IList<T> list, T item)
        {
            var index = list.IndexOf(item);
            return index > 0 ? list[index - 1] : default;
        }
    }
}
