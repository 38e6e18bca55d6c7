using System;
using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// How daily bars are aggregated into bars of a longer period: the period, the high/low method, whether
    /// weekends are skipped, the day a week starts, the price that closes a bar, and methods that override
    /// the aggregation method of single fields (by field name).
    /// </summary>
    public sealed class AggregationMethod
    {
        public AggregationMethod(AggregationType type, HighLowAggregationMethod highLowMethod, bool skipWeekends, DayOfWeek weekStartDay,
            AggregatedPriceSelection closePriceSelection, IReadOnlyDictionary<string, FieldAggregationMethod> perFieldOverrides = null)
        {
            Type = type;
            HighLowMethod = highLowMethod;
            SkipWeekends = skipWeekends;
            WeekStartDay = weekStartDay;
            ClosePriceSelection = closePriceSelection;
            PerFieldOverrides = perFieldOverrides;
        }

        public AggregationType Type { get; }
        public HighLowAggregationMethod HighLowMethod { get; }
        public bool SkipWeekends { get; }
        public DayOfWeek WeekStartDay { get; }
        public AggregatedPriceSelection ClosePriceSelection { get; }
        public IReadOnlyDictionary<string, FieldAggregationMethod> PerFieldOverrides { get; }
    }
}
