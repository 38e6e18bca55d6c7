/*
 * Declares the concrete, sealed branch reference type; all construction arguments pass unchanged
 * to HierarchicalCollection.BranchReferenceImpl.
 */
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class BranchReference
        : HierarchicalCollection.BranchReferenceImpl
    {
        public BranchReference(HierarchicalCollection owner, int depth, SymbolTreeBranch branch, string path)
            : base(owner, depth, branch, path)
        {
        }
    }
}
