using System.Collections.Generic;

namespace Storm
{
    internal static partial class ReadOnlyListExtensions
    {
        /// <summary>
        /// Searches <paramref name="length"/> items from <paramref name="index"/>, sorted ascending (or descending) by the
        /// converted value. Returns the index of a match, else the bitwise complement of where the value would go.
        /// </summary>
        public static int BinarySearch<T1, T2>(this IReadOnlyList<T1> array, int index, int length, T2 value,
            System.Func<T1, T2> converter, IComparer<T2> comparer, bool ascending)
        {
            int lo = index;
            int hi = index + length - 1;
            while (lo <= hi)
            {
                int mid = lo + ((hi - lo) >> 1);
                int order = comparer.Compare(converter(array[mid]), value);
                if (!ascending)
                    order = -order;
                if (order == 0)
                    return mid;
                if (order < 0)
                    lo = mid + 1;
                else
                    hi = mid - 1;
            }

            return ~lo;
        }
    }
}
