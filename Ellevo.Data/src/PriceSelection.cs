using QuadeRex.Reflection;

namespace Ellevo.Data
{
    /// <summary>
    /// Represent the different price used for analytics computing (implicit volatility, greeks, ...)
    /// </summary>
    public enum PriceSelection
    {
        /// <summary>
        /// Last trade price
        /// </summary>
        [DisplayNameEx("Last", "Last trade price")]
        Last,
        /// <summary>
        /// Best Bid price
        /// </summary>
        [DisplayNameEx("Bid", "Best Bid price")]
        Bid,
        /// <summary>
        /// Best Offer price
        /// </summary>
        [DisplayNameEx("Ask", "Best Ask price")]
        Ask,
        /// <summary>
        /// Arithmetic middle between best Bid and Ask price
        /// </summary>
        [DisplayNameEx("Mid", "Arithmetic middle between best Bid and Ask price")]
        Mid,
        /// <summary>
        /// Settlement price
        /// </summary>
        [DisplayNameEx("Settle", "Settlement price")]
        Settle,
        /// <summary>
        /// Closing price
        /// </summary>
        [DisplayNameEx("Close", "Closing price")]
        Close,
        /// <summary>
        /// Most recent price value
        /// </summary>
        [DisplayNameEx("Most Recent Value", "Most recent price value")]
        MostRecent,
        /// <summary>
        /// The price used when none is chosen: the last trade price
        /// </summary>
        [DisplayNameEx("Last", "Last trade price")]
        Default = Last,
    }
}
