/*
 * Yields every calendar day from the seasonal start month/day to the end month/day, laid out in
 * the first seasonal year.
 */
using System;
using System.Collections.Generic;

namespace Storm.Layout
{
	internal class DailySeasonalData : IHistoryDateMaker
	{
		private readonly IDateOptions _dateOptions;

		public DailySeasonalData(IDateOptions dateOptions)
		{
			_dateOptions = dateOptions;
		}

		#region IHistoryDateMaker

		public IEnumerable<DateTime> GetDates()
		{
			var startYear = _dateOptions.SeasonalYears[0];
			var start = new DateTime(startYear, _dateOptions.SeasonalStart.Value.Month, _dateOptions.SeasonalStart.Value.Day);
			var end = new DateTime(startYear, _dateOptions.SeasonalEnd.Value.Month, _dateOptions.SeasonalEnd.Value.Day);
			// A window that crosses New Year pushes the end into the next year. For example, 1 Nov
			// to 31 Jan yields 92 days.
			if (start > end)
			{
				end = end.AddYears(1);
			}

			for (var d = start; d <= end; d = d.AddDays(1.0))
			{
				yield return d;
			}
		}
		#endregion
	}
}
