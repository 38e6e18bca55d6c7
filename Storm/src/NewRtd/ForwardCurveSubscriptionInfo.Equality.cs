using System;

namespace Storm.NewRtd;

internal sealed partial class ForwardCurveSubscriptionInfo
{
    public bool Equals(ForwardCurveSubscriptionInfo other) =>
        other is not null
        && Symbol == other.Symbol
        && Type == other.Type
        && ForDate == other.ForDate
        && Equals(Version, other.Version)
        && Equals(Conversions, other.Conversions)
        && Equals(TimeZone, other.TimeZone)
        && AlwaysShowSettle == other.AlwaysShowSettle
        && Equals(IncludeEmptyTenors, other.IncludeEmptyTenors);
}
