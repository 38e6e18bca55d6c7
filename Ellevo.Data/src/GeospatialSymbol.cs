namespace Ellevo.Data
{
    /// <summary>
    /// Represents a geospatial tree symbol.
    /// </summary>
    public interface GeospatialSymbol
    {
        /// <summary>
        /// The latitude of the point on the earth
        /// </summary>
        double Latitude { get; }

        /// <summary>
        /// The longitude of the point on the earth
        /// </summary>
        double Longitude { get; }

        /// <summary>
        /// A unique name of the geospatial item in the format {Source}_{OtherData}, such as NWE_JKM (Source and ISO - 
        /// thus geospatial manager COULD check which ISO it was and if it had all the relevant metadata attached it will show it on that node for you!)
        /// </summary>
        string UniqueName { get; }

        /// <summary>
        /// A description of the item, such as Rotterdam for {UniqueName}
        /// </summary>
        string Description { get; }
    }
}
