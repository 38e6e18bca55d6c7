using System;
using QuadeRex;

namespace Ellevo.Data
{
  // SUID type Id, can also be Nullable for use as parent node Id
  public interface WithStringParentId
  {
    // Suid of the parent node
    Nullable<QuadeRex.Suid> ParentId { get; }
  }
}
