/*
 * Chooses how history request dates are produced from an IDateOptions. For hands period-count and
 * traded-day cases to PrefetchedDateMaker, and data-range specs to DateMaker. Every other case
 * builds a fixed list: it walks back one day at a time from the end date, drops filtered days,
 * keeps NumOfPeriods of them and reverses them to oldest first. GetDateStream separately yields
 * stepped dates between two bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using Ellevo.Data;

namespace Storm.Layout
{
	public static class HistoryDateMaker
	{
		public static IHistoryDateMaker For(IDateOptions dateOptions, bool useTradedPeriodsForAggregatedDateRange = false)
		{
			bool isPeriodsRange = dateOptions.SelectedSpecType == HistoryRequestSpecType.Periods;
			bool isDailyTraded = dateOptions.IsDailyTradedDays();
			bool isUsingPrefetch = dateOptions.SelectedPeriod != AggregationType.Daily
                                || dateOptions.DailyLastMode == DailyLastMode.TradedDays 
                                || dateOptions.DailyLastMode == DailyLastMode.CommonPricing;

			// Example: a Periods spec with a Weekly period sets isUsingPrefetch, so it returns a
			// prefetch maker. A non-Periods spec that is daily-traded also does.
			if ((((isPeriodsRange || useTradedPeriodsForAggregatedDateRange) && isUsingPrefetch)) 
                || (!isPeriodsRange && isDailyTraded)) 
                return new PrefetchedDateMaker(dateOptions);

            if (dateOptions.SelectedSpecType == HistoryRequestSpecType.DataRange 
                || dateOptions.SelectedSpecType == HistoryRequestSpecType.DynamicDataRange)
                return new DateMaker(dateOptions);

			// Dropping the time part makes each generated value a midnight, which the Holidays
			// lookup compares against.
			var endDate = (dateOptions.EndDate ?? DateTime.Today).Date;
			// The stream never ends; the Take below ends it, so Take must stay after every filter.
			var dateGenerator = GetDailyDateStream(endDate, -1);

			if (dateOptions.DailyLastMode == DailyLastMode.Executable)
                dateGenerator = dateGenerator.Where(DateTimeHelpers.IsWeekday);

		    // Applies only when no end date is given; it drops dates whose normalized value equals
		    // today's.
		    if (dateOptions.EndDate == null && dateOptions.SkipCurrentBar)
		    {
		        dateGenerator = dateGenerator
                    .Where(date => dateOptions.Normalize(date) != dateOptions.Normalize(DateTime.Today));
		    }

			if (dateOptions.Holidays != null)
				dateGenerator = dateGenerator.Where(x => !dateOptions.Holidays.Contains(x));

			// NumOfPeriods.Value throws when it is null. Take counts only the dates that survive
			// filtering: with 5 and Executable from a Monday, it keeps Mon, Fri, Thu, Wed and Tue.
			dateGenerator = dateGenerator.Take(dateOptions.NumOfPeriods.Value);

			// Reverse turns the newest-first walk into ascending order.
			return new FixedDateMaker(dateGenerator.Reverse());
		}

		internal static IEnumerable<DateTime> GetDateStream(DateTime startDate, DateTime endDate, AggregationType period)
		{
			// The swap makes the argument order irrelevant.
			if (startDate > endDate)
				LayoutUtils.Swap(ref startDate, ref endDate);

			var date = startDate;
			while (date <= endDate)
			{
				// AddMonths clamps to month end, so day 31 followed by a 30-day month yields day
				// 30, and later steps keep that day.
				yield return date.Date;
				switch (period)
				{
					case AggregationType.Daily:
						date = date.AddDays(1);
						break;
					case AggregationType.Weekly:
						date = date.AddDays(7);
						break;
					case AggregationType.Monthly:
						date = date.AddMonths(1);
						break;
					case AggregationType.Quarterly:
						date = date.AddMonths(3);
						break;
					case AggregationType.Yearly:
						date = date.AddYears(1);
						break;
					default:
						// The iterator is lazy, so an unsupported period yields the start date
						// first and throws only on the next step.
						throw new NotSupportedException("Invalid period");
				}
			}
		}

		/// <summary>
		/// A movement of -1 walks backward one day per step.
		/// </summary>
		private static IEnumerable<DateTime> GetDailyDateStream(DateTime startDate, int movement)
		{
			var date = startDate;
			while (true)
			{
				yield return date;
				date = date.AddDays(movement);
			}
		}
	}

	class FixedDateMaker : IHistoryDateMaker
	{
		private readonly IEnumerable<DateTime> _dates;
		
        public FixedDateMaker(IEnumerable<DateTime> dates)
		{
			// ToList runs the filters and Reverse once, so repeated GetDates calls return the same
			// list.
			_dates = dates.ToList();
		}

		public IEnumerable<DateTime> GetDates()
		{
			return _dates;
		}
	}
}
