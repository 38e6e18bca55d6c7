namespace Ellevo.Data
{
    /// <summary>
    /// Data hub folder as a branch of the symbol tree.
    /// </summary>
    public interface DataHubSymbolTreeBranch : SymbolTreeBranch, WithId, WithParentId, WithNamespace, WithDescription
    {
        string BareName { get; }
    }
}
