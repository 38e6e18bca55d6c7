/*
 * Bit flags for fetching time series, metadata, or both (All = 3).
 */
using System;

namespace Storm.Ui
{
    [Flags]
    internal enum FetchOptions
    {
        None = 0,
        TimeSeries = 1 << 0,
        Metadata = 1 << 1,
        All = TimeSeries | Metadata,
    }
}
