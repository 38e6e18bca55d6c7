/*
 * Common base of tree branches: a name plus sets of exchanges, security types and data providers,
 * alongside node attributes and formula properties.
 */
using System.Collections.Generic;

namespace Ellevo.Data
{
  public interface SymbolTreeBranchItem : WithNodeAttributes, WithTableSupported, WithUdfProperties, WithOriginalId
  {
    string Name { get; }
    HashSet<string> Exchanges { get; }
    HashSet<string> SecurityTypes { get; }
    HashSet<string> DataProviders { get; }
  }
}
