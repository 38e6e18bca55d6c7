/*
 * Maps HistoryRequestPeriod values onto Ellevo.Data aggregation types. Convert returns the
 * matching AggregationType enum value, and ToAggregation returns an Aggregation object that also
 * carries the given price selection. Both are extension methods that switch on the period and
 * throw ArgumentException for anything other than the five named periods.
 */
using System;
using Ellevo.Data;

namespace Storm.Layout
{
    public static class HistoryRequestPeriodConverter
    {
        public static AggregationType Convert(this HistoryRequestPeriod period)
        {
            switch (period)
            {
                case HistoryRequestPeriod.Daily:
                    return AggregationType.Daily;
                case HistoryRequestPeriod.Weekly:
                    return AggregationType.Weekly;
                case HistoryRequestPeriod.Monthly:
                    return AggregationType.Monthly;
                case HistoryRequestPeriod.Quarterly:
                    return AggregationType.Quarterly;
                case HistoryRequestPeriod.Yearly:
                    return AggregationType.Yearly;
                default:
                    // Also reached by undefined enum values, such as an int cast to
                    // HistoryRequestPeriod, since an enum variable can hold any value of its
                    // underlying type.
                    throw new ArgumentException("Invalid HistoryRequestPeriod");
            }
        }

        public static Aggregation ToAggregation(this HistoryRequestPeriod period, AggregatedPriceSelection priceSelection)
        {
            switch (period)
            {
                case HistoryRequestPeriod.Daily:
                    // Daily is the one case that ignores priceSelection; the other four pass it to
                    // their Aggregation factory.
                    return Aggregation.Daily;
                case HistoryRequestPeriod.Monthly:
                    return Aggregation.Monthly(priceSelection);
                case HistoryRequestPeriod.Quarterly:
                    return Aggregation.Quarterly(priceSelection);
                case HistoryRequestPeriod.Weekly:
                    return Aggregation.Weekly(priceSelection);
                case HistoryRequestPeriod.Yearly:
                    return Aggregation.Yearly(priceSelection);
                default:
                    throw new ArgumentException("Invalid HistoryRequestPeriod");
            }
        }
    }
}
