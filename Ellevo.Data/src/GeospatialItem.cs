namespace Ellevo.Data
{
    /// <summary>
    /// Metadata item describing how a geospatial item relates to other geospatial items
    /// </summary>
    public interface GeospatialItem
    {
        /// <summary>
        /// relations between geospatial items
        /// </summary>
        GeospatialRelations Relations { get; }
    }
}
