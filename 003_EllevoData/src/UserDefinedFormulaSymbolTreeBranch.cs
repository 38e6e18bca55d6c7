namespace Ellevo.Data
{
    /// <summary>
    /// Folder of the user defined formula tree as a branch of the symbol tree.
    /// </summary>
    public interface UserDefinedFormulaSymbolTreeBranch : SymbolTreeBranch, WithId, WithParentId, WithNamespace, WithDescription
    {
    }
}
