using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Describes a geospatial query
    /// </summary>
    public interface GeospatialQuery
    {
        /// <summary>
        /// Long name for this source that can be used for readable display
        /// </summary>
        string SourceName { get; }

        /// <summary>
        /// List of unique names for all the options that the query should be filtered on
        /// </summary>
        IEnumerable<string> Options { get; }
    }
}
