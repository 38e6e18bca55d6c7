using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides exchanges info for Veldelia exchanges. 
    /// </summary>
    public interface ExchangesFacet : MarketConnection
    {
        /// <summary>
        /// List of all permissioned exchanges.
        /// </summary>
        LiveMap<string, Exchange> EnabledExchanges { get; }

        /// <summary>
        /// List of all exchanges regardless of permissioning.
        /// </summary>
        LiveMap<string, Exchange> AllExchanges { get; }

        /// <summary>
        /// Returns exchanges indexer.
        /// </summary>
        ExchangesIndexer GetIndexer();
    }
}
