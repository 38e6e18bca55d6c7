/*
 * Null-aware string checks: testing for content, dropping one trailing Environment.NewLine, and
 * matching a string against the tail of another.
 */
using System;
using System.Linq;

using QuadeRex.Diagnostics;

namespace QuadeRex.Text
{
    public static class StringUtilities
    {
        public static bool IsNonNullOrEmpty(string s) => !string.IsNullOrEmpty(s);
        public static bool IsNonNullOrWhiteSpace(string s) => !string.IsNullOrWhiteSpace(s);

        public static string StripTrailingNewLine(string s)
        {
            if (s is null)
                return null;
            // Only one newline is removed: where NewLine is "\r\n", "a\r\n\r\n" becomes "a\r\n",
            // and a bare "\n" ending is kept.
            if (s.EndsWith(Environment.NewLine))
                return s.Substring(0, Math.Max(0, s.Length - Environment.NewLine.Length));
            return s;
        }

        public static bool Equals(this string str, string other, int startIndex)
        {
            if (str is null)
            {
                if (other is null)
                    return true;
                ExceptionHelpers.ThrowArgumentNull(nameof(str));
            }
            if (other is null)
                ExceptionHelpers.ThrowArgumentNull(nameof(other));
            if (startIndex < 0 || startIndex > other.Length)
                ExceptionHelpers.ThrowArgumentOutOfRange(nameof(startIndex));
            // str must match other exactly from startIndex to its end: "lo" against "hello" at 3
            // needs 5 - 3 = 2 characters, then 'l' and 'o' compare equal. Two nulls count as
            // equal.
            if (str.Length != other.Length - startIndex)
                return false;
            for (var i = 0; i < str.Length; i++)
            {
                if (str[i] != other[startIndex++])
                    return false;
            }
            return true;
        }
    }
}
