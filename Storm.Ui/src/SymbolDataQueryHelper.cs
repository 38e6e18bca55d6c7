using System;

namespace Storm.DataSource
{
    /// <summary>
    /// What the symbol-data queries share.
    /// </summary>
    public static class SymbolDataQueryHelper
    {
        /// <summary>
        /// A daily bar's key is its date: the time of day is dropped.
        /// </summary>
        public static Func<DateTime?, DateTime?> DailyNormalizerFunc { get; } = dt => dt?.Date;
    }
}
