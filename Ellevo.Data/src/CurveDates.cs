using System;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides curve dates for a symbol.
    /// </summary>
    public interface CurveDates : WithSynchronizationStatus, IDisposable
    {
        /// <summary>
        /// The symbol.
        /// </summary>
        string Symbol { get; }

        /// <summary>
        /// Available curve dates.
        /// </summary>
        ReadOnlyArray<DateTime> Dates { get; }
    }
}
