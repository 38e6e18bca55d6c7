using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Helpers for <see cref="SeasonalType"/>.
    /// </summary>
    public static class SeasonalTypeExtensions
    {
        /// <summary>
        /// The aggregation that a seasonal series of this type is built from (daily, weekly or monthly).
        /// </summary>
        public static AggregationType ToAggregationType(this SeasonalType seasonalType)
        {
            switch (seasonalType)
            {
                case SeasonalType.Daily:
                    return AggregationType.Daily;
                case SeasonalType.Weekly:
                    return AggregationType.Weekly;
                case SeasonalType.Monthly:
                    return AggregationType.Monthly;
                default:
                    throw new ArgumentOutOfRangeException(nameof(seasonalType));
            }
        }
    }
}
