/*
 * Produces weekly dates for a seasonal window. For each seasonal year it walks an endless weekly
 * calendar of month/day pairs and keeps the dates whose week falls inside the window. It then
 * intersects the years' results with SeasonalDateTimeComparer, so only dates found in every year
 * remain. With no seasonal years, the null seed is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;

namespace Storm.Layout
{
	using QuadeRex;

	internal class WeeklySeasonalData : IHistoryDateMaker
	{
		private readonly IDateOptions _dateOptions;

		public WeeklySeasonalData(IDateOptions dateOptions)
		{
			_dateOptions = dateOptions;
		}

		#region IHistoryDateMaker

		public IEnumerable<DateTime> GetDates()
		{
			return _dateOptions.SeasonalYears.Aggregate((IEnumerable<DateTime>)null, (result, year) =>
			{
				var days = WeeklySeasonalSingleYear(_dateOptions.SeasonalStart.Value, _dateOptions.SeasonalEnd.Value,
				                                    year, _dateOptions.WeeklyStartDay);
				return result == null ? days : result.Intersect(days, new SeasonalDateTimeComparer());
			});
		}

		private static IEnumerable<DateTime> WeeklySeasonalSingleYear(AnnualDate start, AnnualDate end, int year, int? weeklyStartDate)
		{
			// The window covers whole months: start March and end May give 1 Mar to 31 May.
			var s = new DateTime(year, start.Month, 1);
			var t = new DateTime(year, end.Month, 1);
			t = t.AddMonths(1);
			var e = t.AddDays(-1.0);

			DateTime? last = null;
			if (s > e)
			{
				e = e.AddYears(1);
			}

			foreach (var date in WeeklySource())
			{
				var actualDate = new DateTime(year, date.Month, date.Day);
				// The source repeats January to December, so a date earlier than the previous one
				// means the walk wrapped and the year moves on.
				if (last != null && actualDate < last.Value)
				{
					++year;
					actualDate = new DateTime(year, date.Month, date.Day);
				}

				// A date is kept when the start of its week, normalized with the configured
				// weekday, is not before the window start and the date is not after the end. The
				// weekday defaults to Sunday when none is set.
				if (DateTimeNormalizer.Normalize(AggregationType.Weekly, actualDate, (DayOfWeek)weeklyStartDate.GetValueOrDefault()) >= s
					&& actualDate <= e)
				{
					yield return actualDate;
				}
				else if (actualDate >= e)
				{
					// The source never ends, so this is the only exit. Dates before the window are
					// simply skipped.
					break;
				}

				last = actualDate;
			}
		}

		private static IEnumerable<AnnualDate> WeeklySource()
		{
			// Starting at 7 Jan and stepping seven days gives 52 pairs up to 30 Dec before
			// restarting. Since 1999 is not a leap year, 29 Feb never appears.
			int year = 1999;
			var date = new DateTime(year, 1, 7);
			while (true)
			{
				yield return new AnnualDate(date.Month, date.Day);
				date = date.AddDays(7.0);
				if (date.Year != year)
				{
					date = new DateTime(year, 1, 7);
				}
			}
		}
		#endregion
	}
}
