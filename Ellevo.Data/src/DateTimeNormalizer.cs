using System;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Normalizes the specified DateTime according to current AggregationType.
    /// </summary>
    public class DateTimeNormalizer
    {
        private const int SeasonalYear = 2001; // Seasonal dates are normalized to year 2001
        private readonly DateStream _dateStream;

        /// <summary>
        /// Initializes a new instance of DateTimeNormalizer with specified AggregationType.
        /// </summary>
        /// <param name="aggregationType">The AggregationType to use when normalizing dates.</param>
        /// <param name="weekStartDay">First day of a week.</param>
        public DateTimeNormalizer(AggregationType aggregationType, DayOfWeek weekStartDay = DayOfWeek.Sunday)
        {
            _dateStream = TimeLineUtilities.GetDateStream(aggregationType, weekStartDay);
        }

        private DateTimeNormalizer(DateStream dateStream)
        {
            _dateStream = dateStream;
        }

        /// <summary>
        /// Normalizes the specified DateTime according to current AggregationType.
        /// </summary>
        /// <param name="dt">The DateTime to normalize.</param>
        /// <returns>The normalized DateTime.</returns>
        public DateTime Normalize(DateTime dt)
        {
            return _dateStream.Normalize(dt);
        }

        /// <summary>
        /// Normalizes the specified DateTime according to an arbitrary AggregationType.
        /// </summary>
        /// <param name="aggregationType">The AggregationType to use.</param>
        /// <param name="dt">The DateTime to normalize.</param>
        /// <param name="weekStartDay">First day of the week; alias for Aggregation.WeekStartsAtDay.</param>
        /// <returns>The normalized date.</returns>
        /// <remarks>The aggregation interval and TimeInterval(s) are ignored.</remarks>
        /// <exception cref="System.ComponentModel.InvalidEnumArgumentException">The AggregationType enum is Irregular</exception>
        public static DateTime Normalize(AggregationType aggregationType, DateTime dt, DayOfWeek weekStartDay = DayOfWeek.Sunday)
        {
            return new DateTimeNormalizer(aggregationType, weekStartDay).Normalize(dt);
        }

        /// <summary>
        /// Builds the normalized date using the aggregation settings of the given [Core] aggregation instance.
        /// </summary>
        /// <param name="aggregation">The aggregation instance.</param>
        /// <param name="dt">The DateTime to normalize.</param>
        /// <param name="weekStartDay">First day of the week; alias for Aggregation.WeekStartsAtDay.</param>
        /// <returns>The normalized date.</returns>
        public static DateTime Normalize(Aggregation aggregation, DateTime dt, DayOfWeek weekStartDay = DayOfWeek.Sunday)
        {
            var dateStream = TimeLineUtilities.GetDateStream(aggregation, weekStartDay);

            return new DateTimeNormalizer(dateStream).Normalize(dt);
        }

        /// <summary>
        /// Normalizes the seasonal date to the representation it has in the database.
        /// </summary>
        /// <param name="seasonalType">One of SeasonalType.Weekly or SeasonalType.Monthly</param>
        /// <param name="annualDate">The given annual date.</param>
        /// <returns>The normalized annual date that can be used to query seasonal data.</returns>
        public static AnnualDate Normalize(SeasonalType seasonalType, AnnualDate annualDate)
        {
            if (seasonalType == SeasonalType.Weekly)
            {
                var stream = new SeasonalWeeklyDateStream();
                var aDt = stream.Normalize(annualDate.EnsureNonLeap().AsDateTime(SeasonalYear));
                return new AnnualDate(aDt.Month, aDt.Day);
            }

            if (seasonalType == SeasonalType.Monthly)
            {
                return new AnnualDate(annualDate.Month, 1);
            }

            return annualDate;
        }
    }
}
