using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// Writes the conditions of a MarketScript request that runs a history request (GET_DAILY, ADVISE_DAILY,
	/// GET_INTRADAY) on the quoted days of a calendar: the request, its fields and conditions all go into the
	/// condition text, since such requests send no fields of their own.
	/// </summary>
	public static class ScriptRequestHelper
	{
		public const string GetDailyRequest = "GET_DAILY";
		public const string AdviseDailyRequest = "ADVISE_DAILY";
		public const string GetIntradayRequest = "GET_INTRADAY";

		/// <summary>The fields a future daily bar is read from.</summary>
		public static readonly IEnumerable<string> FutureFields = new[]
		{
			AsyncQueryHelpers.TradeDateTimeUtcFid, "open", "high", "low", "close", "volume", "openinterest", "displaydate", "expirationdate"
		};

		public static readonly string FutureFieldsSelectorString = string.Join(",", FutureFields);

		public static readonly string TradeDateFieldSelectorString = AsyncQueryHelpers.TradeDateTimeUtcFid;

		public static string GetPriceSymbolConditionString(SymbolData symbol)
			=> "gv.pricesymbol=" + Quote(symbol.GetSymbolWithConversionFormula());

		public static string IntervalConditionString(BarInterval interval)
			=> "gv.barinterval=" + ((int)interval).ToString(CultureInfo.InvariantCulture);

		public static string QueryVersionConditionString(int queryVersion)
			=> "gv.queryversion=" + queryVersion.ToString(CultureInfo.InvariantCulture);

		public static string LeadLagSubconditionString(LeadLagOptions leadLag)
			=> "gv.leadlag.periodtype=" + ((int)leadLag.Type).ToString(CultureInfo.InvariantCulture)
				+ ",gv.leadlag.periods=" + leadLag.Periods.ToString(CultureInfo.InvariantCulture);

		public static string SettleForCloseConditionString(bool settleForClose)
			=> "gv.settleforclose=" + (settleForClose ? "1" : "0");

		/// <summary>
		/// The symbol's conditions (price symbol, lead/lag), then <paramref name="conditions"/>.
		/// </summary>
		public static List<string> MakeConditionsList(SymbolData symbol, params string[] conditions)
		{
			var result = new List<string> { GetPriceSymbolConditionString(symbol) };
			if (symbol.LeadLag != null)
				result.Add(LeadLagSubconditionString(symbol.LeadLag));
			result.AddRange(conditions.Where(condition => !string.IsNullOrEmpty(condition)));
			return result;
		}

		/// <summary>
		/// The symbol's conditions, the bar interval, the dates, then <paramref name="conditions"/>.
		/// </summary>
		public static List<string> MakeConditionsList(SymbolData symbol, BarInterval interval, QueryDatesCondition dates, params string[] conditions)
		{
			var result = MakeConditionsList(symbol, IntervalConditionString(interval), dates.GetConditionString());
			result.AddRange(conditions.Where(condition => !string.IsNullOrEmpty(condition)));
			return result;
		}

		public static string MakeCalendarQueryString(string requestName, IEnumerable<string> fields, IEnumerable<string> conditions, string calendar)
			=> MakeCalendarQueryString(requestName, string.Join(",", fields), conditions, calendar);

		/// <summary>
		/// gv.requestname='GET_DAILY',gv.calendar='NYMEX',gv.fields='tradedatetimegmt,close',gv.pricesymbol='CL.F27',...
		/// </summary>
		public static string MakeCalendarQueryString(string requestName, string fieldsSelector, IEnumerable<string> conditions, string calendar)
		{
			var terms = new List<string> { "gv.requestname=" + Quote(requestName) };
			if (!string.IsNullOrEmpty(calendar))
				terms.Add("gv.calendar=" + Quote(calendar));
			if (!string.IsNullOrEmpty(fieldsSelector))
				terms.Add("gv.fields=" + Quote(fieldsSelector));
			terms.AddRange(conditions);
			return string.Join(",", terms);
		}

		private static string Quote(string text) => "'" + text.Replace("'", "''") + "'";
	}
}
