/*
 * Yields the first day of each month from the seasonal start month to the end month in the first
 * seasonal year. The days of month in the options are ignored.
 */
using System;
using System.Collections.Generic;

namespace Storm.Layout
{
	internal class MonthlySeasonalData : IHistoryDateMaker
	{
		private readonly IDateOptions _dateOptions;

		public MonthlySeasonalData(IDateOptions dateOptions)
		{
			_dateOptions = dateOptions;
		}

		#region IHistoryDateMaker

		public IEnumerable<DateTime> GetDates()
		{
			var startYear = _dateOptions.SeasonalYears[0];
			var start = new DateTime(startYear, _dateOptions.SeasonalStart.Value.Month, 1);
			var end = new DateTime(startYear, _dateOptions.SeasonalEnd.Value.Month, 1);
			// For example, a start in October and an end in March moves the end into the next
			// year, giving six dates, October through March.
			if (start > end)
			{
				end = end.AddYears(1);
			}

			for (var d = start; d <= end; d = d.AddMonths(1))
			{
				yield return d;
			}
		}
		#endregion
	}
}
