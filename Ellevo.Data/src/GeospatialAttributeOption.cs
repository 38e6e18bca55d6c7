using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Describes any attribute option
    /// </summary>
    public interface GeospatialAttributeOption : GeospatialItem
    {
        /// <summary>
        /// Name used for readable display
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Unique name for this option
        /// </summary>
        string UniqueName { get; }

        /// <summary>
        /// Name of attribute that this option goes to
        /// </summary>
        string AttributeName { get; }

        /// <summary>
        /// Enum describing type of attribute option
        /// </summary>
        GeospatialAttributeOptionType OptionType { get; }
    }
}
