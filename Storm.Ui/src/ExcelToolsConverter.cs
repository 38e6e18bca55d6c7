/*
 * Turns worksheet tables built from one dates formula and a row or column of per-series data
 * formulas into HistoryOptions, then fetches data and returns deferred actions that write the
 * table. ConvertTimeTable calls ConvertTimeTableImpl, which finds the table direction from the
 * anchor cell's neighbours and counts the dates the anchor formula accepts. It then parses each
 * data formula into ColumnData and merges these into one HistoryOptions, whose date options are
 * refitted to the counted dates. Except for intraday and seasonal periods, metadata and time
 * series are then fetched before the description and insert actions are built. Failures are
 * written as a comment on the anchor cell, and the methods then return null or an empty sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Microsoft.Office.Interop.Excel;

using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

using Storm.DataSource;
using Storm.Layout;

using DataSourceExtensions = Ellevo.Data.DataSourceExtensions;

namespace Storm.Ui
{
	/// <summary>
	/// The anchor cell holds a formula starting with DateFormula, and the data cells next to it
	/// start with ColumnFormula; both prefixes are passed to ExcelUtilities.GetParamsFromFormula to
	/// split out the arguments.
	/// </summary>
	public class ExcelToolsConverter : IHistoryConverter
	{
		/// <summary>
		/// Maps the period argument of a data formula to an aggregation; codes 1 and 4 both give
		/// Weekly. An index not listed makes ParsePeriod throw, which ParseColumnFormula turns into
		/// a null result.
		/// </summary>
		private Dictionary<int, AggregationType> _periods = new Dictionary<int, AggregationType>
		{
			{ 0, AggregationType.Daily },
			{ 1, AggregationType.Weekly },
			{ 2, AggregationType.Monthly },
			{ 3, AggregationType.Quarterly },
			{ 4, AggregationType.Weekly },
			{ 5, AggregationType.DailyWithGaps },
			{ 6, AggregationType.Intraday }
		};

		/// <summary>
		/// Field codes are looked up exactly, so a value not listed, such as 3, is not found: the
		/// column is then rejected unless its period is seasonal, where Close is used.
		/// </summary>
		private static Dictionary<int, string> _fields = new Dictionary<int, string>
		{
			{ 1, "Close" },
			{ 2, "High" },
			{ 4, "Low" },
			{ 8, "Open" },
			{ 16, "Volume" },
			{ 32, "OpInt" },
			{ 64, "Mid Point" },
		};

		/// <summary>
		/// Blanks codes for argument 7; any other code rejects the column.
		/// </summary>
		private static Dictionary<int, Storm.Layout.BlanksStrategy> _blanksStrategies = new Dictionary<int, Storm.Layout.BlanksStrategy>
		{
			{ 2, Storm.Layout.BlanksStrategy.NoFilling },
			{ 3, Storm.Layout.BlanksStrategy.ValueFromThePreviousCell },
			{ 4, Storm.Layout.BlanksStrategy.ValueFromTheNextCell },
			{ 5, Storm.Layout.BlanksStrategy.RowAbove },
			{ 6, Storm.Layout.BlanksStrategy.RowBelow }
		};

		/// <summary>
		/// Keys are upper case and GetLeadLag upper-cases its input, so type names match regardless
		/// of case.
		/// </summary>
		private static Dictionary<string, LeadLagType> _leadLagTypes = new Dictionary<string, LeadLagType>
		{
			{ "CALENDAR DAYS", Ellevo.Data.LeadLagType.CalendarDays },
			{ "QUOTED DAYS", Ellevo.Data.LeadLagType.QuotedDays },
			{ "WEEKS", Ellevo.Data.LeadLagType.Weeks }
		};

		public string DateFormula => "gvGetDates(";

		public Predicate<Range> DateCondition => null;

		public string ColumnFormula => "GVGETCVTDATA(";

		public IEnumerable<string> FindUnknownSymbols(Worksheet sheet)
		{
			return EmptyEnumerable<string>.Instance;
		}

		// Table direction between dates and symbols
		private QuotesDirection GetTableDirection(Range cell)
		{
			// A parseable data formula right of the anchor means series run to the right
			// (HorizontalForward); failing that, one below the anchor means VerticalBackward. If
			// neither parses, the exception reaches ConvertTimeTableImpl and becomes a cell
			// comment.
			Range temp = cell.Offset[0, 1];
			dynamic tempFormula = ParseColumnFormula(temp.Formula);
			if (tempFormula == null)
			{
				temp = cell.Offset[1, 0];
				tempFormula = ParseColumnFormula(temp.Formula);
				if (tempFormula != null)
				{
					return QuotesDirection.VerticalBackward;
				}
				throw new Exception("Empty table.");
			}
			return QuotesDirection.HorizontalForward;
		}

		private Predicate<string> GetValidDateCondition(string dateFormula)
		{
			// The dates formula must have exactly six arguments; argument 1 is an optional end
			// date and argument 4 an optional positive period count.
			var parameters = ExcelUtilities.GetParamsFromFormula(DateFormula, dateFormula);
			if (parameters == null || parameters.Length != 6)
			{
				throw new Exception("Invalid dates formula.");
			}
			bool hasEndDate = DateTime.TryParse(parameters[1], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime endDate);
			bool hasPeriods = Int32.TryParse(parameters[4], out int periods) && periods > 0;
			DateTime previous = DateTime.MinValue;
			// The predicate keeps state: each call uses up one period and remembers the last date,
			// so it must be applied once per cell, in sheet order, and not reused. With periods =
			// 2 the first two calls are checked and the third returns false. Equal dates pass, and
			// a failed parse sets previous to DateTime.MinValue, so the ordering check restarts.
			return (formula) =>
			{
				if (hasPeriods)
				{
					if (periods-- <= 0)
					{
						return false;
					}
				}
				bool result = DateTime.TryParse(formula, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime current) &&
					previous <= current &&
					(!hasEndDate || current <= endDate);
				previous = current;
				return result;
			};
		}

		/// <summary>
		/// Nothing is written here; the returned actions are run by the caller. setResult builds
		/// the stored description and the insert actions from the filled options.
		/// </summary>
		public async Task<IEnumerable<Action>> ConvertTimeTable(Worksheet sheet, Range cell, bool markConvertedCells, ConnectionSet connectionSet)
		{
			HistoryOptions historyOptions = ConvertTimeTableImpl(sheet, cell, markConvertedCells);
			DateOptions dateOptions = historyOptions?.DateOptions as DateOptions;
			if (dateOptions == null) return EmptyEnumerable<Action>.Instance;

			Func<IEnumerable<Action>> setResult = () =>
			{
				int numberOfPeriods = dateOptions.GetNumberOfPeriods();
				historyOptions.Description = GetDescription(historyOptions, dateOptions,
					numberOfPeriods);

				var funcs = InsertHelpers.InsertHistoryData(cell, historyOptions).Actions;
				// Select is lazy, so the wrapper actions are created each time the result is
				// enumerated.
				return funcs.Select(func => new Action(() =>
				{
					func();
				}));
			};

			Application application = sheet.Application;

			// Intraday and seasonal tables skip the metadata and series fetch and go straight to
			// building actions.
			if (dateOptions.SelectedPeriod == AggregationType.Intraday || dateOptions.SelectedPeriod == AggregationType.Seasonal)
			{
				return setResult();
			}

			var symbols = historyOptions.Symbols.Select(s => s.Symbol);
			var metaDataFetcher = new MetaDataMultiFetcher(connectionSet.MarketConnection, symbols);
			var fetcher = new FetcherWrapper(connectionSet, historyOptions);

			try
			{
				// Metadata and series are awaited one after the other. The dates found in the
				// series are copied into PrefetchedDates and LastDate is derived from them before
				// setResult, so the DateOptions stored in the description carry them.
				IList<MarketSymbol> metadata = await metaDataFetcher.Start();
				IList<TimeSeries> r = await fetcher.Start();
				historyOptions.TimeSeries = r;
				historyOptions.Metadata = metadata;

				SortedSet<DateTime> dates = DataSourceExtensions.GetDates(historyOptions.TimeSeries);
				dateOptions.PrefetchedDates = new SortedSet<DateTime>(dates);
				dateOptions.LastDate = dateOptions.GetLastDate();
				return setResult();
			}
			catch (Exception e)
			{
				// A failure in either fetch leaves only a comment on the anchor cell and an empty
				// action list.
				ExcelUtilities.AddComment(cell, e.Message, true);
			}
			return EmptyEnumerable<Action>.Instance;
		}

		public HistoryOptions ConvertTimeTableImpl(Worksheet sheet, Range cell, bool markConvertedCells)
		{
			HistoryOptions result = null;
			try
			{
				QuotesDirection direction = GetTableDirection(cell);
				bool vertical = direction == QuotesDirection.VerticalBackward;
				// Date cells start two cells across from the anchor: two columns right when series
				// run downward, two rows below when they run to the right.
				int orXDim = vertical ? 2 : 0;
				int orYDim = vertical ? 0 : 2;

				var dateCondition = GetValidDateCondition(cell.Formula);

				// Dates
				int numberOfDates = ExcelUtilities.AggregateExcelValues(
					cell.Offset[orYDim, orXDim], !vertical, true, 0,
					(string formula, out int count) =>
					{
						if (dateCondition(formula))
						{
							count = 1;
							return true;
						}
						count = 0;
						return false;
					},
					(current, add) => current + add);
				if (numberOfDates == 0)
				{
					throw new Exception("No dates.");
				}

				// Symbols and fields
				List<ColumnData> columns = ExcelUtilities.AggregateExcelValues(
					cell, vertical, false, new List<ColumnData>(),
					(string formula, out ColumnData column) =>
					{
						column = ParseColumnFormula(formula);
						return column != null;
					},
					(current, columnData) =>
					{
						current.Add(columnData);
						return current;
					});

				if (columns.Count == 0)
				{
					throw new Exception("No symbols.");
				}

				// Preferences and date options both come from the first parsed column; the date
				// options are then refitted to the number of dates actually on the sheet.
				HistoryOptions historyOptions = ExtractHistoryOptions(columns);
				Storm.Layout.SimpleHistoryPreferences excelSimpleHistoryPreferences = ExtractPreferences(columns);
				excelSimpleHistoryPreferences.QuotesDirection = direction;
				excelSimpleHistoryPreferences.FirstTime = true;

				var excelDateOptions = ExtractDateOptions(columns);
				FixDateOptions(excelDateOptions, numberOfDates);

				historyOptions.Preferences = excelSimpleHistoryPreferences;
				historyOptions.DateOptions = excelDateOptions;
				result = historyOptions;
			}
			catch (Exception e)
			{
				ExcelUtilities.AddComment(cell, e.Message, true);
			}
			return result;
		}

		private string GetDescription(HistoryOptions historyOptions, DateOptions dateOptions, int numberOfPeriods)
		{
			// The description packs the table settings with an expiration of today plus 14 days
			// and this assembly's version, serialized through PropertyStore.Save.
			TableInfo tableInfo = new TableInfo
			{
				DateOptions = dateOptions,
				MovingAverageIntervals = historyOptions.MovingAverageIntervals.ToArray(),
				NumberOfResultLeafs = historyOptions.Symbols.Count(),
				NumberOfPeriods = numberOfPeriods,
				Options = historyOptions.Preferences,
				ResultFields = historyOptions.Fields.ToArray(),
				ExpirationDate = System.DateTime.Today.AddDays(14),
				Version = GetType().Assembly.GetName().Version,
				WorkbookVersion = WorkbookVersions.Current
			};
			string descriptionInfo = PropertyStore.Save(tableInfo);
			return descriptionInfo;
		}

		/// <summary>
		/// One parsed data formula: the symbol settings, the single field it requests, and the date
		/// options and preferences it implies.
		/// </summary>
		private class ColumnData
		{
			public SymbolDataBuilder SymbolDataBuilder { get; set; }

			public string Field { get; set; }

			public DateOptions DateOptions { get; set; }

			public SimpleHistoryPreferences Preferences { get; set; }
		}

		/// <summary>
		/// Consecutive columns are grouped into symbols: a new symbol starts when SymbolData.Equals
		/// differs from the previous one or the field repeats. Columns
		/// (A,Close),(A,High),(B,Close),(A,Close) give A[Close,High], B[Close], A[Close]. The field
		/// list shared by the most symbols wins, here Close (two against one), and every symbol is
		/// given it; on a tie Aggregate keeps the later list.
		/// </summary>
		private HistoryOptions ExtractHistoryOptions(List<ColumnData> columns)
		{
			var instances = new List<SymbolData>();
			var initialBuilders = new List<SymbolDataBuilder>();
			var selectedFields = new List<string>();
			var selectedFieldsPerSymbol = new List<List<string>>();
			foreach (var data in columns)
			{
				var instance = new SymbolData(data.SymbolDataBuilder);
				if (instances.Count == 0 || !instance.Equals(instances.Last()) || selectedFields.Contains(data.Field))
				{
					instances.Add(instance);
					initialBuilders.Add(data.SymbolDataBuilder);

					selectedFields = new List<string>();
					selectedFieldsPerSymbol.Add(selectedFields);
				}
				selectedFields.Add(data.Field);
			}
			var largestListOfFields = selectedFieldsPerSymbol
				.ToLookup(fields => String.Join(",", fields))
				.Aggregate((x, y) => x.Count() > y.Count() ? x : y)
				.Key;

			var largestFieldsList = largestListOfFields.Split(',');
			var symbols = initialBuilders
				.Select(x =>
				{
					// each symbol has to have same number of fields
					x.SelectedFields = new List<string>(largestFieldsList);
					return new SymbolData(x);
				})
				.ToArray();
			var result = new HistoryOptions();
			result.Description = String.Empty;
			result.MarkerName = "GvTableInfo";
			result.MovingAverageIntervals = EmptyArray<int>.Instance;
			result.Symbols = symbols;
			return result;
		}

		/// <summary>
		/// Only the first column's date settings are used; the caller has already ensured the list
		/// is not empty.
		/// </summary>
		private DateOptions ExtractDateOptions(List<ColumnData> columns)
		{
			var instance = columns.First();
			return instance.DateOptions;
		}

		/// <summary>
		/// Distinct keeps first occurrences, so the result is always the first column's preferences
		/// object.
		/// </summary>
		private Storm.Layout.SimpleHistoryPreferences ExtractPreferences(List<ColumnData> columns)
		{
			var preferences = columns
				.Select(column => column.Preferences)
				.Distinct()
				.ToList();
			return preferences.First();
		}

		/// <summary>
		/// Empty, "0" and "-1" mean no date. For seasonal symbols, whose years ParseColumnFormula
		/// sets first, only day and month are kept; text that does not parse throws.
		/// </summary>
		private void ParseDates(DateOptions dateOptions, string startDateParam, string endDateParam)
		{
			bool isSeasonal = dateOptions.SeasonalYears != null;
			if (!(String.IsNullOrEmpty(startDateParam) || startDateParam == "0" || startDateParam == "-1"))
			{
				if (DateTime.TryParse(startDateParam, CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeLocal, out DateTime start))
				{
					if (isSeasonal)
					{
						dateOptions.SeasonalStart = AnnualDateHelpers.FromDayAndMonth(start.Day, start.Month);
					}
					else
					{
						dateOptions.StartDate = start;
					}
				}
				else
				{
					throw new Exception("Invalid start date.");
				}
			}
			if (!(String.IsNullOrEmpty(endDateParam) || endDateParam == "0" || endDateParam == "-1"))
			{
				if (DateTime.TryParse(endDateParam, CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeLocal, out DateTime end))
				{
					if (isSeasonal)
					{
						dateOptions.SeasonalEnd = AnnualDateHelpers.FromDayAndMonth(end.Day, end.Month);
					}
					else
					{
						dateOptions.EndDate = end;
					}
				}
				else
				{
					throw new Exception("Invalid end date.");
				}
			}
		}

		/// <summary>
		/// A seasonal symbol always gets the Seasonal period, and its range comes from the parsed
		/// code; only Daily, DailyWithGaps and Weekly are allowed.
		/// </summary>
		private void ParsePeriod(DateOptions dateOptions, string periodParam)
		{
			bool isSeasonal = dateOptions.SeasonalYears != null;
			if (Int32.TryParse(periodParam, out int periodIndex) && _periods.TryGetValue(periodIndex, out var period))
			{
				if (isSeasonal)
				{
					dateOptions.SelectedPeriod = AggregationType.Seasonal;
					switch (period)
					{
						case AggregationType.DailyWithGaps:
							dateOptions.SelectedSeasonalRange = Ellevo.Data.SeasonalType.DailyWithGaps;
							break;
						case AggregationType.Daily:
							dateOptions.SelectedSeasonalRange = Ellevo.Data.SeasonalType.Daily;
							break;
						case AggregationType.Weekly:
							dateOptions.SelectedSeasonalRange = Ellevo.Data.SeasonalType.Weekly;
							break;
						default:
							throw new Exception("Invalid seasonal range.");
					}
				}
				else
				{
					dateOptions.SelectedPeriod = period;
				}
			}
			else
			{
				throw new Exception("Invalid history period.");
			}
		}

		private void ParseDateOptions(DateOptions dateOptions, string startDateParam, string endDateParam, string periodParam, string daysBackParam)
		{
			ParseDates(dateOptions, startDateParam, endDateParam);
			// In this file StartDate is only set for non-seasonal starts, so a seasonal start
			// alone does not choose StartAndEnd.
			dateOptions.SelectedSpecType = dateOptions.StartDate == null ? HistoryRequestSpecType.NumOfPeriods : HistoryRequestSpecType.StartAndEnd;
			ParsePeriod(dateOptions, periodParam);
			// An end of "-1" with a period count and a non-intraday, non-seasonal period skips the
			// current bar; "0" or empty does not.
			if (dateOptions.SelectedSpecType == HistoryRequestSpecType.NumOfPeriods && dateOptions.SelectedPeriod != AggregationType.Intraday &&
				dateOptions.SelectedPeriod != AggregationType.Seasonal && endDateParam == "-1")
			{
				dateOptions.SkipCurrentBar = true;
			}
			// An unparseable count leaves NumOfPeriods as it was; FixDateOptions later replaces it
			// for count-based tables anyway.
			if (Int32.TryParse(daysBackParam, out int numberOfPeriods))
			{
				dateOptions.NumOfPeriods = numberOfPeriods;
			}
		}

		/// <summary>
		/// The sheet's date count wins. Count-based tables take it as NumOfPeriods; range and
		/// seasonal tables keep only the last realNumberOfDates generated dates. With 10 generated
		/// and 4 on the sheet, start is the 7th date and end the 10th; if the sheet has more, Skip
		/// with a negative count skips nothing and start is the first date.
		/// </summary>
		private void FixDateOptions(DateOptions dateOptions, int realNumberOfDates)
		{
			if (dateOptions.SelectedSpecType == HistoryRequestSpecType.NumOfPeriods)
			{
				dateOptions.NumOfPeriods = realNumberOfDates;
			}

			var isSeasonal = dateOptions.SelectedPeriod == AggregationType.Seasonal;

			if (dateOptions.SelectedSpecType == HistoryRequestSpecType.StartAndEnd || isSeasonal)
			{
				var dateMaker = isSeasonal ? (SeasonalDateMaker.For(dateOptions) as Layout.IHistoryDateMaker)
					: HistoryDateMaker.For(dateOptions);

				IEnumerable<DateTime> dates = dateMaker.GetDates();
				int count = dates.Count();
				DateTime start = dates.Skip(count - realNumberOfDates).First();
				DateTime end = dates.Last();
				if (isSeasonal)
				{
					dateOptions.SeasonalStart = AnnualDateHelpers.FromDayAndMonth(start.Day, start.Month);
					dateOptions.SeasonalEnd = AnnualDateHelpers.FromDayAndMonth(end.Day, end.Month);
				}
				else
				{
					dateOptions.StartDate = start;
					dateOptions.EndDate = end;
				}
			}
		}

		/// <summary>
		/// Returns null for text that is not a data formula or has fewer than 12 arguments.
		/// Argument 0 is the daily-last flag, 1 the symbol, 2 and 3 start and end, 4 the period, 6
		/// the field, 7 blanks, 8 the period count, 9 the average flag, 11 intraday settings or
		/// behaviour bits, and 12 to 16 conversions, lead-lag and rollover.
		/// </summary>
		private ColumnData ParseColumnFormula(string columnFormula)
		{
			DateOptions dateOptions = new DateOptions { };
			SymbolDataBuilder symbolData = new SymbolDataBuilder();
			SimpleHistoryPreferences preferences = new SimpleHistoryPreferences
			{
				Order = TimeSeriesOrder.MostRecentFirst,
				ShowSymbolNameInHeader = false,
				ShowEmptyLineBelowHeader = true,
				UnitCurrencyAlwaysVisible = true,
				KeepExistingFormatting = true
			};

			var parameters = ExcelUtilities.GetParamsFromFormula(ColumnFormula, columnFormula);

			if (parameters == null || parameters.Length < 12)
			{
				return null;
			}

			// The symbol is the text before the first colon.
			var symbolDescriptions = parameters[1].Split(':');
			var symbol = symbolDescriptions[0];

			// Seasonal years are only looked for when there is no colon; each regex match adds one
			// year, and the symbol comes from the first match.
			if (symbolDescriptions.Length == 1)
			{
				// need to check whether we have symbol with seasonal year for ex 'sym^2013^2014'
				MatchCollection mc = Regex.Matches(parameters[1], @"(?<symbol>.+?)\^(?<year>\d{4})");
				if (mc.Count > 0)
				{
					List<int> years = new List<int>();
					foreach (var match in mc)
					{
						if (Int32.TryParse(((Match)match).Groups["year"].Value, out int year))
						{
							years.Add(year);
						}
						else
						{
							return null;
						}
					}
					symbol = mc[0].Groups["symbol"].Value;
					dateOptions.SeasonalYears = years.ToArray();
				}
			}

			// Everything from the last '¹' on is dropped from the symbol.
			var fib = symbol.LastIndexOf('¹');
			if (fib > -1)
			{
				symbol = symbol.Substring(0, fib);
			}

			symbolData.Symbol = symbol;

			// Invalid dates or period codes reject the column instead of failing the table.
			try
			{
				ParseDateOptions(dateOptions, parameters[2], parameters[3], parameters[4], parameters[8]);
			}
			catch
			{
				return null;
			}

			if (!_fields.TryGetValue(Int32.TryParse(parameters[6], out int values) ? values : -1, out var field))
			{
				if (dateOptions.SelectedPeriod == AggregationType.Seasonal)
				{
					field = "Close";
				}
				else
				{
					return null;
				}
			}
			if (Int32.TryParse(parameters[7], out values) && _blanksStrategies.TryGetValue(values, out var blanksStrategy))
			{
				preferences.BlanksStrategy = blanksStrategy;
			}
			else
			{
				return null;
			}
			preferences.IncludeAverage = Int32.TryParse(parameters[9], out values) ? values == 1 : false;
			// Intraday formulas carry compression and ISO settings in argument 11; if these do not
			// parse, the column is rejected.
			if (dateOptions.SelectedPeriod == AggregationType.Intraday)
			{
				var isoOptions = GetIsoOptions(parameters[11]);
				if (isoOptions == null)
				{
					return null;
				}
				dateOptions.IntradayCompression = isoOptions.Item1;
				symbolData.IsoParams = isoOptions.Item2;
			}
			else
			{
				// Otherwise argument 11 is bit flags. DailyLastMode comes from argument 0 unless
				// the period is seasonal, or bit 1 is set with NoFilling, where DailyWithGaps
				// alone gets Current. With behaviour 3, NoFilling and Daily, no mode is set and
				// standard deviation is on.
				bool dailyLast = Int32.TryParse(parameters[0], out values) ? values == 1 : false;
				int behaviour = Int32.TryParse(parameters[11], out values) ? values : 0;
				if (((behaviour & 1) == 0 || preferences.BlanksStrategy != Storm.Layout.BlanksStrategy.NoFilling) && dateOptions.SelectedPeriod != AggregationType.Seasonal)
				{
					dateOptions.DailyLastMode = dailyLast ? DailyLastMode.Previous : DailyLastMode.Current;
				}
				else if (dateOptions.SelectedPeriod == AggregationType.DailyWithGaps)
				{
					dateOptions.DailyLastMode = DailyLastMode.Current;
				}
				preferences.IncludeStandardDeviation = (behaviour & 2) > 0;
			}

			var conversions = new ConversionsBuilder();
			// Currency, unit, lead-lag and rollover are read only when there are at least 17
			// arguments.
			if (parameters.Length > 16)
			{
				conversions.Currency = GetCurrency(parameters[12]);
				var unitAndConversion = GetUnitAndConversion(parameters[13]);
				conversions.Unit = unitAndConversion.Item1;
				conversions.UnitConversionFactor = unitAndConversion.Item2;

				symbolData.LeadLag = GetLeadLag(parameters[14], parameters[15]);
				symbolData.Rollover = GetRollover(parameters[16]);
			}
			conversions.Precision = SymbolPrecision.UniformSignificantDigits;
			symbolData.Conversions = new Conversions(conversions);

			return new ColumnData { SymbolDataBuilder = symbolData, Field = field, DateOptions = dateOptions, Preferences = preferences };
		}

		private Tuple<int, ISOParams> GetIsoOptions(string isoOptionsParam)
		{
			// The pattern is not anchored, so it may match inside longer text. "5I:3:10:2" gives
			// compression 5, mode 3, n 10, options 2; a mode above 3 returns the compression with
			// null ISO settings.
			Match match = Regex.Match(isoOptionsParam, @"(\d+)I:(\d+):(\d+):(\d+)");
			if (match.Success)
			{
				if (!Int32.TryParse(match.Groups[1].Value, out int compression))
				{
					return null;
				}
				if (!Int32.TryParse(match.Groups[2].Value, out int mode))
				{
					return null;
				}
				ISOParams isoOptions = null;
				switch (mode)
				{
					case 0:
						isoOptions = ISOParams.Make(ISOType.GraphERNever);
						break;
					case 1:
						isoOptions = ISOParams.Make(ISOType.GraphERNormal);
						break;
					case 2:
						isoOptions = ISOParams.Make(ISOType.GraphERForce);
						break;
					case 3:
						Int32.TryParse(match.Groups[3].Value, out int n);
						Int32.TryParse(match.Groups[4].Value, out int options);
						isoOptions = ISOParams.Make(n, options);
						break;
					default:
						break;
				}
				return Tuple.Create(compression, isoOptions);
			}
			return null;
		}

		private string GetCurrency(string currencyParam)
		{
			// Empty or "0" means no currency.
			if (String.IsNullOrEmpty(currencyParam) || currencyParam == "0")
			{
				return null;
			}
			return currencyParam;
		}

		private ValueTuple<string, double?> GetUnitAndConversion(string unitAndConversionParam)
		{
			// " bbl(0.5) " gives unit "BBL" and factor 0.5; a factor that does not parse in the
			// current culture, or is not positive, leaves the unit with a null factor, and unit
			// "0" gives both null.
			var match = Regex.Match(unitAndConversionParam, @"\s*(?<unit>\w+)\((?<conversion>.*)\)\s*");
			string unit = null;
			double? multiplier = null;
			if (match.Success && match.Groups["unit"].Value != "0")
			{
				unit = match.Groups["unit"].Value.ToUpper();
				var conversion = match.Groups["conversion"].Value;
				if (Double.TryParse(conversion, out double conversionFactor) && conversionFactor > 0)
				{
					multiplier = conversionFactor;
				}
			}
			return new ValueTuple<string, double?>(unit, multiplier);
		}

		private LeadLagOptions GetLeadLag(string typeParam, string periodParam)
		{
			// An unknown type or a zero period gives no lead-lag.
			if (_leadLagTypes.TryGetValue(typeParam.ToUpper(), out var leadLagType) &&
				Int32.TryParse(periodParam, out int period) && period != 0)
			{
				return new LeadLagOptions(leadLagType, period);
			}
			return null;
		}

		private Ellevo.Data.RolloverOptions GetRollover(string rolloverParam)
		{
			// A positive integer uses the count constructor; any other non-empty text, negative
			// numbers included, goes to the string constructor.
			if (String.IsNullOrEmpty(rolloverParam) || rolloverParam == "0")
			{
				return null;
			}
			if (Int32.TryParse(rolloverParam, out int rollover) && rollover > 0)
			{
				return new Ellevo.Data.RolloverOptions(rollover);
			}
			return new Ellevo.Data.RolloverOptions(rolloverParam);
		}
	}
}
