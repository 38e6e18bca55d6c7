using QuadeRex;

namespace Storm {
    public partial class CurveSeriesHeaderFormula {
        public bool Equals(CurveSeriesHeaderFormula other) {
            return other is not null
                && Symbol == other.Symbol
                && Equals(CurveDate, other.CurveDate)
                && AppliedCurveDate == other.AppliedCurveDate
                && Equals(CurveVersion, other.CurveVersion)
                && Ordinal == other.Ordinal
                && Field == other.Field
                && OutputParts == other.OutputParts
                && ValueType == other.ValueType
                && Equals(Frequency, other.Frequency)
                && Equals(RescaleParam, other.RescaleParam)
                && Equals(Conversions, other.Conversions)
                && Equals(TimeZone, other.TimeZone)
                && LastUpdateTime == other.LastUpdateTime;
        }

        public override bool Equals(object obj) {
            return obj is CurveSeriesHeaderFormula other && Equals(other);
        }

        public override int GetHashCode() {
            return HashCodeUtils.Combine(Symbol.GetHashCode(), CurveDate.GetHashCode(), Ordinal, Field.GetHashCodeSafe(), ValueType.GetHashCode());
        }
    }
}
