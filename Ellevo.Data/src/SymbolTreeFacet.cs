/*
 * Connection facet exposing the root branch of the symbol tree.
 */
namespace Ellevo.Data
{
  public interface SymbolTreeFacet : MarketConnection
  {
    SymbolTreeBranch SymbolTreeRoot { get; }
  }
}
