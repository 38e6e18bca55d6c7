using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Acquires solutions.
    /// </summary>
    public interface DynamicQuoteFacet : MarketConnection
    {
        /// <summary>
        /// Returns quote data.
        /// </summary>
        /// <param name="symbolEntity"></param>
        /// <returns></returns>
        Quote GetQuote(SymbolEntity symbolEntity);

        /// <summary>
        /// Default columns.
        /// </summary>
        ReadOnlyArray<QuoteViewColumnSpec> DefaultColumns { get; }
    }
}
