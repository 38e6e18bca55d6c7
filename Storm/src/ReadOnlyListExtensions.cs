/*
 * Binary-searches a read-only list by a key projected from each element.
 */
using System.Collections.Generic;

namespace Storm
{
    internal static partial class ReadOnlyListExtensions
    {
        public static int BinarySearch<T1, T2>(this IReadOnlyList<T1> array, T2 value, 
            System.Func<T1, T2> converter, bool ascending = true)
        {
            // Covers the whole list using T2's default comparer.
            return BinarySearch(array, 0, array.Count, value, converter, Comparer<T2>.Default, ascending);
        }
    }
}
