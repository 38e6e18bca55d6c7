namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A branch node of the server symbol trees (<see cref="SymbolTreeNodeBase"/> and its kinds). It loads its
    /// children when they are needed and tells its listeners of them; <see cref="PerThreadSymbolTreeBranch"/>
    /// shows it to callers.
    /// </summary>
    public interface ISymbolTreeNode : SymbolTreeBranchItem, WithSynchronizationStatus, UserPermissioning, CopyrightItem
    {
        ISymbolTreeNode Parent { get; }
        bool IsLoaded { get; }
        void ChildrenAreNeeded();
        DisposableLiveList<SymbolTreeLeaf> GetChildLeavesRecursive(int? depthLimit = null, int? countLimit = null);
        event SymbolTreeNodeListener Listener;
    }
}
