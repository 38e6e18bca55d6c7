/*
 * Supplies one culture-invariant string conversion per supported scalar type.
 * ExpressionToParameters and TableValueSerializer both discover these overloads by reflection
 * (public static methods named Format with exactly one parameter), so the set of overloads here is
 * what decides which types can be sent as query values or table columns. Adding such an overload
 * makes its type usable in both places.
 */
using System;
using System.Globalization;
using QuadeRex;

namespace Ellevo.Connectivity.AvalancheClient
{
    internal static class Formatters
    {
        /// <summary>
        /// Characters and strings need no culture handling; a string passes through unchanged.
        /// </summary>
        public static string Format(char x)
        {
            return x.ToString();
        }
        public static string Format(string x)
        {
            return x;
        }
        public static string Format(bool x)
        {
            // The invariant form of a bool is "True" or "False".
            return x.ToString(CultureInfo.InvariantCulture);
        }
        public static string Format(byte x)
        {
            return x.ToString(CultureInfo.InvariantCulture);
        }
        public static string Format(short x)
        {
            return x.ToString(CultureInfo.InvariantCulture);
        }
        public static string Format(int x)
        {
            return x.ToString(CultureInfo.InvariantCulture);
        }
        public static string Format(long x)
        {
            return x.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator whatever the current thread
        /// culture is.
        /// </summary>
        public static string Format(float x)
        {
            return x.ToString(CultureInfo.InvariantCulture);
        }
        public static string Format(double x)
        {
            return x.ToString(CultureInfo.InvariantCulture);
        }
        public static string Format(decimal x)
        {
            return x.ToString(CultureInfo.InvariantCulture);
        }
        public static string Format(DateTime x)
        {
            // "s" is the sortable ISO 8601 pattern, with no fractional seconds and no offset.
            return x.ToString("s", CultureInfo.InvariantCulture);
        }
        public static string Format(TimeSpan x)
        {
            // "c" is the invariant constant TimeSpan format, [-][d.]hh:mm:ss[.fffffff].
            return x.ToString("c", CultureInfo.InvariantCulture);
        }
        public static string Format(DateTimeOffset x)
        {
            return x.ToString(CultureInfo.InvariantCulture);
        }
        public static string Format(Guid x)
        {
            // A null format gives the default "D" form of 32 hex digits in hyphenated groups.
            return x.ToString(null, CultureInfo.InvariantCulture);
        }
        public static string Format(Suid x)
        {
            return x.ToString();
        }
        public static string Format(Date d)
        {
            return d.ToString(CultureInfo.InvariantCulture);
        }
        public static string Format(TimeOfDay t)
        {
            return t.ToString(CultureInfo.InvariantCulture);
        }
    }
}
