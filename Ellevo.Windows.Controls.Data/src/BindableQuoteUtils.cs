/*
 * Helpers for quote grids. The first maps a grid column to the quote property it shows: the
 * binding path for bound columns, SymbolName for symbol columns, and null for anything else. Two
 * overloads read a UTC date-time or time-of-day field from a quote and convert it for display as
 * UTC, local time or publisher time.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using QuadeRex;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
	public static class BindableQuoteUtils
	{
		public static string GetColumnBindingProperty(DataGridColumn column)
		{
			if (column == null)
			{
				return null;
			}

			if (column is DataGridBoundColumn boundColumn)
			{
				// Only a plain Binding's path counts; another binding type, or a missing or empty
				// path, gives null.
				string property = (boundColumn.Binding as Binding)?.Path?.Path;
				if (!string.IsNullOrEmpty(property))
				{
					return property;
				}

				return null;
			}

			if (column is DataGridSymbolColumn)
			{
				return nameof(BindableQuote.SymbolName);
			}

			return null;
		}

		public static DateTime? GetAdjustedDateTime(Quote quote, Field<DateTime?> utcField,
			TimeDisplay mode, TimeZoneInfo publisherTimeZone = null)
		{
			if (quote == null)
			{
				return null;
			}

			DateTime? utc = quote.Get(utcField);
			// UTC returns the stored value, Local converts it with the machine's time zone, and
			// Publisher uses the given zone.
			switch (mode)
			{
				case TimeDisplay.UTC:
					return utc;
				case TimeDisplay.Local:
					return utc.Apply(utc => utc.ToLocalTime());
				case TimeDisplay.Publisher:
					return GetPublisherTime(quote, utc, publisherTimeZone);
			}

			// Any mode value outside the three handled cases yields null.
			return default(DateTime?);
		}

		public static DateTime? GetAdjustedDateTime(Quote quote, Field<TimeOfDay?> utcTimeOfDayField,
			TimeDisplay mode, TimeZoneInfo publisherTimeZone = null)
		{
			if (quote == null)
			{
				return null;
			}

			TimeOfDay? utcTimeOfDay = quote.Get(utcTimeOfDayField);

			// A missing time of day becomes a null DateTime, and null flows through every mode
			// unchanged.
			DateTime? utc = (utcTimeOfDay == null)
				? default(DateTime?)
				: utcTimeOfDay.Value.ToDateTime();

			switch (mode)
			{
				case TimeDisplay.UTC:
					return utc;
				case TimeDisplay.Local:
					return utc.Apply(utc => utc.ToLocalTime());
				case TimeDisplay.Publisher:
					return GetPublisherTime(quote, utc, publisherTimeZone);
			}

			return default(DateTime?);
		}

		/// <summary>
		/// With no publisher zone, or no value, the UTC value is returned as is, so Publisher mode
		/// then shows UTC.
		/// </summary>
		private static DateTime? GetPublisherTime(Quote quote,
			DateTime? utcTime, TimeZoneInfo publisherTimeZone)
		{
			if (utcTime.HasValue && publisherTimeZone != null)
			{
				return TimeZoneInfo.ConvertTimeFromUtc(utcTime.Value, publisherTimeZone);
			}

			return utcTime;
		}
	}
}
