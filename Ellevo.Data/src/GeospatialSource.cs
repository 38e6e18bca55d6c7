namespace Ellevo.Data
{
    /// <summary>
    /// Describes a particular geospatial source (market/region)
    /// </summary>
    public interface GeospatialSource
    {
        /// <summary>
        /// Long name used for readable display
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Unique name for this source
        /// </summary>
        string UniqueName { get; }
    }
}
