/*
 * Orders values in reverse of their default comparer.
 */
using System.Collections.Generic;

namespace Storm.NewRtd;
internal class DescendingComparer<T> : IComparer<T> {
    public int Compare(T x, T y) {
        return -Comparer<T>.Default.Compare(x, y);
    }
}
