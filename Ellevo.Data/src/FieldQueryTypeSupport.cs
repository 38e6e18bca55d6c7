using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Field support for an xml query type. Used only internally by <see cref="Mv.Data.FieldSpec"/>.
    /// </summary>
    [Flags]
    public enum FieldQueryTypeSupport
    {
        None = 0,
        Quote = 0x1 << 0,
        Daily = 0x1 << 1,
        Intraday = 0x1 << 2,
        Tick = 0x1 << 3,
        Curve = 0x1 << 4,
        All = 0x1F,
        ForwardCurve = Curve,
        RequestLine = 0x1 << 5,
        // Names callers give to the query types above and their combinations.
        Quotes = Quote,
        Query = Quote,
        Snapshot = Quote,
        SymbolicInformation = Quote,
        PerTickTimeAndSales = Tick,
        StaticGraph = Daily,
        DailyIntraday = Daily | Intraday,
        DailyIntradayTick = Daily | Intraday | Tick,
        DailyIntradayCurve = Daily | Intraday | Curve,
        DailyTick = Daily | Tick,
        DailyTickCurve = Daily | Tick | Curve,
        // How a series answers queries of its fields.
        LiveCollectionSupported = 0x1 << 6,
        OneTimeCollectionSupported = 0x1 << 7,
        LiveSimpleSupported = 0x1 << 8,
        Slow = 0x1 << 9,
        Boxed = 0x1 << 10,
        // Aggregations a field serves.
        Basic = 0x1 << 11,
        MidOnly = 0x1 << 12,
        OffPre = 0x1 << 13,
        Vwap = 0x1 << 14,
    }
}
