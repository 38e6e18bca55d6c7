namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Told, in the listener's synchronization context, the children and state of a symbol tree node each time they change.
    /// </summary>
    public delegate void SymbolTreeNodeListener(ISymbolTreeNode[] childBranches, SymbolTreeLeaf[] childLeaves, SynchronizationStatus status, string errorMessage, bool isLoaded);
}
