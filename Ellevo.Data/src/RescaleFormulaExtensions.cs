/*
 * Bridges the terminal's frequency settings and the IPC client's rescale formula strings. Parsing
 * tries aggregation first and interpolation second, so a string both would accept becomes an
 * aggregation param. Building a formula converts the frequency type and week start, then passes
 * them with the interval and either an interpolation or an aggregation to RescaleFormula.Make.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
	public static class RescaleFormulaExtensions
	{
		/// <summary>
		/// When neither parse succeeds, the out value is null and false is returned.
		/// </summary>
		public static bool TryParseRescaleParam(string str, out RescaleParamBase rescaleParam)
		{
			if (RescaleFormula.TryDeserializeAggregation(str, out var aggregationType))
			{
				rescaleParam = new RescaleAggregationParam(aggregationType);
				return true;
			}

			if (RescaleFormula.TryDeserializeInterpolation(str, out var interpolation))
			{
				rescaleParam = new RescaleInterpolationParam(interpolation);
				return true;
			}

			rescaleParam = null;

			return false;
		}

		public static string MakeRescaleFormula(this VeldeliaSymbolFrequency frequency, string symbol, RescaleInterpolation interpolation)
		{
			// Only the symbol is checked; the frequency is read through the receiver, which
			// therefore must not be null.
			ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));
			return RescaleFormula.Make(symbol, frequency.FrequencyType.ToRescaleFrequency(), frequency.Interval, frequency.WeekStart.ToRescaleWeekDay(), interpolation);
		}

		public static string MakeRescaleFormula(this VeldeliaSymbolFrequency frequency, string symbol, RescaleAggregationType aggregationType)
		{
			ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));
			return RescaleFormula.Make(symbol, frequency.FrequencyType.ToRescaleFrequency(), frequency.Interval, frequency.WeekStart.ToRescaleWeekDay(), aggregationType);
		}

		/// <summary>
		/// Daily and every member not listed here map to RescaleFrequency.Daily.
		/// </summary>
		public static RescaleFrequency ToRescaleFrequency(this VeldeliaSymbolFrequencyType frequency)
		{
			return frequency switch
			{
				VeldeliaSymbolFrequencyType.Business => RescaleFrequency.Business,
				VeldeliaSymbolFrequencyType.Weekly => RescaleFrequency.Weekly,
				VeldeliaSymbolFrequencyType.Monthly => RescaleFrequency.Monthly,
				VeldeliaSymbolFrequencyType.Quarterly => RescaleFrequency.Quarterly,
				VeldeliaSymbolFrequencyType.Annual => RescaleFrequency.Annual,
				VeldeliaSymbolFrequencyType.Hourly => RescaleFrequency.Hourly,
				VeldeliaSymbolFrequencyType.Minutely => RescaleFrequency.Minutely,
				_ => RescaleFrequency.Daily
			};
		}

		/// <summary>
		/// Sunday and every unlisted value map to DayOfWeek.Sunday.
		/// </summary>
		public static DayOfWeek ToRescaleWeekDay(this VeldeliaWeeklyFrequencyDay day)
		{
			return day switch
			{
				VeldeliaWeeklyFrequencyDay.Monday => DayOfWeek.Monday,
				VeldeliaWeeklyFrequencyDay.Tuesday => DayOfWeek.Tuesday,
				VeldeliaWeeklyFrequencyDay.Wednesday => DayOfWeek.Wednesday,
				VeldeliaWeeklyFrequencyDay.Thursday => DayOfWeek.Thursday,
				VeldeliaWeeklyFrequencyDay.Friday => DayOfWeek.Friday,
				VeldeliaWeeklyFrequencyDay.Saturday => DayOfWeek.Saturday,
				_ => DayOfWeek.Sunday,
			};
		}
	}
}
