namespace Ellevo.Data
{
    /// <summary>
    /// Facet for interacting with geospatial data.
    /// </summary>
    public interface GeospatialFacet : MarketConnection
    {
        /// <summary>
        /// Acquires geospatial tree. 
        /// </summary>
        /// <returns></returns>
        GeospatialTree GetGeospatialTree();

        /// <summary>
        /// Acquires all the geospatial symbols
        /// </summary>
        /// <returns></returns>
        LiveList<GeospatialSymbol> GetGeospatialSymbols(GeospatialQuery geoQuery);
    }
}
