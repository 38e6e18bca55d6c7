/*
 * Builds string-keyed maps whose character comparison comes from a struct comparer, either exact
 * code-unit matching or invariant-culture lower-casing. Each factory hands the given key/value
 * pairs, the shared threshold and a new comparer to a map constructor. The by-ref variants accept
 * only value types. The empty holders build one map per value type from an empty sequence, using
 * the constructor overload that takes no threshold.
 */
using System.Collections.Generic;
using System.Globalization;

using QuadeRex.Diagnostics;

namespace QuadeRex.Collections
{
    // ReSharper disable once PartialTypeWithSinglePart
    public static class StringMap
    {
        /// <summary>
        /// 1 &lt;&lt; 3 is 8, and every factory below passes it as the threshold argument.
        /// </summary>
        public const int DefaultHashingThreshold = 1 << 3;

        // ReSharper disable once StaticMemberInGenericType
        public static StringMap<T> Ordinal<T>(IEnumerable<KeyValuePair<string, T>> values)
        {
            // The ordinal map type takes no comparer type argument, unlike the map returned by
            // CaseInsensitive.
            return new StringMap<T>(values, DefaultHashingThreshold, new OrdinalComparer());
        }

        public static StringMap<T, CaseInsensitiveComparer> CaseInsensitive<T>(IEnumerable<KeyValuePair<string, T>> values)
        {
            return new StringMap<T, CaseInsensitiveComparer>(values, DefaultHashingThreshold, new CaseInsensitiveComparer());
        }
        
        public static StringMapByRef<T> OrdinalByRef<T>(IEnumerable<KeyValuePair<string, T>> values) where T : struct
        {
            return new StringMapByRef<T>(values, DefaultHashingThreshold, new OrdinalComparer());
        }

        public static StringMapByRef<T, CaseInsensitiveComparer> CaseInsensitiveByRef<T>(IEnumerable<KeyValuePair<string, T>> values) where T : struct
        {
            return new StringMapByRef<T, CaseInsensitiveComparer>(values, DefaultHashingThreshold, new CaseInsensitiveComparer());
        }
        
        public static class Empty<T>
        {
            /// <summary>
            /// Runs once per T, the first time Empty&lt;T&gt; is used, so every caller shares this
            /// map.
            /// </summary>
            public static readonly StringMap<T> Instance = new StringMap<T>(EmptyEnumerable<KeyValuePair<string, T>>.Instance, new OrdinalComparer());
        }

        public static class EmptyByRef<T> where T : struct
        {
            public static readonly StringMapByRef<T> Instance = new StringMapByRef<T>(EmptyEnumerable<KeyValuePair<string, T>>.Instance, new OrdinalComparer());
        }

        /// <summary>
        /// Compares raw UTF-16 code units, so 'A' and 'a' differ.
        /// </summary>
        public readonly struct OrdinalComparer : IComparer<char>, IEqualityComparer<char>
        {
            public int Compare(char x, char y)
            {
                return x.CompareTo(y);
            }

            public bool Equals(char x, char y)
            {
                return x == y;
            }

            public int GetHashCode(char ch)
            {
                return ch.GetHashCode();
            }
        }

        public readonly struct CaseInsensitiveComparer : IComparer<char>, IEqualityComparer<char>
        {
            public int Compare(char x, char y)
            {
                // Both characters are lower-cased first, so 'B' against 'a' compares 'b' with 'a'
                // and gives a positive result.
                var ti = CultureInfo.InvariantCulture.TextInfo;
                return ti.ToLower(x).CompareTo(ti.ToLower(y));
            }

            public bool Equals(char x, char y)
            {
                var ti = CultureInfo.InvariantCulture.TextInfo;
                return ti.ToLower(x) == ti.ToLower(y);
            }

            public int GetHashCode(char ch)
            {
                // Uses the same lowering as Equals, so characters that are equal ignoring case get
                // the same hash.
                return CultureInfo.InvariantCulture.TextInfo.ToLower(ch).GetHashCode();
            }
        }
    }
}
