using QuadeRex.Diagnostics;

namespace Storm.Layout
{
    /// <summary>
    /// Represents formula that returns date parameter converted to publisher time zone
    /// </summary>
    public class GvPublisherFormula : WithValue
    {
        public GvPublisherFormula(string symbol, WithValue underlyingDate)
        {
            ExceptionHelpers.ThrowIfNull(underlyingDate, nameof(underlyingDate));

            Symbol = symbol;
            DateParameter = underlyingDate;
        }

        public string Symbol { get; }

        public WithValue DateParameter { get; }

        public string Value => $"GvPublisher(\"{Symbol}\", {DateParameter.Value})";
    }
}
