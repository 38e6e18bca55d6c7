/*
 * Groups several SymbolSearchResult objects under one shared synchronization status.
 */
using System.Collections.Generic;

namespace Ellevo.Data
{
  public interface SymbolSearchResults : WithSynchronizationStatus
  {
    System.Collections.Generic.IEnumerable<Ellevo.Data.SymbolSearchResult> Results { get; }
  }
}
