using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Interface for a SessionTime Spec that contains and named set of trading session filters.
    /// </summary>
    public interface SessionTime
    {
        /// <summary>
        /// Indicator Unique Identified
        /// </summary>
        System.Guid Id { get; }

        /// <summary>
        /// Represents the read-only state of a session spec
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// The name of the indicator that is a natural key
        /// </summary>
        string Name { get; }

        /// <summary>
        /// A list of individual named session (and addtional labraries and dates) to account for
        /// </summary>
        List<SessionFilter> Filters { get; }
    }
}
