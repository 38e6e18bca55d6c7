namespace Ellevo.Data
{
    /// <summary>
    /// Local (user created) symbol as a leaf of the symbol tree.
    /// </summary>
    public interface LocalSymbolLeaf : MarketSymbolLeaf
    {
    }
}
