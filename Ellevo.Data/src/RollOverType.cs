using QuadeRex.Reflection;

namespace Ellevo.Data
{
    /// <summary>
    ///     This enum represents the types of continuous symbols.
    ///
    ///     Various families of indicators need to be able to treat
    ///     a day transition in the same or different manner based on
    ///     the need.  For that reason, the symbol type (not the indicator
    ///     type) is the one that describes the relationship between the
    ///     prices of day x, and the prices at day y as far as day distance
    ///     is concerned not to mention the way weekends and holidays are
    ///     treated.
    /// </summary>
    public enum RolloverType
    {
        /// <summary>
        ///     -Symbol is not continuous.  In other words, building the
        ///     continuous graph one day at the time will not taint
        ///     the data series.  Thus, the day distance between any
        ///     two days x and y on the chart does represent distance
        ///     between these two periods.
        /// </summary>
        [DisplayNameEx("none")]
        None,

        /// <summary>
        ///     Continuous symbol that rolls over at the same period
        ///     relative to expirations, such date - 3 days.
        ///
        ///     This information needs to be parsed, so the
        ///     IndicatorQuoteMetaData will take CSym.jsp returned
        ///     value, such as "rshsc_rshsc|ContinuousRollStub|25d":
        ///
        ///     [strSymbol]|[strRolloverSymbol]|[iDaysBeforeExpiration]d
        ///
        ///     and return appropriate value, or throw Exception if
        ///     content is messed up.
        ///
        ///     Time last traded uses the last historical date implied by
        ///     this rule, and not the last date from any other exchange
        ///     specific rule.  Intraday quoting treats this exactly the
        ///     same as .None' types.
        ///
        /// </summary>
        [DisplayNameEx("number of days")]
        NumberOfDays,

        /// <summary>
        ///     Rollover symbol is a completely different symbol
        ///
        ///     This rule kicks in when commodity x is made
        ///     so called continuous related to this symbol.
        ///
        ///     We are going to the second commodity in this case
        ///     to die die die
        ///
        ///     This stuf is tricky because is the commodity used
        ///     to roll over a given commodity already defining rollover
        ///     type .RolloverSymbol'?  In such a case, the chained
        ///     symbols will be RolloverSymbol type as well.  Sigh.
        ///
        ///     In any case, you start running this business as soon
        ///     as Time Last Traded is evaluated.  Since the resolved
        ///     commodity must always be fetched via explicit SendQeury
        ///     call to the server, it is risky using BerSpec serivce
        ///     since part of the reason this was done in asynchronous
        ///     manner is to speed up the process.  Again, as always,
        ///     someone will need to deal with symbol getting to the indicator
        ///     before it actually exists.
        ///
        ///     Sigh.
        ///
        ///     Since the pain point is startup, we could cache the
        ///     resolved rollover results on the disk like all other server
        ///     infos we got.
        ///
        ///     Time last traded uses the last historical date implied by
        ///     the related symbol, and not the last date from any other exchange
        ///     specific rule.  Intraday quoting of continuous roots that roll
        ///     to a different root symbol presently has the same behavior as .None'.
        ///
        /// </summary>
        [DisplayNameEx("other commodity")]
        RolloverSymbol,
    }
}
