/*
 * Maps an aggregation or seasonal type to the date stream and timeline that step through its
 * dates. GetDateStream picks a DateStream subclass for each aggregation type, and the timeline
 * factories wrap that stream in a StreamTimeLine. Tick, block and intraday aggregations get a
 * ViewTimeLine instead, built over no time series. Seasonal aggregations go through
 * GetSeasonalDateStream and GetSeasonalTimeLine, which also fixes the seasonal timeline's last
 * time. Unsupported types raise ArgumentException rather than falling back to a default stream.
 */
using System;

using QuadeRex;


namespace Ellevo.Data
{
    public static class TimeLineUtilities
    {
        /// <summary>
        /// Uses the Aggregation overload of GetDateStream, so intraday minutes and seasonal types
        /// are honoured and the week starts on Sunday.
        /// </summary>
        public static StreamTimeLine GetAggregatedTimeLine(Aggregation aggregation)
        {
            var tl = new StreamTimeLine(GetDateStream(aggregation), aggregation);
            return tl;
        }
        /// <summary>
        /// Daily ignores weekStartDay and always yields a weekday-only DailyTimeLine. Any type that
        /// reaches the default branch uses the type-only GetDateStream, which throws for types it
        /// cannot build from the type alone.
        /// </summary>
        public static TimeLine GetTimeLine(Aggregation aggregation, DayOfWeek weekStartDay = DayOfWeek.Sunday)
        {
            switch (aggregation.Type)
            {
                case AggregationType.Daily:
                    return new DailyTimeLine(DaysOfWeek.Weekdays);
                case AggregationType.Seasonal:
                    return GetSeasonalTimeLine(aggregation.SeasonalType);
                case AggregationType.Tick:
                case AggregationType.Block:
                case AggregationType.Intraday:
                    return new ViewTimeLine(null, aggregation);
                default:
                    return new StreamTimeLine(GetDateStream(aggregation.Type, weekStartDay), aggregation);
            }
        }
        /// <summary>
        /// This overload sees only the type, so it covers just the types that need no extra
        /// settings. Intraday, Tick, Block and Seasonal need minutes or a seasonal type and fall
        /// through to the exception. ForwardCurve shares the daily stream and honours the days
        /// filter.
        /// </summary>
        public static DateStream GetDateStream(AggregationType type, DayOfWeek weekStartDay = DayOfWeek.Sunday, DaysOfWeek days = DaysOfWeek.All)
        {
            switch (type)
            {
                case AggregationType.Daily:
                    return new DailyDateStream(days);
                case AggregationType.Weekly:
                    return new WeeklyDateStream(weekStartDay);
                case AggregationType.Monthly:
                    return new MonthlyDateStream();
                case AggregationType.ForwardCurve:
                    return new DailyDateStream(days);
                case AggregationType.Quarterly:
                    return new QuarterlyDateStream();
                case AggregationType.Yearly:
                    return new YearlyDateStream();
                default:
                    throw new ArgumentException("Invalid aggregation type", nameof(type));
            }
        }
        /// <summary>
        /// Unlike the type-only overload, this one also builds intraday streams from
        /// aggregation.Minutes, a shared tick stream for Tick and Block, and seasonal streams.
        /// </summary>
        public static DateStream GetDateStream(Aggregation aggregation, DayOfWeek weekStartDay = DayOfWeek.Sunday, DaysOfWeek days = DaysOfWeek.All)
        {
            switch (aggregation.Type)
            {
                case AggregationType.Daily:
                    return new DailyDateStream(days);
                case AggregationType.Weekly:
                    return new WeeklyDateStream(weekStartDay);
                case AggregationType.Monthly:
                    return new MonthlyDateStream();
                case AggregationType.ForwardCurve:
                    return new DailyDateStream(days);
                case AggregationType.Quarterly:
                    return new QuarterlyDateStream();
                case AggregationType.Yearly:
                    return new YearlyDateStream();
                case AggregationType.Intraday:
                    return new IntradayDateStream(aggregation.Minutes);
                case AggregationType.Tick:
                case AggregationType.Block:
                    return new TickDateStream();
                case AggregationType.Seasonal:
                    return GetSeasonalDateStream(aggregation.SeasonalType);
                default:
                    throw new ArgumentException("Invalid aggregation", nameof(aggregation));
            }
        }
        /// <summary>
        /// Normalizes AnnualDate.MaxValue for the seasonal type, keeps only its month and day, and
        /// pins them to year 2001 as the timeline's LastTime. GetSeasonalDateStream runs before the
        /// aggregation is mapped, so an unknown seasonal type throws there.
        /// </summary>
        public static StreamTimeLine GetSeasonalTimeLine(SeasonalType seasonalType)
        {
            var t1 = DateTimeNormalizer.Normalize(seasonalType, AnnualDate.MaxValue);
            var stream = GetSeasonalDateStream(seasonalType);
            var lt = new DateTime(2001, t1.Month, t1.Day);
            var tl = new StreamTimeLine(stream, SeasonalTypeToAggregation(seasonalType))
            {
                LastTime = lt,
            };
            return tl;
        }
        public static DateStream GetSeasonalDateStream(SeasonalType seasonalType, DaysOfWeek days = DaysOfWeek.All)
        {
            switch (seasonalType)
            {
                case SeasonalType.Daily:
                    return new DailyDateStream(days);
                case SeasonalType.Weekly:
                    return new SeasonalWeeklyDateStream();
                case SeasonalType.Monthly:
                    return new MonthlyDateStream();
                default:
                    throw new ArgumentException("Invalid seasonal type", nameof(seasonalType));
            }
        }
        /// <summary>
        /// Weekly and monthly seasons map to average-price aggregations. Any other value falls back
        /// to Daily instead of throwing.
        /// </summary>
        private static Aggregation SeasonalTypeToAggregation(SeasonalType x)
        {
            switch (x)
            {
                case SeasonalType.Daily:
                    return Aggregation.Daily;
                case SeasonalType.Weekly:
                    return Aggregation.Weekly(AggregatedPriceSelection.AveragePrice);
                case SeasonalType.Monthly:
                    return Aggregation.Monthly(AggregatedPriceSelection.AveragePrice);
                default:
                    return Aggregation.Daily;
            }
        }

    }
}
