/*
 * A threshold amount that is either absolute or relative (a percentage), with culture-aware
 * formatting and parsing. A trailing "%" marks relative amounts, so output round-trips: Relative 5
 * prints "5%", and parsing "5%" gives Relative 5 again.
 */
using System;
using System.Globalization;

namespace Ellevo.Data
{
    public class ThresholdAmount
    {
        public ThresholdAmount(double value, PriceThresholdType type)
        {
            Value = value;
            Type = type;
        }

        public string ToString(CultureInfo cultureInfo)
        {
            switch (Type)
            {
                case PriceThresholdType.Absolute:
                    return Value.ToString(cultureInfo);
                case PriceThresholdType.Relative:
                    // Example: a relative value of 2.5 under the invariant culture prints "2.5%".
                    return string.Format(cultureInfo, "{0}{1}", Value, "%");
                // Reached only for a type value outside Absolute and Relative.
                default: throw new ArgumentException("Invalid PriceThresholdType");
            }
        }

        public static bool TryParse(string s, CultureInfo cultureInfo, out ThresholdAmount? result)
        {
            var str = s;
            var type = PriceThresholdType.Absolute;
            // The culture-aware, case-insensitive suffix check strips only one trailing "%".
            if (s.EndsWith("%", true, cultureInfo))
            {
                str = s.Substring(0, s.Length - 1);
                type = PriceThresholdType.Relative;
            }
            // NumberStyles.Any accepts surrounding whitespace, signs, group separators, a currency
            // symbol and exponents. For example "-1.5%" gives Relative -1.5. A lone "%" leaves an
            // empty string, which fails to parse.
            if (double.TryParse(str, System.Globalization.NumberStyles.Any, cultureInfo, out double value))
            {
                result = new ThresholdAmount(value, type);
                return true;
            }
            result = null;
            return false;
        }

        public double Value { get; private set; }
        public PriceThresholdType Type { get; private set; }
        public override string ToString() => ToString(System.Globalization.CultureInfo.CurrentCulture);
        public override bool Equals(object? obj) => Equals(obj as ThresholdAmount);

        public bool Equals(ThresholdAmount? other)
            => other != null
            && (Value, Type) == (other.Value, other.Type);

        public override int GetHashCode()
            => QuadeRex.HashCodeUtils.Combine(Value, Type);
    }
}
