using System;

namespace Ellevo.Data
{
  public interface WithParentId
  {
    // A super symbol of this symbol/formula. Typically used
    // with formulas in the original formula tree, but can also 
    // be used with symbols in the symbol tree.
    Nullable<QuadeRex.Suid> ParentId { get; }
  }
}
