namespace Ellevo.Data
{
    /// <summary>
    /// User defined formula as a leaf of the symbol tree.
    /// </summary>
    public interface UserDefinedFormulaSymbolTreeLeaf : SymbolTreeLeaf, UserDefinedFormulaInfo
    {
    }
}
