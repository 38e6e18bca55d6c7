/*
 * Orders and matches Unit instances by Code alone, ignoring description and conversion factor,
 * with nulls placed after every non-null unit.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// This comparer only constrains itself to <see cref="Unit.Code"/> when doing the comparisons.
    /// 
    /// Case SENSITIVE
    /// Comparison: <see cref="String.CompareOrdinal(String, String)"/>
    /// </summary>
    public sealed class UnitCodeComparer : IComparer<Unit>, IEqualityComparer<Unit>
    {
        /// <summary>
        /// Shared instance; the comparer holds no state.
        /// </summary>
        public static readonly UnitCodeComparer Default = new UnitCodeComparer();

        public int Compare(Unit x, Unit y)
        {
            // Null-s go last
            if (x == null)
            {
                // Example: Compare(null, u) gives 1 and Compare(u, null) gives -1, so nulls sort
                // to the end; two nulls compare equal.
                return y == null ? 0 : 1;
            }
            else if (y == null)
            {
                return -1;
            }

            return String.CompareOrdinal(x.Code, y.Code);
        }

        public bool Equals(Unit x, Unit y)
        {
            if (x == null)
            {
                return y == null;
            }
            else if (y == null)
            {
                return false;
            }

            return String.Equals(x.Code, y.Code);
        }

        public int GetHashCode(Unit obj)
        {
            // Null hashes to 0, consistent with Equals treating two nulls as equal.
            if (obj == null)
                return 0;
            else
                return obj.Code.GetHashCode();
        }
    }
}
