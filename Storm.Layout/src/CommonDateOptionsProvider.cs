/*
 * Builds date values and number-format strings for layouts from an IDateOptions. IntradayNowDate
 * gives either the literal text now or a GvDateIdentity formula whose two arguments are the end
 * date's date part and time part, both written with invariant-culture patterns. DateFormat picks a
 * format string from the selected aggregation period.
 */
using System;
using System.Globalization;
using Ellevo.Data;

namespace Storm.Layout
{
	public static class CommonDateOptionsProvider
	{
		private const string _dailyDateFormat = "m/d/yyyy";

		public static WithValue IntradayNowDate(bool isStatic, IDateOptions dateOptions)
		{
			if (!isStatic)
				return StringValue.From("now");

			var result = new GenericFormula("GvDateIdentity");
            var cultureInfo = CultureInfo.InvariantCulture;

			// When LastDate is unset the formula is pinned to the current UTC time, not to local
			// time.
			var endDate = dateOptions.LastDate.HasValue ? dateOptions.LastDate.Value : DateTime.UtcNow;

			var dateFormat = cultureInfo.DateTimeFormat.ShortDatePattern;
			result.Add(StringValue.From(endDate.ToString(dateFormat, cultureInfo)));

			var timeFormat = cultureInfo.DateTimeFormat.ShortTimePattern;
			result.Add(StringValue.From(endDate.ToString(timeFormat, cultureInfo)));

			return result;
		}

		public static String DateFormat(this IDateOptions dateOptions)
		{
			if (dateOptions.SelectedPeriod == AggregationType.Seasonal)
				return "@";

			if (dateOptions.SelectedPeriod == AggregationType.Intraday)
			{
				// Uses the current culture, unlike IntradayNowDate, which always writes with the
				// invariant culture.
				var dateFormat = CultureInfo.CurrentCulture.DateTimeFormat;
				var date = dateFormat.ShortDatePattern;
				// Replaces the .NET designator token tt with AM/PM, so a pattern such as h:mm tt
				// becomes h:mm AM/PM.
				var time = dateFormat.ShortTimePattern.Replace("tt", "AM/PM");

				return String.Format("{0} {1}", date, time);
			}

			return _dailyDateFormat;
		}
	}
}
