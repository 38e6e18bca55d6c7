using System;
using System.Globalization;

namespace QuadeRex.Text
{
    /// <summary>
    /// Provides a bunch of static helpers for string parsing.
    /// </summary>
    public static class ParsingHelpers
    {
        /// <summary>
        /// Attempts to interpret a given string in an invariant manner as an <see cref="int"/> primitive and returns the result.
        /// </summary>
        /// <param name="intStr">String to parse.</param>
        /// <returns>Parsed value or <see langword="null"/> if input string is <see langword="null"/> or does not represent a valid value.</returns>
        public static int? TryParseInvariantIntString(this string intStr)
         => intStr != null && int.TryParse(intStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : (int?)null;

        /// <summary>
        /// Attempts to interpret a given string in an invariant manner as a <see cref="long"/> primitive and returns the result.
        /// </summary>
        /// <param name="longStr">String to parse.</param>
        /// <returns>Parsed value or <see langword="null"/> if input string is <see langword="null"/> or does not represent a valid value.</returns>
        public static long? TryParseInvariantLongString(this string longStr)
         => longStr != null && long.TryParse(longStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : (long?)null;

        /// <summary>
        /// Attempts to interpret a given string in an invariant manner as a <see cref="double"/> primitive and returns the result.
        /// </summary>
        /// <param name="doubleStr">String to parse.</param>
        /// <returns>Parsed value or <see langword="null"/> if input string is <see langword="null"/> or does not represent a valid value.</returns>
        public static double? TryParseInvariantDoubleString(this string doubleStr)
         => doubleStr != null && double.TryParse(doubleStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result
            : (double?)null;

        /// <summary>
        /// Attempts to exaclty interpret a given string as a <see cref="Guid"/> structure using a given format string and returns the result.
        /// </summary>
        /// <param name="guidStr">String to parse.</param>
        /// <param name="guidFormatString">Format string used to parse.</param>
        /// <returns>Parsed value or <see langword="null"/> if input string is <see langword="null"/> or does not represent a valid value.</returns>
        public static Guid? TryParseExactGuidString(this string guidStr, string guidFormatString)
         => guidStr != null && Guid.TryParseExact(guidStr, guidFormatString, out var result)
            ? result
            : (Guid?)null;

        public static bool? TryParseInvariantBoolString(this string boolStr, bool relaxedParse = false)
        {
            bool IsYes(string s)
            {
                return s.Length == 1? 
                    (s[0] is 'Y' or 'y') : 
                    StringComparer.OrdinalIgnoreCase.Equals("yes", s);
            }
            bool IsNo(string s)
            {
                return s.Length == 1? 
                    (s[0] is 'N' or 'n') : 
                    StringComparer.OrdinalIgnoreCase.Equals("no", s);
            }
            if (string.IsNullOrEmpty(boolStr))
                return null;
            if (StringComparer.OrdinalIgnoreCase.Equals(boolStr, bool.TrueString) || (relaxedParse && IsYes(boolStr)))
                return true;
            if (StringComparer.OrdinalIgnoreCase.Equals(boolStr, bool.FalseString) || (relaxedParse && IsNo(boolStr)))
                return false;
            return int.TryParse(boolStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intResult)
                ? intResult != 0
                : (bool?)null;
        }

        public static DateTime? TryParseInvariantDateTimeString(this string dateTimeStr)
         => dateTimeStr != null && DateTime.TryParse(dateTimeStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
            ? result
            : (DateTime?)null;

        public static DateTime? TryParseInvariantDateTimeUtcString(this string dateTimeStr)
         => dateTimeStr != null && DateTime.TryParse(dateTimeStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal, out var result)
            ? result
            : (DateTime?)null;

        public static T? TryParseEnumString<T>(this string enumStr, bool ignoreCase) where T: struct
        => enumStr != null && Enum.TryParse<T>(enumStr, ignoreCase, out var result)
           ? result
           : (T?)null;

        public static Version TryParseVersionString(this string versionStr)
            => versionStr != null && Version.TryParse(versionStr, out var result)
               ? result
               : null;
    }
}
