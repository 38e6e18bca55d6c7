using System;
using System.Collections.Generic;

namespace QuadeRex
{
    /// <summary>
    /// The string comparers used for keys.
    /// </summary>
    public static class StringComparerFactory
    {
        public static StringComparer InvariantCultureIgnoreCaseComparer => StringComparer.InvariantCultureIgnoreCase;

        /// <summary>
        /// The comparer as a dictionary's key comparer.
        /// </summary>
        public static IEqualityComparer<string> GetDictionaryComparer(this StringComparer comparer) => comparer;
    }
}
