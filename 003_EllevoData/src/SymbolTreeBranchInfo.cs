namespace Ellevo.Data
{
    /// <summary>
    /// Folder of a symbol tree as the server describes it.
    /// </summary>
    public interface SymbolTreeBranchInfo : WithId, WithParentId, WithDescription
    {
        string Name { get; }
    }
}
