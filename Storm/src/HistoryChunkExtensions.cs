/*
 * Binary search helpers over an IIndexable, restricted to the window from index to index+length-1.
 * BinarySearch assumes the elements are sorted consistently with the comparison. It returns the
 * index of some element that compares equal, or -1 if none does. UpperBound assumes the condition
 * is true for a leading run of elements and false after it. It returns the last index where the
 * condition holds, or -1 if it holds nowhere.
 */
using System;
namespace Storm
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/aa265934(v=vs.60).aspx
    /// </summary>
    public static class HistoryChunkExtensions
    {
        public static int BinarySearch<T1, T2>(this IIndexable<T1> array, int index, int length, T2 value,
            Func<T1, T2, int> comparison)
        {
            var lowerBound = index;
            var highBound = index + length - 1;
            while (lowerBound <= highBound)
            {
                // Computing the midpoint from the difference avoids the overflow that lowerBound +
                // highBound could cause.
                var pivot = lowerBound + (highBound - lowerBound)/2;
                var compareResult = comparison(array[pivot], value);
                if (compareResult == 0)
                {
                    return pivot;
                }
                if (compareResult < 0)
                {
                    lowerBound = pivot + 1;
                }
                else
                {
                    highBound = pivot - 1;
                }
            }
            return -1;
        }

        public static int UpperBound<T1, T2>(this IIndexable<T1> array, int index, int length, T2 value,
            Func<T1, T2, bool> condition)
        {
            var lowerBound = index;
            var highBound = index + length - 1;
            var any = false;
            while (lowerBound <= highBound)
            {
                var pivot = lowerBound + (highBound - lowerBound) / 2;
                var conditionResult = condition(array[pivot], value);
                // Records whether any probed element met the condition, so a window with no match
                // returns -1 instead of index-1.
                any |= conditionResult;
                if (conditionResult)
                {
                    lowerBound = pivot + 1;
                }
                else
                {
                    highBound = pivot - 1;
                }
            }
            if (!any)
                return -1;
            // Example: conditions T,T,F,F at 0..3. Pivot 1 is true, so low becomes 2. Pivot 2 is
            // false, so high becomes 1. The loop ends with low 2 and returns 1.
            return lowerBound - 1;
        }
    }
}
