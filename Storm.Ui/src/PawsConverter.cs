/*
 * Converts spreadsheet formulas written as PawsGet(...) into the data needed to build Gv-based
 * formulas. ParseColumnFormula matches the formula text against a regex and fills a column record
 * with symbol, field, dates, frequency, currency and unit. Currency and unit names are mapped
 * through static tables into quoted codes, and some units also get a multiplier prefix.
 * ConvertDates then emits one relative-date Excel formula per row from the parsed frequency.
 * IsDataOk rejects columns with no field, and FindMatchingSymbol looks the symbol up alone and
 * then with its type in front.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Office.Interop.Excel;
using CApplication = Microsoft.Office.Interop.Excel.Application;

namespace Storm.Ui
{
	public class PawsConverter : SungardConverterBase
	{
		/// <summary>
		/// Indexed directly in ParseColumnFormula after the frequency has passed Enum.IsDefined;
		/// all five frequencies have an entry, so that lookup succeeds.
		/// </summary>
		private static readonly Dictionary<PawsFrequency, string> _dateFunctions = new Dictionary<PawsFrequency, string>
		{
			{ PawsFrequency.Daily, "GvDaily" },
			{ PawsFrequency.Weekly, "GvWeekly" },
			{ PawsFrequency.Monthly, "GvMonthly" },
			{ PawsFrequency.Quarterly, "GvQuarterly" },
			{ PawsFrequency.Yearly, "GvYearly" },
		};
		/// <summary>
		/// Lookups use the default case-sensitive comparer, so keys must match the formula text
		/// exactly. Several display names share one code, such as the Euro variants mapping to EUR.
		/// </summary>
		private static readonly Dictionary<string, string> _currencies = new Dictionary<string, string>
		{
			{ "Dollars", "USD" },
			{ "GB Pence", "GBC" },
			{ "Yen", "JPY" },
			{ "GB Pounds", "GBP" },
			{ "Swedish Kr", "SEK" },
			{ "Swiss Frs", "CHF" },
			{ "Aust Dollar", "AUD" },
			{ "Can Dollars", "CAD" },
			{ "China Ren", "CNY" },
			{ "Den Krone", "DKK" },
			{ "Mal Ringgit", "MYR" },
			{ "NZ Dollar", "NZD" },
			{ "Nor Krone", "NOK" },
			{ "Sing Dollar", "SGD" },
			{ "SA Rand", "ZAR" },
			{ "SK Won", "KRW" },
			{ "Thai Baht", "THB" },
			{ "Brazil Real", "BRL" },
			{ "Euro Cent", "EUC" },
			{ "Euro", "EUR" },
			{ "DFL", "NLG" },
			{ "Pesetas", "ESP" },
			{ "DMarks", "DEM" },
			{ "Lira", "ITL" },
			{ "French Frs", "FRF" },
			{ "Irl Pound", "IEP" },
			{ "Belgian Frs", "BEF" },
			{ "Drachmas", "GRD" },
			{ "Aust Schill", "ATS" },
			{ "Pgl Escudos", "PTE" },
			{ "Fin Markka", "FIM" },
			{ "ECU", "XEU" },
			{ "HK Dollar", "HKD" },
			{ "Ind Rupee", "INR" },
			{ "SL Rupee", "LKR" },
			{ "Mexico Peso", "MXN" },
			{ "Ven Bolivar", "VEF" },
			{ "Poland Zloty", "PLN" },
			{ "Russian Rouble", "RUB" },
			{ "Euro(Germany)", "EUR" },
			{ "Euro(France)", "EUR" },
			{ "Euro(Italy)", "EUR" },
			{ "Euro(Spain)", "EUR" },
			{ "Euro(Neth)", "EUR" },
			{ "Euro(Belgium)", "EUR" },
			{ "Euro (ECB)", "EUR" },
			{ "Can $ (BoC)", "CAD" },
			{ "Tai Dollar", "TWD" },
			{ "GB Pounds (ECB)", "GBP" },
		};
		/// <summary>
		/// Keyed by the unit text as it appears after any dollar prefix is removed. "C M" and "CUB
		/// M" are accepted but map to no unit code.
		/// </summary>
		private static readonly Dictionary<string, string> _units = new Dictionary<string, string>
		{
			{ "BBL", "BBL" },
			{ "GAL", "GAL" },
			{ "LTR", "LTR" },
			{ "LB", "LB" },
			{ "KL", "KLTR" },
			{ "T", "MT" },
			{ "KG", "GRM" },
			{ "HL", "LTR" },
			{ "ST", "LB" },
			{ "LT", "LB" },
			{ "C M", string.Empty },
			{ "CUB M", string.Empty },
		};
		/// <summary>
		/// Keyed by the unit name before mapping, because ParseColumnFormula keeps that name in
		/// Unit. For example, "KG" gives GvUnits "GRM" in quotes and ConversionRatio "1000*".
		/// </summary>
		private static readonly Dictionary<string, double> _unitConversionRatios = new Dictionary<string, double>
		{
			{ "KG", 1000 },
			{ "HL", 100 },
			{ "ST", 2000 },
			{ "LT", 2240 },
		};
		/// <summary>
		/// IgnorePatternWhitespace drops the line breaks and tabs in the pattern, so arguments in
		/// the formula text must have no spaces between them. Range may be negative.
		/// </summary>
		private static readonly Regex _dateRegex = new Regex(@"PawsDate\(
			""(?<startdate>.*)"",
			""(?<enddate>.*)"",
			""Date"",
			(?<iscolumn>FALSE|TRUE),
			(?<frequency>\d+),
			(?<basis>\d+),
			(?<range>(\-?)\d+)\)", RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
		/// <summary>
		/// Expects exactly twelve arguments with no spaces between them. Type, symbol, currency and
		/// unit must each be at least one character long.
		/// </summary>
		private static readonly Regex _columnRegex = new Regex(
			@"PawsGet\(
			""(?<type>.+)"",
			""(?<symbol>.+)"",
			""(?<startdate>.*)"",
			""(?<enddate>.*)"",
			(?<iscolumn>FALSE|TRUE),
			(?<frequency>\d+),
			(?<basis>\d+),
			(?<range>(\-?)\d+),
			(?<retreiveforgraph>TRUE|FALSE),
			""(?<currency>.+)"",
			""(?<unit>.+)"",
			(?<displaynullvalueaszero>TRUE|FALSE)\)", RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
		/// <summary>
		/// {0} is how many periods back the row lies. For Monthly with 2, the formula gives the
		/// first day of the month two months before GvDay's month. For Weekly,
		/// GvDay()-WEEKDAY(GvDay(),1)+1 is the Sunday starting the current week, minus 7 days per
		/// period.
		/// </summary>
		private static readonly Dictionary<PawsFrequency, string> _liveDataExcelFunctions = new Dictionary<PawsFrequency, string>
		{
			{ PawsFrequency.Daily, "=GvWorkday(GvDay(), -{0})" },
			{ PawsFrequency.Weekly, "=GvDay()-WEEKDAY(GvDay(), 1)+1-7*{0}" },
			{ PawsFrequency.Monthly, "=DATE(YEAR(GvDay()), MONTH(GvDay())-{0}, 1)" },
			{ PawsFrequency.Quarterly, "=DATE(YEAR(GvDay()), MONTH(GvDay())-MOD(MONTH(GvDay())-1, 3)-3*{0}, 1)" },
			{ PawsFrequency.Yearly, "=DATE(YEAR(GvDay())-{0}, MONTH(GvDay()), 1)" },
		};

		public override string DateFormula
		{
			get { return "PawsDate("; }
		}

		public override Predicate<Range> DateCondition
		{
			get { return null; }
		}

		public override string ColumnFormula
		{
			get { return "PawsGet("; }
		}

		/// <summary>
		/// Returns null for null input, a non-matching formula, an unparsable start or end date, or
		/// an undefined frequency number. Basis is not range-checked.
		/// </summary>
		private PawsDateData ParseDateFormula(string formula)
		{
			if (formula == null)
				return null;

			PawsDateData dateData = null;
			Match match = _dateRegex.Match(formula);
			if (match.Success)
			{
				dateData = new PawsDateData();

				DateTime startDate;
				if (!DateTime.TryParse(match.Groups["startdate"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out startDate))
					return null;
				dateData.StartDate = startDate;

				DateTime endDate;
				if (!DateTime.TryParse(match.Groups["enddate"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out endDate))
					return null;
				dateData.EndDate = endDate;

				// IsColumn holds the opposite of the formula's iscolumn argument.
				dateData.IsColumn = !Convert.ToBoolean(match.Groups["iscolumn"].Value);

				// Enum.Parse accepts any digit string as a number even when no member has that
				// value, so the IsDefined check that follows is what rejects such values.
				dateData.Frequency = (PawsFrequency)Enum.Parse(typeof(PawsFrequency), match.Groups["frequency"].Value, true);
				if (!Enum.IsDefined(typeof(PawsFrequency), dateData.Frequency))
					return null;

				dateData.Basis = (PawsBasis)Enum.Parse(typeof(PawsBasis), match.Groups["basis"].Value, true);

				// Int32.Parse throws OverflowException if the digits exceed the int range.
				dateData.DateRange = Int32.Parse(match.Groups["range"].Value, CultureInfo.InvariantCulture);
			}
			return dateData;
		}

		/// <summary>
		/// Returns null if the formula does not match, or if the symbol, dates, frequency, currency
		/// or unit cannot be resolved.
		/// </summary>
		protected override SungardColumnData ParseColumnFormula(string formula)
		{
			if (formula == null)
				return null;

			PawsColumnData columnData = null;
			Match match = _columnRegex.Match(formula);
			if (match.Success)
			{
				columnData = new PawsColumnData();
				columnData.Type = match.Groups["type"].Value;

				// After ParseSymbolParam, the symbol is split on backslashes, empty pieces are
				// dropped, and runs of whitespace are collapsed. For example, pieces "Oil" and
				// "Brent  Spot" join to "Oil Brent Spot".
				var paramVals = ParseSymbolParam(match.Groups["symbol"].Value).Split('\\').Where(s => s.Length != 0).Select(s => Regex.Replace(s, @"\s+", " ")).ToArray();
				if (paramVals.Length > 0)
				{
					var formattedSym = String.Join(" ", paramVals);
					ExtractSymbolNameAndField(columnData, formattedSym);
					columnData.Description = $"{columnData.Type} {formattedSym}";

					// ExchangeRates columns with no field default to a quoted Close.
					if (columnData.GvField.Length == 0 && columnData.Type.Equals("ExchangeRates", StringComparison.OrdinalIgnoreCase))
						columnData.GvField = "\"Close\"";
				}
				else
					return null;

				var dateData = new PawsDateData();
				DateTime startDate;
				if (!DateTime.TryParse(match.Groups["startdate"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out startDate))
					return null;
				dateData.StartDate = startDate;

				DateTime endDate;
				if (!DateTime.TryParse(match.Groups["enddate"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out endDate))
					return null;
				dateData.EndDate = endDate;

				// Parsed the same way as in ParseDateFormula, including the inverted iscolumn
				// flag.
				dateData.IsColumn = !Convert.ToBoolean(match.Groups["iscolumn"].Value);

				dateData.Frequency = (PawsFrequency)Enum.Parse(typeof(PawsFrequency), match.Groups["frequency"].Value, true);
				if (!Enum.IsDefined(typeof(PawsFrequency), dateData.Frequency))
					return null;

				dateData.Basis = (PawsBasis)Enum.Parse(typeof(PawsBasis), match.Groups["basis"].Value, true);

				dateData.DateRange = Int32.Parse(match.Groups["range"].Value, CultureInfo.InvariantCulture);

				columnData.DateData = dateData;

				columnData.RetreiveForGraph = Convert.ToBoolean(match.Groups["retreiveforgraph"].Value);
				columnData.Currency = match.Groups["currency"].Value;
				columnData.Unit = match.Groups["unit"].Value;
				columnData.DisplayNullValueAsZero = Convert.ToBoolean(match.Groups["displaynullvalueaszero"].Value);

				string curr = null;
				// "As Quoted" anywhere in the text, in any case, clears both currency fields.
				// Otherwise an exact lookup is tried, then a second lookup with ":Rate" removed.
				// For example, "Euro:Rate" becomes "Euro" and then quoted EUR, and Currency is
				// rewritten to the stripped name.
				if (columnData.Currency.IndexOf("As Quoted", StringComparison.OrdinalIgnoreCase) == -1)
				{
					if (!_currencies.TryGetValue(columnData.Currency, out curr))
					{
						var currency = columnData.Currency.Replace(":Rate", string.Empty);
						if (!_currencies.TryGetValue(currency, out curr))
							return null;
						columnData.Currency = currency;
					}
					columnData.GvCurr = String.Format("\"{0}\"", curr);
				}
				else
				{
					columnData.Currency = string.Empty;
					columnData.GvCurr = string.Empty;
				}

				string units = string.Empty;
				if (columnData.Unit.IndexOf("As Quoted", StringComparison.OrdinalIgnoreCase) == -1)
				{
					// Applies only to Dollars, and only after the currency text has been
					// normalised. A unit like "¢/BBL" switches the currency to USC and keeps
					// "BBL". With no slash, IndexOf gives -1, so Substring(0) keeps the whole
					// unit, upper-cased.
					if (columnData.Currency.Equals("Dollars", StringComparison.OrdinalIgnoreCase))
					{
						if (columnData.Unit.IndexOf('/') >= 0 && columnData.Unit.Substring(0, columnData.Unit.IndexOf('/')).Equals("¢", StringComparison.OrdinalIgnoreCase))
							columnData.GvCurr = "\"USC\"";
						columnData.Unit = columnData.Unit.Substring(columnData.Unit.IndexOf('/') + 1).ToUpperInvariant();
					}

					// For other currencies the unit is looked up as written, so its case must
					// match a key.
					if (!_units.TryGetValue(columnData.Unit, out units))
						return null;
					columnData.GvUnits = String.Format("\"{0}\"", units);
				}
				else
				{
					columnData.Unit = string.Empty;
					columnData.GvUnits = string.Empty;
				}

				columnData.ConversionRatio = string.Empty;
				double ratio;
				// Unit is empty when the unit was "As Quoted", so no ratio is looked up. For
				// example, "ST" gives "2000*".
				if (!String.IsNullOrEmpty(columnData.Unit) && _unitConversionRatios.TryGetValue(columnData.Unit, out ratio))
					columnData.ConversionRatio = ratio.ToString(CultureInfo.InvariantCulture) + "*";

				columnData.DateFunction = _dateFunctions[columnData.DateData.Frequency];

				columnData.GvBlanksStrategy = string.Empty;
			}
			return columnData;
		}

		/// <summary>
		/// Returns an empty list when DateRange is zero. Otherwise the rows run oldest first: with
		/// three Daily dates, the offsets are 2, 1 and 0.
		/// </summary>
		protected override IList<string> ConvertDates(SungardColumnData colData, int numberOfDates, string symbol)
		{
			var dateData = (colData as PawsColumnData).DateData;
			var dateList = new List<String>();
			if (dateData.DateRange != 0)
			{
				for (int i = 0; i < numberOfDates; i++)
					dateList.Add(String.Format(_liveDataExcelFunctions[dateData.Frequency], numberOfDates - i - 1));
			}
			return dateList;
		}

		/// <summary>
		/// Writes a note on the cell explaining the rejection before returning false.
		/// </summary>
		protected override bool IsDataOk(Range cell, SungardColumnData columnData)
		{
			if (String.IsNullOrEmpty(columnData.GvField))
			{
				ExcelUtilities.AddComment(cell, "Cannot convert column without field", true);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Tries the bare symbol first, then "Type Symbol", and returns null if neither is found.
		/// </summary>
		protected override string FindMatchingSymbol(SungardColumnData pawsFormula)
		{
			var pawsColumnForumla = pawsFormula as PawsColumnData;
			return SymbolManager.Find(pawsColumnForumla.Symbol)
				?? SymbolManager.Find(String.Format("{0} {1}", pawsColumnForumla.Type, pawsColumnForumla.Symbol));
		}

		private class PawsDateData
		{
			public DateTime StartDate { get; set; }
			public DateTime EndDate { get; set; }
			public Boolean IsColumn { get; set; }
			public PawsFrequency Frequency { get; set; }
			public PawsBasis Basis { get; set; }
			public int DateRange { get; set; }
		}

		/// <summary>
		/// Unit and Currency keep the normalised source text, which the unit-ratio lookup and the
		/// Dollars check rely on.
		/// </summary>
		private class PawsColumnData : SungardColumnData
		{
			public string Type { get; set; }
			public PawsDateData DateData { get; set; }
			public bool RetreiveForGraph { get; set; }
			public string Unit { get; set; }
			public string Currency { get; set; }
			public bool DisplayNullValueAsZero { get; set; }
		}

		/// <summary>
		/// Numeric values match the basis argument in the formula, which Enum.Parse reads as a
		/// number.
		/// </summary>
		private enum PawsBasis
		{
			Quoted = 1,
			Weekday = 2,
			Calender = 3,
			ByMonthQuoted = 4,
			ByMonthCalender = 5
		}

		/// <summary>
		/// Numeric values match the frequency argument; for example, "3" parses to Monthly.
		/// </summary>
		private enum PawsFrequency
		{
			Daily = 1,
			Weekly = 2,
			Monthly = 3,
			Quarterly = 4,
			Yearly = 5
		}
	}
}
