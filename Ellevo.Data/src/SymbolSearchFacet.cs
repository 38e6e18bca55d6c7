/*
 * Offers three symbol lookups on a connection: SmartSymbolSearch with optional criteria (default
 * 0) and root folder (default null), ExactSymbolSearch wrapped in SynchronizedResult, and a tree
 * path lookup by symbol name.
 */
namespace Ellevo.Data
{
  public interface SymbolSearchFacet : MarketConnection
  {
    Ellevo.Data.SymbolSearchResult SmartSymbolSearch(string searchString, int criteria = 0, string searchRootFolder = null);
    Ellevo.Data.SynchronizedResult<Ellevo.Data.MarketSymbol> ExactSymbolSearch(string searchString);
    Ellevo.Data.SymbolTreePathQueryResult GetSymbolTreePath(string symbolName);
  }
}
