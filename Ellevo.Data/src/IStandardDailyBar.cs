/*
 * Mutable daily bar: nullable prices, volume, open interest and weight, keyed by trade date.
 */
using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Standard daily bar
    /// </summary>
    public interface IStandardDailyBar : IWithTradeDate
    {
        bool ClearValues { set; }
        /// <summary>
        /// Hides the get-only IWithTradeDate.TradeDate with a settable one.
        /// </summary>
        new DateTime? TradeDate { get; set; }
        double? Open { get; set; }
        double? High { get; set; }
        double? Low { get; set; }
        double? Close { get; set; }
        long? OpenInterest { get; set; }
        long? Volume { get; set; }
        double? Weight { get; set; }
    }
}
