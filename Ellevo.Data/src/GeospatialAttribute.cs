namespace Ellevo.Data
{
    /// <summary>
    /// Describes an individual attribute used for filtering geospatial data
    /// </summary>
    public interface GeospatialAttribute : GeospatialItem
    {
        /// <summary>
        /// Name used for readable display
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Unique name for this attribute
        /// </summary>
        string UniqueName { get; }
    }
}
