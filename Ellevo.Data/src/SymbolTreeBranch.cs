/*
 * Folder node of the symbol tree that links up through Parent and down through child branches and
 * leaves, reports IsLoaded, and can gather leaves from deeper levels into a disposable live list
 * within optional depth and count limits.
 */
using System.Collections.Generic;

namespace Ellevo.Data
{
  public interface SymbolTreeBranch : SymbolTreeBranchItem, WithNodeAttributes, WithTableSupported, WithUdfProperties, WithOriginalId, WithSynchronizationStatus, UserPermissioning, CopyrightItem
  {
    SymbolTreeBranch Parent { get; }
    System.Collections.Generic.IEnumerable<SymbolTreeBranch> ChildBranches { get; }
    System.Collections.Generic.IEnumerable<SymbolTreeLeaf> ChildLeaves { get; }
    DisposableLiveList<SymbolTreeLeaf> GetChildLeavesRecursive(int? depthLimit, int? countLimit);
    bool IsLoaded { get; }
  }
}
