/*
 * Turns integers and strings into members of the enum type T. The string overloads all end in the
 * three-argument FromValue, which returns the caller's default on null, empty or unmatched input,
 * or in Parse, which throws instead. TryParse first tries an exact, case-sensitive name and then
 * scans every name, ignoring case when asked.
 */
using System;
using System.Linq;

namespace Storm.Ui.VeldeliaConversion
{
    public sealed class Enum<T> where T : Enum
    {
        public static T Convert(int value)
        {
			// Unboxing the boxed int succeeds only when T's underlying type is int; the long
			// overload uses Enum.ToObject, which accepts any underlying type.
			return (T)(Object)value;
        }

        public static T Convert(long value)
        {
			return (T)System.Enum.ToObject(typeof(T), value);
        }

        public static T FromValue(string value)
        {
            return FromValue(value, true);
        }

        public static T FromValue(string value, bool ignoreCase)
        {
            return FromValue(value, ignoreCase, default(T));
        }

        public static T FromValue(string value, T @default)
        {
            return FromValue(value, true, @default);
        }

        public static T FromValue(string value, bool ignoreCase, T @default)
        {
            // The null/empty check runs first so TryParse never receives null.
            return string.IsNullOrEmpty(value) || !TryParse(value, ignoreCase, out var result)
                ? @default
                : result;
        }

        public static T Parse(string value)
        {
            return Parse(value, true);
        }

        public static T Parse(string value, bool ignoreCase)
        {
            return (T) System.Enum.Parse(typeof(T), value, ignoreCase);
        }

        public static bool TryParse(string value, out T result)
        {
            return TryParse(value, true, out result);
        }
        public static bool TryParse(string value, bool ignoreCase, out T result)
        {
            // A string passed to IsDefined matches names only, so "1" falls through here and in
            // the name scan below, and returns false.
            if (System.Enum.IsDefined(typeof(T), value))
            {
                result = (T)System.Enum.Parse(typeof(T), value);
                return true;
            }

            // For example, "red" matches the name "Red" when ignoreCase is true.
            string parsedValue = System.Enum.GetNames(typeof(T))
                .FirstOrDefault(p => string.Compare(p, value, ignoreCase) == 0);

            if (parsedValue != null)
            {
                result = (T)System.Enum.Parse(typeof(T), parsedValue);
                return true;
            }

            result = default(T);
            return false;
        }
    }
}
