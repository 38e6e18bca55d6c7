namespace Storm {
    public partial class ForwardCurveFormula {
        /// <summary>
        /// True when <paramref name="other"/> asks for the same curve but maybe of another curve date.
        /// </summary>
        public bool EqualsWithoutCurveDate(ForwardCurveFormula other) {
            return other is not null
                && Symbol == other.Symbol
                && Field == other.Field
                && Equals(CurveVersion, other.CurveVersion)
                && Equals(Conversions, other.Conversions)
                && ValueType == other.ValueType
                && Session == other.Session
                && IsStatic == other.IsStatic
                && IncludeEmptyTenors == other.IncludeEmptyTenors;
        }
    }
}
