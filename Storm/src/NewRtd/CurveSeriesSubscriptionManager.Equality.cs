namespace Storm.NewRtd;

public partial class CurveSeriesSubscriptionManager
{
    private sealed partial class CurveSeriesKey
    {
        public bool Equals(CurveSeriesKey other) =>
            other is not null
            && Symbol == other.Symbol
            && ValueType == other.ValueType
            && CurveDate == other.CurveDate
            && Equals(CurveVersion, other.CurveVersion)
            && Equals(TimeZone, other.TimeZone);
    }
}
