using System;
using System.Globalization;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The test of a price alert on a quote: the alert's field is above its upper threshold or below its lower one.
    /// </summary>
    internal static class PriceAlertConditions
    {
        public static Func<Quote, bool> ToCondition(this PriceAlert alert)
        {
            return quote =>
            {
                var value = GetValue(quote, alert.Field);
                return value.HasValue
                    && (IsBeyond(quote, alert.Above, value.Value, 1) || IsBeyond(quote, alert.Below, value.Value, -1));
            };
        }

        /// <summary>
        /// Whether the value is past the threshold's level (a price, or another field of the quote) moved by its amount,
        /// upwards for <paramref name="direction"/> 1 and downwards for -1.
        /// </summary>
        private static bool IsBeyond(Quote quote, AlertThreshold threshold, double value, int direction)
        {
            if (threshold?.Value == null)
                return false;

            var level = threshold.Value.Match(price => (double?)price, field => GetValue(quote, field));
            if (!level.HasValue)
                return false;

            var amount = threshold.Amount == null ? 0
                : threshold.Amount.Type == PriceThresholdType.Relative ? Math.Abs(level.Value) * threshold.Amount.Value / 100
                : threshold.Amount.Value;
            var limit = level.Value + direction * amount;

            return direction > 0 ? value > limit : value < limit;
        }

        private static double? GetValue(Quote quote, Field field)
        {
            return field != null && quote.GetSlow(field) is IConvertible value
                ? value.ToDouble(CultureInfo.InvariantCulture)
                : (double?)null;
        }
    }
}
