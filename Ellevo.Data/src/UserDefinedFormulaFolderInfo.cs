namespace Ellevo.Data
{
    /// <summary>
    /// Folder of the user defined formula tree.
    /// </summary>
    public interface UserDefinedFormulaFolderInfo : SymbolTreeBranchInfo, UserDefinedFormulaItem, WithNodeAttributes
    {
    }
}
