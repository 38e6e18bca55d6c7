using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using QuadeRex.Diagnostics;

namespace QuadeRex.Text
{
    /// <summary>
    /// Provides a number of extension methods for <see cref="String"/> and related types.
    /// </summary>
    public static class StringExtensions
    {
        const string __singleQuote = "\"";
        const string __doubleQuote = "\"\"";

        static readonly Regex __splitCamelCase = new(@"(?<=[a-z])(?=[A-Z])");

        public static string ToStringSafe<T>(this T obj, string nullValue = null)
            => obj != null ? obj.ToString() ?? nullValue : nullValue;

        /// <summary>
        /// Returns a value indicating whether a given string contains any whitespace characters.
        /// </summary>
        /// <param name="s">The string to evaluate.</param>
        /// <returns><see langword="true"/> if <paramref name="s"/> contains any whitespace character; otherwise, <see langword="false"/>. This method also returns <see langword="false"/> if <paramref name="s"/> is empty or <see langword="null"/>.</returns>
        public static bool ContainsAnyWhiteSpaceCharacter(this string s)
        {
            if (s is null)
                return false;
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsWhiteSpace(s[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a value indicating whether a given string contains any non-whitespace characters.
        /// </summary>
        /// <param name="s">The string to evaluate.</param>
        /// <returns><see langword="true"/> if <paramref name="s"/> contains any non-whitespace character; otherwise, <see langword="false"/>. This method also returns <see langword="false"/> if <paramref name="s"/> is empty or <see langword="null"/>.</returns>
        public static bool ContainsAnyNonWhiteSpaceCharacter(this string s)
        {
            if (s is null)
                return false;
            for (int i = 0; i < s.Length; i++)
            {
                if (!char.IsWhiteSpace(s[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the same string if a indicates a non-empty string, <see langword="null"/> otherwise.
        /// </summary>
        /// <param name="s">The string to check.</param>
        /// <returns>Original string or <see langword="null"/>.</returns>
        public static string NullIfEmpty(this string s)
            => !string.IsNullOrEmpty(s) ? s : null;

        /// <summary>
        /// Returns the same string if a indicates a non-whitespace string, <see langword="null"/> otherwise.
        /// </summary>
        /// <param name="s">The string to check.</param>
        /// <returns>Original string or <see langword="null"/>.</returns>
        public static string NullIfWhiteSpace(this string s)
            => !string.IsNullOrWhiteSpace(s) ? s : null;

        public static string ThrowIfNull(this string s, Exception e = null)
        {
            if (s == null) throw e ?? new ArgumentNullException(nameof(s), "String null value check failed.");
            return s;
        }

        public static string ThrowIfNullOrEmpty(this string s, Exception e = null)
        {
            if (string.IsNullOrEmpty(s)) throw e ?? new ArgumentNullException(nameof(s), "String null-or-empty value check failed.");
            return s;
        }

        public static bool CaseInsensitiveEquals(this string s, string str) => string.Equals(s, str, StringComparison.OrdinalIgnoreCase);

        [Obsolete("This method is deprecated by introduction of the null propagating operator. Use \"?.Trim()\" call instead.")]
        public static string TrimSafe(this string s) => s?.Trim();

        public static string InternSafe(this string s) => s is not null ? string.Intern(s) : null;

        // See http://stackoverflow.com/questions/444798.

        public static bool ContainsSubstring(this string str, string value)
            => value != null && str?.IndexOf(value) >= 0;
        public static bool ContainsSubstring(this string str, string value, StringComparison comparisonType)
            => value != null && str?.IndexOf(value, comparisonType) >= 0;
        public static bool ContainsSubstring(this string str, string value, int startIndex, StringComparison comparisonType)
            => value != null && str?.IndexOf(value, startIndex, comparisonType) >= 0;
        public static bool ContainsSubstring(this string str, string value, CompareInfo compareInfo, CompareOptions compareOptions = CompareOptions.None)
            => str != null && value != null && compareInfo.IndexOf(str, value, compareOptions) >= 0;

        // a.k.a. 'word boundary' aware contains substring.

        public static bool ContainsWholeWord(this string str, string word, CompareInfo compareInfo, CompareOptions compareOptions = CompareOptions.None)
        {
            ExceptionHelpers.ThrowIfNull(compareInfo, nameof(compareInfo));
            if (str == null || word == null || str.Length < word.Length)
                return false;
            var startIndex = 0;
            while (startIndex < str.Length)
            {
                var index = compareInfo.IndexOf(str, word, startIndex, compareOptions);
                if (index < 0)
                    break;
                if (index == 0 || !char.IsLetterOrDigit(str[index - 1]))
                {
                    // Found potential result, see if it ends at the correct boundary.
                    var end = index + word.Length;
                    if (end >= str.Length)
                        return end == str.Length;
                    if (!char.IsLetterOrDigit(str[end]))
                        return true;
                }
                startIndex = index + 1;
            }
            return false;
        }

        // Invariant sugar.

        public static bool CaseInsensitiveStartsWith(this string str, string value)
            => value != null && str?.StartsWith(value, StringComparison.OrdinalIgnoreCase) == true;
        public static bool CaseInsensitiveContainsSubstring(this string str, string value)
            => str.ContainsSubstring(value, StringComparison.OrdinalIgnoreCase);
        public static bool CaseInsensitiveContainsSubstring(this string str, string value, int startIndex)
            => str.ContainsSubstring(value, startIndex, StringComparison.OrdinalIgnoreCase);

        public static string RemoveNewLineCharacters(this string str, char replacementChar = ' ')
            => TextUtilities.Flatten(str, replacementChar.ToString());

        public static bool Equals(this string str, string value, int startIndex, int length, bool requireExactLengthMatch = true)
        {
            ExceptionHelpers.ThrowIfNegative(startIndex, nameof(startIndex));
            ExceptionHelpers.ThrowIfNegative(length, nameof(length));
            if (str is null)
                return value is null;
            if (value is null)
                return false;
            var i = startIndex;
            var e = Math.Min(value.Length, startIndex + length);
            for (var j = 0; j < str.Length; j++)
            {
                if (i >= e)
                    return !requireExactLengthMatch || i - startIndex == length;
                if (!str[j].Equals(value[i]))
                    return false;
                i++;
            }
            return !requireExactLengthMatch || i - startIndex == length;
        }

        public static IEnumerable<string> SplitCamelCase(this string s) => __splitCamelCase.Split(s);
        public static string Enquote(this string s) => __singleQuote + s + __singleQuote;
        public static string Unquote(this string s) => !IsQuoted(s) ? s : s.Substring(1, s.Length - 2);
        public static string Escape(this string s) => s.Replace(__singleQuote, __doubleQuote);
        public static string Unescape(this string s) => s.Replace(__doubleQuote, __singleQuote);
        static bool IsQuoted(this string s) => s.StartsWith(__singleQuote) && s.EndsWith(__singleQuote) && s.Length > 1;
    }
}
