namespace Ellevo.Data
{
    /// <summary>
    /// Market symbol as a leaf of the symbol tree.
    /// </summary>
    public interface MarketSymbolLeaf : SymbolTreeLeaf, ChainSymbolInfo, CopyrightItem
    {
    }
}
