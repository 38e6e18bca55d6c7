/*
 * Builds "=rescale(...)" formula text from a symbol, a frequency, a period count, an optional
 * weekday, and either an aggregation type or an interpolation. It also converts those two enums to
 * and from short lowercase tokens. The Make overloads share one format and differ only in the last
 * argument, which goes through AggregationToStr or InterpolationToStr; FrequencyToStr and
 * WeekDayToStr supply the other qualified names. Serialize and the two dictionaries form matching
 * pairs, so a token written by Serialize is read back by the TryDeserialize methods. Every switch
 * throws ArgumentException for a value outside its listed cases.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Connectivity.IpcClient
{
	public static class RescaleFormula
	{
		/// <summary>
		/// Makes rescale function string
		/// </summary>
		/// <param name="symbol">SidN</param>
		/// <param name="frequency">frequency in requested aggregate</param>
		/// <param name="periods">Number of periods</param>
		/// <param name="weekDay">Use only when aggregating to a weekly xrange, where 2 can be MOZART Monday</param>
		/// <param name="aggrType">Use this aggregation type to aggregate, where 1 can be MOZART Average</param>
		/// <returns>Rescale formula corresponding to the specified parameters</returns>
		public static string Make(string symbol, RescaleFrequency frequency,
			int periods, DayOfWeek? weekDay, RescaleAggregationType aggrType)
		{
			// The weekday is written only for weekly frequency; for any other frequency, or a null
			// weekDay, it is dropped without error.
			string weekDayArg = weekDay != null && frequency == RescaleFrequency.Weekly
				? ", " + WeekDayToStr(weekDay.Value)
				: string.Empty;

			// Example: ("X", Weekly, 3, Monday, Average) gives =rescale("X",
			// (RescaleFrequency.Weekly, 3, WeekDays.Monday), AggregationType.Avg); with Daily the
			// ", WeekDays.Monday" part is absent. The symbol is inserted as given between the
			// quotes.
			string fmt = string.Format("=rescale(\"{0}\", ({1}, {2}{3}), {4})",
				symbol, FrequencyToStr(frequency), periods, weekDayArg, AggregationToStr(aggrType));

			return fmt;
		}

		/// <summary>
		/// Makes rescale function string
		/// </summary>
		/// <param name="symbol">SidN</param>
		/// <param name="frequency">frequency in requested aggregate</param>
		/// <param name="periods">Number of periods</param>
		/// <param name="weekDay">Use only when aggregating to a weekly xrange, where 2 can be MOZART Monday</param>
		/// <param name="interpolation">Use this interpolation type to rescale</param>
		/// <returns>Rescale formula corresponding to the specified parameters</returns>
		public static string Make(string symbol, RescaleFrequency frequency,
			int periods, DayOfWeek? weekDay, RescaleInterpolation interpolation)
		{
			// Same weekday rule as the aggregation overload.
			string weekDayArg = weekDay != null && frequency == RescaleFrequency.Weekly
				? ", " + WeekDayToStr(weekDay.Value)
				: string.Empty;

			// Example: ("X", Monthly, 2, null, Linear) gives =rescale("X",
			// (RescaleFrequency.Monthly, 2), RescaleInterpolation.Linear).
			string fmt = string.Format("=rescale(\"{0}\", ({1}, {2}{3}), {4})",
				symbol, FrequencyToStr(frequency), periods, weekDayArg, InterpolationToStr(interpolation));

			return fmt;
		}

		/// <summary>
		/// Produces the lowercase token read back by TryDeserializeAggregation, unlike
		/// AggregationToStr, which produces the qualified name used inside formulas: Average
		/// becomes "average" here but "AggregationType.Avg" there.
		/// </summary>
		public static string Serialize(RescaleAggregationType aggregationType) => aggregationType switch
		{
			RescaleAggregationType.Average => "average",
			RescaleAggregationType.Last    => "last",
			RescaleAggregationType.First   => "first",
			RescaleAggregationType.Low     => "low",
			RescaleAggregationType.High    => "high",
			RescaleAggregationType.Mid     => "mid",
			RescaleAggregationType.Sum     => "sum",
			_ =>throw new ArgumentException("Unknown value " + aggregationType),
		};

		/// <summary>
		/// Its tokens must stay identical to the keys of __interpolationDeserializer, or round
		/// trips through TryDeserializeInterpolation fail.
		/// </summary>
		public static string Serialize(RescaleInterpolation interpolation) => interpolation switch
		{
			RescaleInterpolation.ForwardFill      => "forward_fill",
			RescaleInterpolation.ForwardFillToEnd => "forwad_fill_to_end",
			RescaleInterpolation.BackwardFill     => "backward_fill",
			RescaleInterpolation.Linear           => "linear",
			RescaleInterpolation.Cubic            => "cubic",
			_ =>throw new ArgumentException("Unknown value " + interpolation),
		};

		/// <summary>
		/// Keys use the default ordinal comparer, so lookups are case-sensitive and "Linear" is not
		/// found.
		/// </summary>
		private static readonly Dictionary<string, RescaleInterpolation> __interpolationDeserializer = new Dictionary<string, RescaleInterpolation>()
		{
			{ "forward_fill"     , RescaleInterpolation.ForwardFill},
			{ "forwad_fill_to_end" , RescaleInterpolation.ForwardFillToEnd },
			{ "backward_fill"    , RescaleInterpolation.BackwardFill},
			{ "linear"           , RescaleInterpolation.Linear },
			{ "cubic"            , RescaleInterpolation.Cubic },
		};

		private static readonly Dictionary<string, RescaleAggregationType> __aggregationDeserializer = new Dictionary<string, RescaleAggregationType>()
		{
			{ "average", RescaleAggregationType.Average},
			{ "last"   , RescaleAggregationType.Last },
			{ "first"  , RescaleAggregationType.First},
			{ "low"    , RescaleAggregationType.Low },
			{ "high"   , RescaleAggregationType.High },
			{ "mid"    , RescaleAggregationType.Mid},
			{ "sum"    , RescaleAggregationType.Sum},
		};

		/// <summary>
		/// On a null or unknown string it returns false and sets the out value to ForwardFill, so
		/// callers must check the result rather than the out value.
		/// </summary>
		public static bool TryDeserializeInterpolation(string str, out RescaleInterpolation interpolation)
		{
			if (str != null && __interpolationDeserializer.TryGetValue(str, out interpolation))
				return true;
			interpolation = RescaleInterpolation.ForwardFill;
			return false;
		}

		/// <summary>
		/// Same contract as TryDeserializeInterpolation, with Average as the fallback value.
		/// </summary>
		public static bool TryDeserializeAggregation(string str, out RescaleAggregationType aggregationType)
		{
			if (str != null && __aggregationDeserializer.TryGetValue(str, out aggregationType))
				return true;
			aggregationType = RescaleAggregationType.Average;
			return false;
		}

		/// <summary>
		/// Maps each frequency to the qualified name written into the formula.
		/// </summary>
		private static string FrequencyToStr(RescaleFrequency frequency) => frequency switch
		{
			RescaleFrequency.Monthly   => "RescaleFrequency.Monthly",
			RescaleFrequency.Business  => "RescaleFrequency.Business",
			RescaleFrequency.Weekly    => "RescaleFrequency.Weekly",
			RescaleFrequency.Daily     => "RescaleFrequency.Daily",
			RescaleFrequency.Quarterly => "RescaleFrequency.Quarterly",
			RescaleFrequency.Yearly    => "RescaleFrequency.Yearly",
			RescaleFrequency.Hourly    => "RescaleFrequency.Hourly",
			RescaleFrequency.Minutely  => "RescaleFrequency.Minutely",
			_ => throw new ArgumentException("Unknown value " + frequency),
		};

		private static string AggregationToStr(RescaleAggregationType aggrType) => aggrType switch
		{
			RescaleAggregationType.Average => "AggregationType.Avg",
			RescaleAggregationType.Last    => "AggregationType.Last",
			RescaleAggregationType.First   => "AggregationType.First",
			RescaleAggregationType.Low     => "AggregationType.Low",
			RescaleAggregationType.High    => "AggregationType.High",
			RescaleAggregationType.Mid     => "AggregationType.Mid",
			RescaleAggregationType.Sum     => "AggregationType.Sum",
			_ => throw new ArgumentException("Unknown value " + aggrType),
		};

		/// <summary>
		/// Called only when the frequency is weekly and a weekday was given.
		/// </summary>
		private static string WeekDayToStr(DayOfWeek weekDay) => weekDay switch
		{
			DayOfWeek.Sunday    => "WeekDays.Sunday",
			DayOfWeek.Monday    => "WeekDays.Monday",
			DayOfWeek.Tuesday   => "WeekDays.Tuesday",
			DayOfWeek.Wednesday => "WeekDays.Wednesday",
			DayOfWeek.Thursday  => "WeekDays.Thursday",
			DayOfWeek.Friday    => "WeekDays.Friday",
			DayOfWeek.Saturday  => "WeekDays.Saturday",
			_ => throw new ArgumentException("Unknown value " + weekDay),
		};

		private static string InterpolationToStr(RescaleInterpolation interpolation) => interpolation switch
		{
			RescaleInterpolation.ForwardFill      => "RescaleInterpolation.ForwardFill",
			RescaleInterpolation.ForwardFillToEnd => "RescaleInterpolation.ForwardFillToEnd",
			RescaleInterpolation.BackwardFill     => "RescaleInterpolation.BackwardFill",
			RescaleInterpolation.Linear           => "RescaleInterpolation.Linear",
			RescaleInterpolation.Cubic            => "RescaleInterpolation.Cubic",
			_ => throw new ArgumentException("Unknown value " + interpolation),
		};
	}
}
