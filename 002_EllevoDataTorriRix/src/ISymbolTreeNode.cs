using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A branch node of the server symbol trees (<see cref="SymbolTreeNodeBase"/> and its kinds).
    /// </summary>
    public interface ISymbolTreeNode : WithNodeAttributes, WithSynchronizationStatus
    {
        ISymbolTreeNode Parent { get; }
        string Name { get; }
        bool IsLoaded { get; }
        bool IsUserPermissioned { get; }
        void ChildrenAreNeeded();
    }
}
