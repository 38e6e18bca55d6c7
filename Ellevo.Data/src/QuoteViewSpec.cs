using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    ///     Represents a function that specifies new quote view requirements
    /// </summary>
    public interface QuoteViewSpec : TabularViewSpec<QuoteViewColumnSpec>
    {
        ReadOnlyArray<FieldSpec> FieldSpecs { get; }
    }

    /// <summary>
    /// Column of a quote view
    /// </summary>
    public interface QuoteViewColumnSpec : TabularViewColumnSpec
    {
        ReadOnlyArray<ColumnGroup> Groups { get; }
        bool IsPrimary { get; }
        string[] FieldKeys { get; }
        string SerializationName { get; }
    }

    /// <summary>
    /// Names of the derived quote view columns
    /// </summary>
    public static class QuoteViewDerivationNames
    {
        public const string SignIndicator = "SIGNINDICATOR";
        public const string TickIndicator = "TICKINDICATOR";
    }
}
