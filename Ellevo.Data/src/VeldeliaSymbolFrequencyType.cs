namespace Ellevo.Data
{
    /// <summary>
    /// Specifies the basic frequency type of a symbol to the Veldelia service. This values will never be displayed to users.
    /// </summary>
    public enum VeldeliaSymbolFrequencyType
    {
        /// <summary>
        /// Specifies that a symbol is usually business dates only.
        /// </summary>
        Business = 3,

        /// <summary>
        /// Specifies that a symbol is usually calendar dates, including weekends.
        /// Note: deliberately not "calendar" to avoid ambiguity with CalendarSymbol.
        /// </summary>
        Daily = 4,

        /// <summary>
        /// Specifies that a symbol is usually weekly. Note that this Frequency is rarely used; instead, weekly frequency is specified via FrequencyDay.
        /// </summary>
        Weekly = 5,

        /// <summary>
        /// Specifies that a symbol is usually monthly.
        /// </summary>
        Monthly = 6,

        /// <summary>
        /// Specifies that a symbol is usually quarterly.
        /// </summary>
        Quarterly = 7,

        /// <summary>
        /// Specifies that a symbol is usually annual.
        /// </summary>
        Annual = 8,

        /// <summary>
        /// Specifies hourly intraday frequency.
        /// </summary>
        Hourly = 2,

        /// <summary>
        /// Specifies minutely intraday frequency.
        /// </summary>
        Minutely = 1,

        /// <summary>
        /// Specifies intraday frequency in bars of a fixed length.
        /// </summary>
        Intraday = 9,

        /// <summary>
        /// Specifies intraday frequency in a number of bars per session.
        /// </summary>
        IntradayByBarsInSession = 10,
        // Names callers give to the members above, and members of their own.
        CalendarDays = Daily,
        TradingDays = Business,
        Yearly = Annual,
        Hours = Hourly,
        Minutes = Minutely,
        DailyCandle = 11,
        Seconds = 12
    }
}
