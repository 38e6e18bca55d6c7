/*
 * Converts LIMSR/LIMCS worksheet formulas into history tables. Finding formula cells, parsing a
 * formula into a LimTableData, fetching the data and building a deferred insert action all happen
 * here. Parsing strips quotes, splits the argument list at top-level commas and sends entries
 * containing "=" to a key/value dictionary. The remaining positional entries go to the subclass's
 * ParseTableFormula. The resulting table data is then turned into DateOptions and HistoryOptions.
 * Fetching runs inside a progress window, and the conversion resolves to a list of actions that
 * insert the data next to the formula cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Ellevo.Data;
using Storm.DataSource;
using Storm.Layout;
using System.Text.RegularExpressions;

namespace Storm.Ui
{
    /// <summary>
    /// Settings read from one LIM table formula; SymbolHeaders and FieldHeaders hold the range
    /// address text taken from the formula, not cell values.
    /// </summary>
    class LimTableData
    {
        public string SymbolHeaders { get; set; }
        public string FieldHeaders { get; set; }
        public TimeSeriesOrder Order { get; set; }
        public QuotesDirection Direction { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public HistoryRequestSpecType SelectedSpecType { get; set; }
        public int? PeriodsBack { get; set; }
        public string Period { get; set; }
        /// <summary>
        /// Defaults to true and is not changed by the parsers shown; it feeds
        /// ShowEmptyLineBelowHeader.
        /// </summary>
        public bool InsertEmptyRow { get; set; } = true;
        public BlanksStrategy BlanksStrategy { get; set; }
        public DailyLastMode DateOptions { get; set; }
        public ColumnDisplay ColumnDisplay { get; set; }
    }

    /// <summary>
    /// Shared parsing and fetching for LIM formulas; T is the table data type that the subclass's
    /// ParseTableFormula fills.
    /// </summary>
    abstract class LimConverterBase<T> : IHistoryConverter where T : LimTableData
    {
        /// <summary>
        /// The params group is greedy, so it runs to the last ')' in the formula and keeps nested
        /// calls such as DATE(...) intact.
        /// </summary>
        private static readonly Regex _tableFormulaPattern = new Regex($@"(LIMSR|LIMCS)\((?<params>.*)\)", RegexOptions.Compiled);
        /// <summary>
        /// Recognizes relative start dates such as "LAST-10" or "TODAY()-5"; the number group is
        /// everything after the dash.
        /// </summary>
        private static Regex _periodBackPattern = new Regex(@"((LAST)|(TODAY\(\)))-(?<number>.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex _nowPattern = new Regex(@"(LAST)|(TODAY\(\))$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        public abstract string ColumnFormula { get; }
        public abstract string DateFormula { get; }

        public Predicate<Microsoft.Office.Interop.Excel.Range> DateCondition
        {
            get
            {
                // Accepts every range.
                return x => true;
            }
        }

        /// <summary>
        /// Lists symbol texts in any LIM table on the sheet that SymbolManager cannot resolve. A
        /// table whose parsing or symbol reading throws is skipped silently, so one bad formula
        /// does not stop the scan.
        /// </summary>
        public virtual IEnumerable<string> FindUnknownSymbols(Worksheet sheet)
        {
            var tables = FindLIMTables(sheet);
            var unknownSymbols = new List<string>();
            foreach(var table in tables)
            {
                try
                {
                    var symbolCells = CollectSymbols(table.SymbolHeaders, sheet);
                    // Despite the variable name, this keeps the non-null entries for which
                    // SymbolManager.Find returns null, i.e. the unknown ones.
                    var knownsymbols = symbolCells.Where(x => x != null && SymbolManager.Find(x) == null).ToList();
                    unknownSymbols.AddRange(knownsymbols);
                }
                catch
                {

                }
            }
            
            return unknownSymbols;
        }

        /// <summary>
        /// Parses every cell found by ColumnFormula whose formula text begins with "=", so cells
        /// that only show a value are ignored.
        /// </summary>
        private List<T> FindLIMTables(Worksheet sheet)
        {
            var tables = new List<T>();
            var cells = sheet.FindAllCells(ColumnFormula);
            foreach (Range cell in cells)
            {
                var formula = cell.Formula as string;
                if (formula.StartsWith("="))
                {
                    
                    var table = ParseTableFormula(formula, sheet);
                    tables.Add(table);
                }
            }
            return tables;
        }

        /// <summary>
        /// Example: =LIMSR(A1:A3,B1:B3,"1 day",LAST-10,"sort=descend") gives params A1:A3,B1:B3,"1
        /// day",LAST-10,"sort=descend". With quotes removed, this yields positional [A1:A3, B1:B3,
        /// 1 day, LAST-10] and optional {sort: descend}.
        /// </summary>
        protected T ParseTableFormula(string formula, Worksheet worksheet)
        {
            var paramsString = _tableFormulaPattern.Match(formula).Groups["params"].Value;
            // Quotes are removed before splitting, so a comma inside a quoted string still splits;
            // only parentheses protect commas.
            var parameters = SplitTopLevel(paramsString.Replace("\"", ""));
            // Any argument containing "=" is treated as optional, whatever its position.
            var paramaters = parameters.Where(s => !s.Contains("=")).ToArray();
            var optional = parameters.Where(s => s.Contains("=")).ToArray();
            var optionalDictionary = ParseOptionalParameters(optional);
            return ParseTableFormula(paramaters, optionalDictionary, worksheet);
        }

        protected abstract T ParseTableFormula(string[] parameters, Dictionary<string, string> optional, Worksheet worksheet);

        /// <summary>
        /// Splits on commas outside parentheses. "A1,DATE(2020,1,1),x" gives three parts because
        /// depth is 1 inside DATE. An empty input still returns one empty entry.
        /// </summary>
        private static List<string> SplitTopLevel(string s)
        {
            var result = new List<string>();
            var depth = 0;
            var start = 0;
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')') depth--;
                else if (s[i] == ',' && depth == 0)
                {
                    result.Add(s.Substring(start, i - start));
                    start = i + 1;
                }
            }
            result.Add(s.Substring(start));
            return result;
        }

        /// <summary>
        /// Reads every cell of the address as text. A cell holding a number makes the (string) cast
        /// throw InvalidCastException, while an empty cell yields null.
        /// </summary>
        protected List<string> CollectSymbols(string excelRange, Worksheet worksheet)
        {
            var r = worksheet.Range[excelRange];
            List<string> symbols = new List<string>();
            var symbolCells = r.EnumerateCells();
            foreach (var sc in symbolCells)
            {
                symbols.Add((string)sc.Value2);
            }
            return symbols;
        }

        /// <summary>
        /// Each entry is split on '='; anything after a second '=' is dropped. A repeated key makes
        /// Dictionary.Add throw, and keys are matched case-sensitively.
        /// </summary>
        private Dictionary<string, string> ParseOptionalParameters(string[] optionalParams)
        {
            var dict = new Dictionary<string, string>();
            foreach(var param in optionalParams)
            {
                var keyValuePair = param.Split('=');
                var key = keyValuePair[0];
                var value = keyValuePair[1];
                dict.Add(key, value);
            }
            return dict;
        }
        /// <summary>
        /// Returns null for "today"/"last" style inputs and for anything unparseable, so null means
        /// an open end.
        /// </summary>
        protected DateTime? ParseLimDate(string dateString)
        {
            // "TODAY" is compared case-insensitively, while "TODAY()" and "last" must match
            // exactly or be all upper case.
            if (dateString == "TODAY()" || dateString == "last" || dateString == "LAST" || dateString.ToUpper() == "TODAY")
            {
                return null;
            }
            else
            {
                try
                {
                    // DateTime.Parse uses the current culture, so "03/04/2020" may read
                    // differently on different machines.
                    return DateTime.Parse(dateString);
                }
                catch (FormatException)
                {
                    double d;
                    // A numeric string is taken as an Excel serial date; e.g. 43831 gives
                    // 2020-01-01. A serial equal to today also returns null.
                    if (double.TryParse(dateString, out d))
                    {
                        var dt= DateTime.FromOADate(d);
                        if (dt == DateTime.Today) return null;
                        return dt;
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// A relative start such as "LAST-10" sets PeriodsBack = 10 and the NumberOfPeriods spec,
        /// and toDate is ignored. Otherwise both bounds are evaluated and parsed as a Period spec.
        /// </summary>
        protected void ParseLimDateOptions(string fromDate, string toDate, LimTableData tableData, Worksheet worksheet)
        {
            var periodBackMatch = _periodBackPattern.Match(fromDate);
            if (periodBackMatch.Success)
            {
                // int.Parse throws for a non-integer suffix such as "LAST-x", which makes the
                // whole table fail to parse.
                var number = int.Parse(periodBackMatch.Groups["number"].Value);
                tableData.PeriodsBack = number;
                tableData.SelectedSpecType = HistoryRequestSpecType.NumberOfPeriods;
            }
            else
            {
                var fromDateString = TryEvaluate(fromDate, worksheet);
                var toDateString = TryEvaluate(toDate, worksheet);
                var startDate = ParseLimDate(fromDateString);
                var endDate = ParseLimDate(toDateString);
                tableData.StartDate = startDate;
                tableData.EndDate = endDate;
                tableData.SelectedSpecType = HistoryRequestSpecType.Period;
            }
        }

        /// <summary>
        /// Evaluates the formula text on the sheet and returns the invariant-culture string of the
        /// result. When the result is one of the listed codes, it returns the original text
        /// instead.
        /// </summary>
        protected string TryEvaluate(string input, Worksheet worksheet)
        {
            var evaluated = Convert.ToString(ExcelUtilities.Evaluate(input, worksheet), System.Globalization.CultureInfo.InvariantCulture);
            switch (evaluated)
            {
                case "-2146826281":
                case "-2146826246":
                case "-2146826259":
                case "-2146826288":
                case "-2146826252":
                case "-2146826265":
                case "-2146826273":
                    return input; // undanne error, bolje ispuni ostatak tabele nego da padne Import
                default:
                    return evaluated;
            }            
        }

        /// <summary>
        /// Builds the HistoryOptions for the table and runs the metadata and time series fetchers
        /// inside the progress window. It also stores a serialized TableInfo in Description.
        /// </summary>
        protected HistoryOptions GetTimeSeries(IList<SymbolData> symbols, DateOptions dateOptions, LimTableData tableData, ConnectionSet connectionSet)
        {
            var options = new HistoryOptions();

            options.Symbols = symbols;
            options.DateOptions = dateOptions;
            options.MovingAverageIntervals = new List<int>();
            // The same preferences object is shared by options and tableInfo, so later changes to
            // one show in both.
            options.MarkerName = "GvTableInfo";
            var preferences = new SimpleHistoryPreferences()
            {
                StaticData = StaticDataBehavior.Omit,
                Order = tableData.Order,
                QuotesDirection = tableData.Direction,
                ShowEmptyLineBelowHeader = tableData.InsertEmptyRow,
                IncludeAverage = false,
                BlanksStrategy = tableData.BlanksStrategy,
                KeepExistingFormatting = true,
                ColumnDisplay = tableData.ColumnDisplay
            };
            options.Preferences = preferences;

            var tableInfo = new TableInfo()
            {
                DateOptions = dateOptions,
                MovingAverageIntervals = new int[] { },
                NumberOfResultLeafs = symbols.Count,
                WorkbookVersion = WorkbookVersions.Current,
                Version = GetType().Assembly.GetName().Version,
                Options = preferences
            };
            
            var metadataFetcher = new MetaDataMultiFetcher(connectionSet.MarketConnection, symbols.Select(s => s.Symbol));
            var fetcher = new FetcherWrapper(connectionSet, options, null);
            FetcherProgressWindow.Run(
                    async (progress, ct) =>
                    {
                        // Metadata is awaited before the time series fetch starts; the two do not
                        // run concurrently.
                        var metadata = await metadataFetcher.Start(progress, ct);
                        var timeSeries = await fetcher.Start(progress, ct);
                        options.TimeSeries = timeSeries;
                        options.Metadata = metadata;
                        // The fetched dates are copied onto dateOptions, which is the same object
                        // referenced by options and tableInfo.
                        dateOptions.PrefetchedDates = new SortedSet<DateTime>(timeSeries.GetDates());
                    });

            // PeriodsBack.Value is safe here because ParseLimDateOptions sets PeriodsBack whenever
            // it selects NumberOfPeriods.
            tableInfo.NumberOfPeriods = tableData.SelectedSpecType == HistoryRequestSpecType.NumberOfPeriods ?
                tableData.PeriodsBack.Value : dateOptions.GetNumberOfPeriods();
            
            options.Description = PropertyStore.Save(tableInfo);
            
            return options;
        }

        /// <summary>
        /// Maps the period text case-insensitively: "1 week" and "1 weeks" both give Weekly. Any
        /// other text, such as "2 days", throws ArgumentException, and a null Period throws when
        /// upper-cased.
        /// </summary>
        protected DateOptions GetDateOptions(LimTableData tableData)
        {
            var dateOptions = new DateOptions();
            dateOptions.SelectedPeriod = AggregationType.Daily;
            dateOptions.SelectedSpecType = tableData.SelectedSpecType;
            dateOptions.NumOfPeriods = tableData.PeriodsBack;
            dateOptions.DailyLastMode = tableData.DateOptions;
            switch (tableData.Period.ToUpper())
            {
                case "1 DAY":
                    dateOptions.SelectedPeriod = AggregationType.Daily;
                    break;
                case "1 WEEK":
                case "1 WEEKS":
                    dateOptions.SelectedPeriod = AggregationType.Weekly;
                    break;
                case "1 MONTH":
                    dateOptions.SelectedPeriod = AggregationType.Monthly;
                    break;
                case "1 YEAR":
                    dateOptions.SelectedPeriod = AggregationType.Yearly;
                    break;
                default:
                    throw new ArgumentException("Unknown history period");
            }

            // Missing bounds stay null rather than being normalized.
            dateOptions.StartDate = tableData.StartDate.HasValue ? dateOptions.Normalize(tableData.StartDate.Value) : default(DateTime?);
            dateOptions.EndDate = tableData.EndDate.HasValue ? dateOptions.Normalize(tableData.EndDate.Value) : default(DateTime?);
            return dateOptions;
        }

        /// <summary>
        /// Maps skip_opt case-insensitively; an unknown value falls back to IncludeData, the same
        /// as SKIP_ALL_NAN.
        /// </summary>
        protected DailyLastMode GetLastDailyMode(string option)
        {
            switch (option.ToUpper())
            {
                case "SKIP_ALL_NAN":
                    return DailyLastMode.IncludeData;
                case "SKIP_ANY_NAN":
                    return DailyLastMode.IncludeAll;
                default:
                    return DailyLastMode.IncludeData;
            }
        }

        public abstract Task<IEnumerable<Action>> ConvertTimeTable(Worksheet sheet, Range cell, bool markConvertedCells, ConnectionSet connectionSet);
    }
    
    /// <summary>
    /// Handles LIMSR formulas: positional arguments are symbol range, field range, period, from
    /// date and an optional to date.
    /// </summary>
    class LimConverter : LimConverterBase<LimTableData>
    {
        private static readonly Regex _tableFormulaPattern = new Regex($@"LIMSR\((?<params>.*)\)", RegexOptions.Compiled);

        public override string ColumnFormula
        {
            get
            {
                return "LIMSR(";
            }
        }

        public override string DateFormula
        {
            get
            {
                return "LIMSR(";
            }
        }

        /// <summary>
        /// The returned task is already complete when this returns, because GetActions sets its
        /// result synchronously.
        /// </summary>
        public override Task<IEnumerable<Action>> ConvertTimeTable(Worksheet sheet, Range cell, bool markConvertedCells, ConnectionSet connectionSet)
        {
            var value = cell.Value2;
            var actionsTask = new TaskCompletionSource<IEnumerable<Action>>();
            GetActions(sheet, cell, actionsTask, connectionSet);
            return actionsTask.Task;
        }

        /// <summary>
        /// Any exception while parsing or fetching produces an empty action list instead of a
        /// faulted task.
        /// </summary>
        private void GetActions(Worksheet sheet, Range cell, TaskCompletionSource<IEnumerable<Action>> cs, ConnectionSet connectionSet)
        {
            try
            {
                var tableData = ParseTableFormula(cell.Formula as string, sheet);
                var symbolCells = CollectSymbols(tableData.SymbolHeaders, sheet);
                var symbolData = GetSymbolData(tableData, sheet);
                var dateOptions = GetDateOptions(tableData);
                var options = GetTimeSeries(symbolData, dateOptions, tableData, connectionSet);

                // The insert target starts one column right of the formula cell for horizontal
                // tables and one row below for vertical ones.
                Action insert = () =>
                {
                    if(options.Preferences.QuotesDirection == QuotesDirection.Horizontal)
                    {
                        cell = cell.Offset[0, 1];
                    } else
                    {
                        cell = cell.Offset[1, 0];
                    }
                    var result = InsertHelpers.InsertHistoryData(cell, options, null, false, false, null);
                    Inserter.Insert(cell.Application, result, true, "Insertion in progress", "Inserting history data");
                };
                // When every fetched series is empty, the action list still has one entry, but it
                // does nothing.
                if (options.TimeSeries.All(x => !x.Any()))
                {
                    insert = () => { return; };
                }
                var action = new Action[] { insert };
                cs.SetResult(action);
            }
            catch
            {
                var action = new Action[] { };
                cs.SetResult(action);
            }
        }

        /// <summary>
        /// Pairs symbol cells with field cells by position; Zip stops at the shorter range, so
        /// extra cells in either range are ignored.
        /// </summary>
        private IList<SymbolData> GetSymbolData(LimTableData tableData, Worksheet worksheet)
        {
            var symbols = worksheet.Range[tableData.SymbolHeaders].EnumerateCells();
            var fields = worksheet.Range[tableData.FieldHeaders].EnumerateCells();
            return symbols.Zip(fields, (s, f) => {
                // The "as string" cast gives null for non-text cells. Symbols that cannot be found
                // are replaced by "#N/A" rather than dropped, which keeps positions aligned.
                var symbol = SymbolManager.Find(s.Value2 as string);
                if(symbol == null)
                {
                    symbol = "#N/A";
                }
                // An empty or non-text field cell defaults to the "Close" field.
                var data = new SymbolDataBuilder() { Symbol = symbol, SelectedFields = new[] { (f.Value2 as string) ?? "Close" }.ToList() };
                return new SymbolData(data);
            }).ToList();
        }

        /// <summary>
        /// Needs at least four positional arguments or indexing throws; the fifth (to date) is
        /// optional.
        /// </summary>
        protected override LimTableData ParseTableFormula(string[] parameters, Dictionary<string, string> optional, Worksheet worksheet)
        {
            var lim = new LimTableData();
            lim.SymbolHeaders = parameters[0];
            lim.FieldHeaders = parameters[1];
            // The period argument is evaluated, so it may be a cell reference or formula that
            // yields text such as "1 month".
            lim.Period = TryEvaluate(parameters[2],worksheet);
            ParseLimDateOptions(parameters[3], parameters.Length > 4 ? parameters[4] : null, lim, worksheet);

            // Sort and plot values are compared case-sensitively. A missing sort key gives
            // EndToBegin, and any value other than "descend" gives BeginToEnd. A missing plot key
            // gives Vertical, and any value other than "vertical" gives Horizontal.
            lim.Order = optional.GetOrDefault("sort", TimeSeriesOrder.EndToBegin, s => s == "descend" ? TimeSeriesOrder.EndToBegin : TimeSeriesOrder.BeginToEnd);
            lim.Direction = optional.GetOrDefault("plot", QuotesDirection.Vertical, s => s == "vertical" ? QuotesDirection.Vertical : QuotesDirection.Horizontal);
            lim.DateOptions = optional.GetOrDefault("skip_opt", DailyLastMode.IncludeData, GetLastDailyMode);
            lim.BlanksStrategy = optional.GetOrDefault("fill_opt", BlanksStrategy.Default, GetBlanksStrategy);
            return lim;
        }

        /// <summary>
        /// Maps fill_opt case-insensitively. All four nearest and interpolation variants give
        /// Interpolation, and unknown values give Default, the same as FILL_BLANK.
        /// </summary>
        private BlanksStrategy GetBlanksStrategy(string option)
        {
            switch (option.ToUpper())
            {
                case "FILL_FORWARD":
                    return BlanksStrategy.PrevValue;
                case "FILL_END":
                    return BlanksStrategy.NextValue;
                case "FILL_BACKWARD":
                    return BlanksStrategy.LastValue;
                case "FILL_BLANK":
                    return BlanksStrategy.Default;
                case "FILL_NAN":
                    return BlanksStrategy.NaN;
                case "FILL_NEAREST":
                    return BlanksStrategy.Interpolation;
                case "FILL_INTERPOLATE_LINEAR":
                    return BlanksStrategy.Interpolation;
                case "FILL_INTERPOLATE_GEOMETRIC":
                    return BlanksStrategy.Interpolation;
                case "FILL_INTERPOLATE_LOGARITHMIC":
                    return BlanksStrategy.Interpolation;
                default:
                    return BlanksStrategy.Default;
            }
        }
    }

    static class DictonaryExtension
    {
        /// <summary>
        /// The mapping function is applied only when the key exists; the default is returned as is.
        /// </summary>
        public static T GetOrDefault<K, V, T>(this Dictionary<K, V> dict, K key, T defaultValue, Func<V, T> map)
        {
            V value;
            if (dict.TryGetValue(key, out value))
            {
                return map(value);
            }
            return defaultValue;
        }
    }
}
