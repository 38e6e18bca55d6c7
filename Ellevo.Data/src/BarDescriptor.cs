using System;
using static System.FormattableString;

namespace Ellevo.Data
{
    /// <summary>
    /// Consolidates methods for reading fields, values, and times.
    /// </summary>
    public interface BarDescriptor : FieldReader, TimeReader, FieldValueReader
    {
        /// <summary>
        /// Returns a description for the current bar.
        /// </summary>
        string GetBarDescription(object context);
    }
}
