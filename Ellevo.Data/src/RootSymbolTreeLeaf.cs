namespace Ellevo.Data
{
    /// <summary>
    /// Root symbol as a leaf of the symbol tree.
    /// </summary>
    public interface RootSymbolTreeLeaf : SymbolTreeLeaf, RootSymbolInfo
    {
    }
}
