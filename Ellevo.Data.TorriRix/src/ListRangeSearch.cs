using System;
using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    internal static class ListRangeSearch
    {
        /// <summary>
        /// Searches a range of a sorted list with a function that tells how an item compares to the one sought: the
        /// first and last index of the items that compare equal, or the complement of the index where one would stand.
        /// </summary>
        public static Range GetMatchingRangeUsingBinarySearch<T>(this IList<T> list, int index, int count, Func<T, int> compareToSought)
        {
            int low = index;
            int high = index + count - 1;
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                int order = compareToSought(list[middle]);
                if (order < 0)
                {
                    low = middle + 1;
                }
                else if (order > 0)
                {
                    high = middle - 1;
                }
                else
                {
                    int min = middle, max = middle;
                    while (min > index && compareToSought(list[min - 1]) == 0)
                        min--;
                    while (max < index + count - 1 && compareToSought(list[max + 1]) == 0)
                        max++;
                    return new Range(min, max);
                }
            }

            return new Range(~low, ~low);
        }
    }
}
