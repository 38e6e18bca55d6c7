/*
 * Exposes a read-only array of symbol tree node attributes.
 */
using QuadeRex.Collections;

namespace Ellevo.Data
{
  public interface WithNodeAttributes
  {
    QuadeRex.Collections.ReadOnlyArray<Ellevo.Data.SymbolTreeNodeAttribute> NodeAttributes { get; }
  }
}
