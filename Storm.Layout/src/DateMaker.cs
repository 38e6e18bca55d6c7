/*
 * Produces the dates for a history request. It normalizes the start and end dates, using today
 * when either is unset, and gets the date stream for the selected period from HistoryDateMaker.
 * Daily requests are then filtered by weekday mode, by the current bar and by holidays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using Ellevo.Data;

namespace Storm.Layout
{
	internal class DateMaker : IHistoryDateMaker
	{
		private readonly IDateOptions _dateOptions;

		public DateMaker(IDateOptions dateOptions)
		{
			_dateOptions = dateOptions;
		}

		public IEnumerable<DateTime> GetDates()
		{
			var startDate = _dateOptions.Normalize(_dateOptions.StartDate.GetValueOrDefault(DateTime.Today));
			var endDate = _dateOptions.Normalize(_dateOptions.EndDate.GetValueOrDefault(DateTime.Today));
			var result = HistoryDateMaker.GetDateStream(startDate, endDate, _dateOptions.SelectedPeriod);

			if( _dateOptions.SelectedPeriod == AggregationType.Daily )
			{
				// When weekends are included, calendar days win, so weekends are dropped only when
				// the effective mode is LastTradeableDay.
				if((_dateOptions.DailyRangeIncludeWeekends.GetValueOrDefault()?DailyLastMode.CalendarDays:_dateOptions.DailyLastMode) == DailyLastMode.LastTradeableDay )
				{
					result = result.Where(DateTimeHelpers.IsWeekday);
				}

				if( _dateOptions.SkipCurrentBar )
				{
					// Today is removed only when no end date was given, that is, when the range
					// runs to today by default.
					if( !_dateOptions.EndDate.HasValue )
					{
						result = result.Where(date => _dateOptions.Normalize(date) != _dateOptions.Normalize(DateTime.Today));
					}
				}

				if( _dateOptions.Holidays != null )
					result = result.Where( date => !_dateOptions.Holidays.Contains( date ) );
			}

			return result;
		}
	}
}
