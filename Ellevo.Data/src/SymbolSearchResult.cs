/*
 * Disposable outcome of one search, pairing the searched string with matching symbols and sync
 * status.
 */
using System.Collections.Generic;

namespace Ellevo.Data
{
  public interface SymbolSearchResult : WithSynchronizationStatus, System.IDisposable
  {
    string SearchString { get; }
    System.Collections.Generic.IEnumerable<Ellevo.Data.MarketSymbol> Results { get; }
  }
}
