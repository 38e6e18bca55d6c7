namespace Storm {
    public partial class CurveSeriesFormula {
        /// <summary>
        /// True when <paramref name="other"/> asks for the same series but maybe of another curve date.
        /// </summary>
        public bool EqualsWithoutCurveDate(CurveSeriesFormula other) {
            return other is not null
                && Symbol == other.Symbol
                && FieldName == other.FieldName
                && Equals(Frequency, other.Frequency)
                && Equals(CurveVersion, other.CurveVersion)
                && ValueType == other.ValueType
                && Equals(RescaleParam, other.RescaleParam)
                && Equals(Conversions, other.Conversions);
        }
    }
}
