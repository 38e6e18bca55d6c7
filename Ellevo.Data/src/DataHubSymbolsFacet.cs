using System.Threading.Tasks;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Gets DataHub symbols.
    /// </summary>
    public interface DataHubSymbolsFacet : MarketConnection
    {
        /// <summary>
        /// Top level root of market symbols.
        /// This will throw an exception if symbols returned do not match the expectation (e.g. at top level, there is not exactly one object with path $dg).
        /// </summary>
        SymbolTreeBranch DataHubSymbolsTreeRoot { get; }

        /// <summary>
        /// Returns true if Hub is enabled based on a few possible factors to determine if user has permission and possibly the Data Hub has been offlined.
        /// </summary>
        SynchronizedResult<bool> IsDataHubEnabled { get; }

        /// <summary>
        /// Resolves search text to path
        /// </summary>
        DisposableLiveList<string> GetDataHubSymbolTreePath(string searchText);

        /// <summary>
        /// Hub UDS
        /// </summary>
        SynchronizedResult<ReadOnlyArray<UserDataSource>> GetUserDataSources();

        /// <summary>
        /// Creates cdh symbol.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        Task CreateSymbolAsync(NewCdhSymbolData data);

        /// <summary>
        /// Returns list of valid CDH symbol categories for current user permissioning set.
        /// </summary>
        SynchronizedResult<System.Collections.Generic.IEnumerable<CdhSymbolCategory>> GetSymbolCategories();
    }
}
