using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides available data providers.
    /// </summary>
    public interface DataProvidersFacet : MarketConnection
    {
        /// <summary>
        /// List of all enabled data providers.
        /// </summary>
        LiveMap<string, DataProvider> EnabledDataProviders { get; }

        /// <summary>
        /// List of all data providers, enabled or not.
        /// </summary>
        LiveMap<string, DataProvider> AllDataProviders { get; }

        /// <summary>
        /// Returns data providers indexer. 
        /// </summary>
        IDataProvidersIndexer GetDataProvidersIndexer();
    }
}
