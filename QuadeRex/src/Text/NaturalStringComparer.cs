/*
 * Sorts strings as the Windows shell does through StrCmpLogicalW, which compares digit runs by
 * numeric value, so "file2" comes before "file10".
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace QuadeRex.Text
{
    /// <summary>
    /// Provides a string comparer that uses the natural Explorer-equivalent string comparison.
    /// </summary>
    public sealed class NaturalStringComparer : IComparer<string>
    {
        /// <summary>
        /// On OS versions up to 5.0, culture-sensitive String.Compare replaces the native call.
        /// </summary>
        private static readonly bool __fallback = Environment.OSVersion.Version <= new Version(5, 0);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string psz1, string psz2);

        public static IComparer<string> Default { get; } = new NaturalStringComparer();

        public static int Compare(string a, string b)
        {
            if (__fallback)
                return String.Compare(a, b);
            return StrCmpLogicalW(a, b);
        }

        /// <summary>
        /// Explicit implementation so the comparer instance routes to the static method.
        /// </summary>
        int IComparer<string>.Compare(string a, string b)
            => Compare(a, b);
    }
}
