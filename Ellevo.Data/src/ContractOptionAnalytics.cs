namespace Ellevo.Data
{
    /// <summary>
    /// Contract option analytics
    /// </summary>
    public interface ContractOptionAnalytics : IPriceFormattable
    {
        /// <summary>
        /// Name of the option price symbol, e.g. CLK0C1.5Y
        /// </summary>
        string PriceSymbol { get; }

        /// <summary>
        /// Aka "A0", "A1", ..., "At-The-Money", ..., "An", used for navigating a list of options
        /// </summary>
        int? AtmIndex { get; }

        /// <summary>
        /// Call or Put
        /// </summary>
        CallPut? CallPut { get; }

        /// <summary>
        /// Strike price
        /// </summary>
        double? Strike { get; }

        /// <summary>
        /// VE option delta
        /// </summary>
        double? Delta { get; }

        /// <summary>
        /// VE option gamma
        /// </summary>
        double? Gamma { get; }

        /// <summary>
        /// VE option rho
        /// </summary>
        double? Rho { get; }

        /// <summary>
        /// VE option theta
        /// </summary>
        double? Theta { get; }

        /// <summary>
        /// VE option vega
        /// </summary>
        double? Vega { get; }

        /// <summary>
        /// Implied volatility
        /// </summary>
        double? ImpVol { get; }

        /// <summary>
        /// Theoretical value of the option
        /// </summary>
        double? TheoVal { get; }

        /// <summary>
        /// Last traded price of the option
        /// </summary>
        double? Last { get; }

        /// <summary>
        /// Bid price of the option
        /// </summary>
        double? Bid { get; }

        /// <summary>
        /// Ask price of the option
        /// </summary>
        double? Ask { get; }

        /// <summary>
        /// Settle price of the option, if supplied
        /// </summary>
        double? Settle { get; }

        /// <summary>
        /// Official close price of the option, if supplied
        /// </summary>
        double? Close { get; }

        /// <summary>
        /// Last traded price, or one of: Bid, Ask, Settle, Close
        /// </summary>
        double? MostRecent { get; }

        /// <summary>
        /// Total volume
        /// </summary>
        long? Volume { get; }

        /// <summary>
        /// Total open interest
        /// </summary>
        long? OpenInterest { get; }
    }
}
