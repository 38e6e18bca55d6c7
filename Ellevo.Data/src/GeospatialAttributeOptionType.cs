namespace Ellevo.Data
{
    /// <summary>
    /// Geospatial attribute filters options
    /// </summary>
    public enum GeospatialAttributeOptionType
    {
        /// <summary>
        /// boolean value (true/false)
        /// </summary>
        Boolean = 0
    }
}
