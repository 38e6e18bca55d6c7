namespace Ellevo.Data
{
    /// <summary>
    /// Ties together geospatial symbol with the relevant ISO metadata
    /// </summary>
    public interface GeospatialISOSymbol : GeospatialSymbol
    {
        /// <summary>
        /// Indicates that the node is marked as Retail.
        /// </summary>
        bool Consumer { get; }
    }
}
