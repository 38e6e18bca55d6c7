namespace Storm.Layout
{
    /// <summary>
    /// Represents formula that returns date parameter converted to local time zone
    /// </summary>
    public class GvLocalFormula : WithValue
    {
        public GvLocalFormula(WithValue underlyingDate)
        {
            DateParameter = underlyingDate;
        }

        public WithValue DateParameter { get; }

        public string Value => $"GvLocal({DateParameter.Value})";
    }
}
