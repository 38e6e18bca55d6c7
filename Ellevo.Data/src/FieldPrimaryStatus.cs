using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Based on what will be shown for this field in our main apps (Golden, RiskView), and how its behavior is different from its secondary statususes.
    /// Data Point: Displayed in a quote grid column (a "column" being the combination of Field and optional ContinuationType).
    /// Future forward curve: Data Point + Futures symbol (with security type, e.g. CS or FUT)
    /// Sorta-Forward: Data Point + Fwd Curve symbol (security type FCURVE)
    /// Tick: Symbol is "tick enabled" (i.e. it supports live tick snapshot and data subscriptions) + no continuation type (LEVEL1 or OFF).
    /// Intraday: Symbol is "intraday enabled" + no continuation type (LEVEL1 or OFF)
    /// </summary>
    [Flags]
    public enum FieldPrimaryStatus
    {
        None = 0x00,
        Tick = 0x01,
        Intraday = 0x02,
        Daily = 0x04,
        Curve = 0x08,
        All = 0x0F,
        Unknown = None,
        // Names callers give to the statuses above and their combinations.
        Active = All,
        Prices = Daily | Intraday | Tick,
        IntradayAndLiveUpdate = Intraday | Tick,
        QueryTick = Tick,
        QueryIntraday = Intraday,
        QueryDaily = Daily,
        ForwardCurve = Curve,
        ForwardCurveDaily = Curve | Daily,
        // Aggregations a field is primary for.
        Basic = 0x10,
        MidOnly = 0x20,
        OffPre = 0x40,
        Vwap = 0x80,
        SeasonalityAreaTotal = 0x100,
        TELETEXT = 0x200
    }
}
