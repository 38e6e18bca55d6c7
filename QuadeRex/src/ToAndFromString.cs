/*
 * Builds, once per type argument, a pair of compiled delegates that turn a T into a string and
 * back, using culture-invariant overloads where the type has them. The static constructor picks
 * the methods by reflection and compiles expression lambdas, so later calls go through plain
 * delegates.
 */
namespace QuadeRex
{
    using System;
    using System.Globalization;
    using System.Linq.Expressions;
    using System.Reflection;
    using QuadeRex.Diagnostics;

    public static class ToAndFromString<T>
    {
        static ToAndFromString()
        {
            if (typeof(T) == typeof(string))
            {
                // Identity mapping; Format on a null string throws NullReferenceException.
                Format = x => x.ToString();
                Parse = x => (T)(object)x;
                return;
            }

            if (typeof(T) == typeof(AnnualDate))
            {
                Format = x => x.ToString();
                var parameterExp = Expression.Parameter(typeof(string), "param");
                // ParseAnnualDate is private, hence the NonPublic flag in the lookup.
                var methodInfo = typeof(ToAndFromString<T>).GetMethod(nameof(ParseAnnualDate), BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                Parse = Expression.Lambda<Func<string, T>>(Expression.Call(methodInfo, parameterExp), parameterExp).Compile();
                return;
            }

            var formatParamExp = Expression.Parameter(typeof(T), "param");

            // For T = double this finds ToString(IFormatProvider), so 1.5 formats as "1.5" under
            // the invariant culture whatever the thread culture is.
            var toStringWithFormatProvider = typeof(T).GetMethod("ToString", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(IFormatProvider) }, null);

            if (toStringWithFormatProvider != null)
            {
                Format = Expression.Lambda<Func<T, string>>(Expression.Call(formatParamExp, toStringWithFormatProvider, Expression.Constant(CultureInfo.InvariantCulture)), formatParamExp).Compile();
            }
            else
            {
                var toStringWithoutFormatProvider = typeof(T).GetMethod("ToString", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { }, null);

                Format = Expression.Lambda<Func<T, string>>(Expression.Call(formatParamExp, toStringWithoutFormatProvider), formatParamExp).Compile();
            }

            var parseParamExp = Expression.Parameter(typeof(string), "param");

            // Lookup order is Parse(string, IFormatProvider) with the invariant culture, then
            // Parse(string), then Enum.Parse for enum types; the first match wins.
            var parseWithFormatProvider = typeof(T).GetMethod("Parse", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(string), typeof(IFormatProvider) }, null);

            if (parseWithFormatProvider != null)
            {
                Parse = Expression.Lambda<Func<string, T>>(Expression.Call(parseWithFormatProvider, parseParamExp, Expression.Constant(CultureInfo.InvariantCulture)), parseParamExp).Compile();
                return;
            }

            var parseWithoutFormatProvider = typeof(T).GetMethod("Parse", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(string) }, null);

            if (parseWithoutFormatProvider != null)
            {
                Parse = Expression.Lambda<Func<string, T>>(Expression.Call(parseWithoutFormatProvider, parseParamExp), parseParamExp).Compile();
                return;
            }

            if (typeof(Enum).IsAssignableFrom(typeof(T)))
            {
                var enumParse = typeof(Enum).GetMethod("Parse", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(Type), typeof(string) }, null);
                // Enum.Parse returns object, so Expression.Convert unboxes the result to T.
                Parse = Expression.Lambda<Func<string, T>>(Expression.Convert(Expression.Call(enumParse, Expression.Constant(typeof(T)), parseParamExp), typeof(T)), parseParamExp).Compile();
                return;
            }

            // If this throws, the runtime wraps it in TypeInitializationException and every later
            // use of ToAndFromString<T> for this T fails.
            ExceptionHelpers.Throw("No suitable parse method found for type " + typeof(T).Name);
        }

        private static AnnualDate ParseAnnualDate(string s)
        {
            // Parses with the invariant culture and no date styles; on failure the format
            // exception helper is called.
            var success = AnnualDate.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result);
            if (success)
            {
                return result;
            }
            ExceptionHelpers.ThrowFormat("Input string was not in correct format.");
            return default;
        }

        public static readonly Func<T, string> Format;

        public static readonly Func<string, T> Parse;
    }
}
