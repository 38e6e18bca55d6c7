/*
 * Holds the queried symbol name and the tree folders returned, with sync status.
 */
using System.Collections.Generic;

namespace Ellevo.Data
{
  public interface SymbolTreePathQueryResult : WithSynchronizationStatus
  {
    string SymbolName { get; }
    System.Collections.Generic.IEnumerable<Ellevo.Data.SymbolTreeFolder> Paths { get; }
  }
}
