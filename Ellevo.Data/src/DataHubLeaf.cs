namespace Ellevo.Data
{
    /// <summary>
    /// Provides symbol information suitable for particular user's permissioning set.
    /// </summary>
    public interface DataHubLeaf : MarketSymbolLeaf, SymbolTreeLeaf, WithNamespace
    {
        /// <summary>
        /// A bare symbol without postfixes. 
        /// </summary>
        string BareSymbol { get; }
    }
}
