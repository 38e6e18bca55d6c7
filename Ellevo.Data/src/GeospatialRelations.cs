using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Metadata enumating relations between geospatial items
    /// </summary>
    public interface GeospatialRelations
    {
        /// <summary>
        /// list of all geospatial sources (markets/regions) that a geospatial item relates to
        /// </summary>
        IEnumerable<string> Sources { get; }

        /// <summary>
        /// list of all geospatial attributes (node type, affiliation keywords, etc.) that a geospatial item relates to
        /// </summary>
        IEnumerable<string> Attributes { get; }

        /// <summary>
        /// list of all geospatial attribute filter options that a geospatial item relates to
        /// </summary>
        IEnumerable<string> Options { get; }
    }
}
