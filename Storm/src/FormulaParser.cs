/*
 * Turns spreadsheet cell formulas for the Gv- and Mv-prefixed getter functions, and RTD calls on
 * storm.rtd, into typed formula objects. Every parser starts the same way. __formulaNameRegEx
 * finds the first function call, and a parenthesis scan that ignores quoted text cuts out its
 * argument text. Split(true) separates the arguments, and the caller's evaluator maps each raw
 * argument to its value before Unescape and StripQuotes clean it. Kind-specific parsers then read
 * positional arguments, with shared helpers turning currency, unit, precision, lead/lag, rollover,
 * blank and date options into builder fields. An Mv prefix shifts several argument positions by
 * one to make room for a curve version, and the only static state is read-only regexes, an alias
 * map and constants.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Strings;
using QuadeRex.Text;
using Ellevo.Data;
using Storm.Layout;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PriceSelection = Ellevo.Data.PriceSelection;

namespace Storm
{
    /// <summary>
    /// Parses strings with RTD getter formulae, such as "=GvDaily("ES1 Index"; "LAST"; ...).
    /// </summary>
    public static class FormulaParser
    {
        /// <summary>
        /// Matches the start of a getter call in one of two forms. The first is a Gv or Mv prefix,
        /// then a known function name, then "(". The second is RTD("storm.rtd", , "name", whose
        /// third argument supplies the name. IgnorePatternWhitespace makes the line break and
        /// indentation inside the pattern insignificant, and IgnoreCase lets "gvdaily(" match. In
        /// the RTD form the prefix group takes no part, so its value is empty and callers treat the
        /// call as Gv. Match index plus length points just past the opening parenthesis, or past
        /// the name argument and its comma.
        /// </summary>
        private static readonly Regex __formulaNameRegEx
            = new Regex(@"(?<prefix>Gv|Mv)(?<type>Daily|Weekly|Monthly|Quarterly|Yearly|ContractsMonthly|Intraday|OptionChain|Quote|OptionAnalytics|ForwardCurve|EditableQuote|Moneyness|TableData|TableIndex|TableMetadata|TableHeader|TableSubheader|Description|CurveHeader
			   |CurveDateVersion|DailyCurveSeries|HourlyCurveSeries|MinutelyCurveSeries|BussinesCurveSeries|WeeklyCurveSeries|MonthlyCurveSeries|QuarterlyCurveSeries|YearlyCurveSeries|CurveSeriesHeader)\(
			   |RTD\(""storm.rtd"",\s*,\s*""(?<type>[a-z]+)"",",
                RegexOptions.IgnoreCase | RegexOptions.Compiled
                | RegexOptions.IgnorePatternWhitespace);

        /// <summary>
        /// Matches a whole cell text that is exactly one GvDescription call, optionally qualified
        /// with Storm.ExcelMacros.. It captures the first argument when that argument is a literal
        /// double-quoted string followed by a comma. A first argument given as a reference, or any
        /// text after the closing parenthesis, makes the match fail.
        /// </summary>
        public static readonly Regex DescriptionFormula
            = new Regex("^=(Storm\\.ExcelMacros\\.)?GvDescription\\(\"(?<symbol>[^\"]+)\",.*\\)$");

        /// <summary>
        /// Extra spellings for aggregation methods, compared case-insensitively and tried only
        /// after a direct enum-name parse fails, so "AVG" and "avg" both map to Avg.
        /// </summary>
        private static readonly StringMap<FieldAggregationMethod, StringMap.CaseInsensitiveComparer> __aggrMethodAliases
            = StringMap.CaseInsensitive(
                new MapBuilder<string, FieldAggregationMethod>
                {
                    { "avg", FieldAggregationMethod.Avg },
                    { "open", FieldAggregationMethod.Open },
                    { "high", FieldAggregationMethod.High },
                    { "low", FieldAggregationMethod.Low },
                    { "close", FieldAggregationMethod.Close },
                    { "total", FieldAggregationMethod.Total }
                });

        /// <summary>
        /// Separator of the older two-part aggregation syntax such as "open-close", read by
        /// TryParseOldFormat inside GetAggregationMethod.
        /// </summary>
        private static readonly char[] __oldAggrFormatSplitter = new char[] { '-' };

        private const string RolloverErrorMessage = "ERROR: invalid rollover options";

        /// <summary>
        /// Blank or whitespace-only version text yields CurveVersionLabel.Final; any other text is
        /// passed to the label constructor as written.
        /// </summary>
        private static CurveVersionLabel TryParseCurveVersion(string rawCurveVersion)
        {
            return !string.IsNullOrWhiteSpace(rawCurveVersion)
                ? new CurveVersionLabel(rawCurveVersion)
                : CurveVersionLabel.Final;
        }

        /// <summary>
        /// Finds the first getter call in str and returns its argument text with the lowercased
        /// function name and whether the prefix was Mv. The scan adds one per "(" and subtracts one
        /// per ")", ignoring both inside double quotes, and ends at the ")" that brings the count
        /// to zero. For =GvDaily("a(b";F(1)) the quoted "(" is skipped and F(1) raises then lowers
        /// the count, so the parameters are "a(b";F(1). A doubled quote toggles out of the string
        /// and straight back in. Null input, no match or unbalanced parentheses return false with
        /// info null.
        /// </summary>
        private static bool TryFindGvFormula(string str, out ParsedFormulaInfo info)
        {
            info = null;
            if (str == null) return false;
            var collection = FormulaParser.__formulaNameRegEx.Matches(str);
            if (collection.Count <= 0)
            {
                return false;
            }
            // Only the first match is used, so in a cell holding two getter calls the second one
            // is not seen here.
            Match match = collection[0];
            var mvPrefix = string.Equals("mv", match.Groups["prefix"].Value, StringComparison.OrdinalIgnoreCase);
            var type = match.Groups["type"].Value?.ToLower();
            var numParenthesis = 1;
            var insideQuotes = false;
            // The counter starts at 1 for the opening parenthesis already consumed by the match;
            // for the RTD form the scan begins after the name argument's comma but still counts
            // RTD's own parenthesis.
            var parametersStart = match.Index + match.Length;
            for (var i = parametersStart; i < str.Length; i++)
            {
                var ch = str[i];
                if (insideQuotes)
                {
                    if (ch == '"')
                    {
                        insideQuotes = false;
                    }
                }
                else
                {
                    switch (ch)
                    {
                        case '(':
                            numParenthesis++;
                            break;

                        case '"':
                            insideQuotes = true;
                            break;

                        case ')':
                            if (--numParenthesis == 0)
                            {
                                info = new ParsedFormulaInfo
                                {
                                    MvPrefix = mvPrefix,
                                    Type = type,
                                    Parameters = str.Substring(parametersStart, i - parametersStart)
                                };
                                return true;
                            }
                            break;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the same scan as TryFindGvFormula but returns a tuple of success flag, lowercased
        /// function name and argument text, without the Mv flag. The default tuple (false, null,
        /// null) covers null input, no match, and a call whose closing parenthesis never balances.
        /// </summary>
        private static (bool, string, string) FindGvFormula(string s)
        {
            if (s == null) return default;
            var collection = FormulaParser.__formulaNameRegEx.Matches(s);
 
          if (collection.Count == 0)
            {
                return default;
            }
            Match match = collection[0];
            var type = match.Groups["type"].Value?.ToLower();
            var numParenthesis = 1;
            var insideQuotes = false;
            var parametersStart = match.Index + match.Length;
            for (var i = parametersStart; i < s.Length; i++)
            {
                var ch = s[i];
                if (insideQuotes)
                {
                    if (ch == '"')
                    {
                        insideQuotes = false;
                    }
                }
                else
                {
                    switch (ch)
                    {
                        case '(':
                            numParenthesis++;
                            break;

                        case '"':
                            insideQuotes = true;
                            break;

                        case ')':
                            if (--numParenthesis == 0)
                            {
                                return (true, type, s.Substring(parametersStart, i - parametersStart));
                            }
                            break;
                    }
                }
            }
            return default;
        }

        /// <summary>
        /// Reports whether formula is a call whose captured name is description and whose second
        /// argument is the literal text true or false. It also returns the argument count from
        /// Split(true). The second argument is read raw, without evaluation, so a reference there
        /// gives false. With fewer than two arguments, ElementAt(1) throws
        /// ArgumentOutOfRangeException. For any other function, or none, the count is 0.
        /// </summary>
        public static bool IsDescriptionFormula(string formula, out int paramsCount)
        {
            var (isGvFormula, formulaName, providedFormula) = FormulaParser.FindGvFormula(formula);
            if ("description".Equals(formulaName, StringComparison.OrdinalIgnoreCase) && isGvFormula)
            {
                var @params = providedFormula.Split(true);
                paramsCount = @params.Count();
                return bool.TryParse(@params.ElementAt(1), out _);
            }
            paramsCount = 0;
            return false;
        }

        /// <summary>
        /// Evaluator for a formula read without its worksheet: each argument stands for itself.
        /// </summary>
        public static string ResolveSymbol(string parameter) => parameter;

        /// <summary>
        /// Extracts the literal symbol from a GvDescription cell via DescriptionFormula. It returns
        /// null for null input, non-matching text, or a symbol given by reference.
        /// </summary>
        public static string ParseSymbolFromDescription(string formula)
        {
            if (formula != null)
            {
                var m = DescriptionFormula.Match(formula);
                if (m.Success)
                {
                    var group = m.Groups["symbol"];
                    if (group.Success)
                    {
                        return group.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Names the first getter call as "Gv" plus the captured name in its original case, so Mv
        /// calls and RTD calls also come back Gv-prefixed; "mvdaily(" gives "Gvdaily". Unlike
        /// IsFormula, it does not check that the parentheses close.
        /// </summary>
        public static bool IsGvFormula(string formula, out string formulaName)
        {
            if (formula != null)
            {
                var collection = FormulaParser.__formulaNameRegEx.Matches(formula);
                if (collection.Count > 0)
                {
                    var m = collection[0];
                    if (m.Success)
                    {
                        var group = m.Groups["type"];
                        if (group.Success)
                        {
                            formulaName = "Gv" + group.Value;
                            return true;
                        }
                    }
                }
            }
            formulaName = null;
            return false;
        }

        /// <summary>
        /// Builds a TableHeaderFormula. Evaluated argument 0 is the symbol, and argument 1 is the
        /// curve date, parsed from both its raw and evaluated forms. A raw argument 2 that is
        /// itself a TableSubheader call supplies the curve version from its second argument and an
        /// entitlement group index from its third. With the Mv prefix, raw argument 2 is the curve
        /// version instead, and metadata formulas begin at argument 4 rather than 3. Each later
        /// argument must be a getter call: TableMetadata values naming this symbol are collected,
        /// and every call is parsed as metadata.
        /// </summary>
        public static TableHeaderFormula ParseTableHeaderFormula(string formula, Func<string, string> evaluator)
        {
            if (!TryFindGvFormula(formula, out var info))
            {
                ExceptionHelpers.Throw("ERROR: Invalid table header.");
                return null;
            }
            // The raw argument texts are kept alongside the evaluated ones because the curve-date
            // parser, the subheader check and the metadata parsers work on formula text rather
            // than on what it evaluates to.
            var parameters = info.Parameters.Split(true).ToArray();
            var args = parameters.Select(evaluator).Select(x => x.Unescape()).Select(StripQuotes).ToArray();
            var symbol = args[0];
            var curveDate = CurveDateParser.ParseCurveDate(parameters[1], args[1]);
            var curveVersion = CurveVersionLabel.Final;
            int? entitlementGroupIndex = null;

            // TrySplitRaw lowercases the name, so the case-insensitive compare matches
            // "tablesubheader" however it was typed. params2 holds unevaluated texts, and an
            // entitlement index that is not a literal integer stays null.
            if (TrySplitRaw(parameters[2], out var name, out var params2) &&
                name.Equals("tablesubheader", StringComparison.OrdinalIgnoreCase) && params2.Any())
            {
                curveVersion = params2.Length > 1 ? TryParseCurveVersion(params2[1]) : CurveVersionLabel.Final;
                entitlementGroupIndex = params2.Length > 2 && int.TryParse(params2[2], out var index) ? index : (int?)null;
            }
            int argsIndex = 3;
            // This assignment runs after the subheader branch, so with the Mv prefix it replaces
            // any version taken from a subheader.
            if (info.MvPrefix)
            {
                argsIndex = 4;
                curveVersion = TryParseCurveVersion(parameters[2]);
            }
            // Both helpers receive the raw parameters and the same starting index; the metadata
            // values are matched against the evaluated symbol.
            var allMetadataParameters = FormulaParser.GetMetadataParameters(symbol, parameters, argsIndex).ToReadOnlyArray();
            var metadataFormulas = FormulaParser.ParseMetadataFormulas(symbol, parameters, argsIndex, evaluator).ToArray();
            return new TableHeaderFormula(symbol, entitlementGroupIndex, curveDate, curveVersion, allMetadataParameters, metadataFormulas);
        }

        /// <summary>
        /// Reads a curve date that may be wrapped in a CurveDateVersion call. When rawValue
        /// evaluates as such a call, its first evaluated argument is the date text, its first raw
        /// argument the possible cell reference, and its second evaluated argument the version.
        /// Otherwise formula is the date text and rawValue the raw text, with version Final.
        /// dateCell is set only when the raw text matches CellReferenceExpression.
        /// </summary>
        private static (DateTime? curveDate, string dateCell, CurveVersionLabel curveVersion) ParseCurveDateVersionFormula(string formula, string rawValue, Func<string, string> evaluator)
        {
            var parameters = formula;
            var rawCurveDate = rawValue;
            CurveVersionLabel curveVersion = CurveVersionLabel.Final;

            // TrySplit puts the lowercased function name at index 0, so the arguments start at
            // index 1 in both this array and the raw one.
            if (TrySplit(rawValue, evaluator, out var splittedRaw) && "CurveDateVersion".Equals(splittedRaw[0], StringComparison.OrdinalIgnoreCase))
            {
                // A separate raw split keeps the date's unevaluated text, such as a cell
                // reference, for the reference check below.
                var splittedRawValues = SplitRaw(rawValue);
                parameters = splittedRaw[1];
                rawCurveDate = splittedRawValues[1];
                curveVersion = TryParseCurveVersion(splittedRaw[2]);
            }
            DateTime? curveDate = null;
            // The date is parsed in the current culture; null or unparsable text leaves curveDate
            // null.
            if (DateTime.TryParse(parameters, CultureInfo.CurrentCulture, DateTimeStyles.None, out var curveD))
            {
                curveDate = curveD;
            }
            string dateCell = null;
            if (rawCurveDate != null && CellReferenceExpression.IsMatch(rawCurveDate))
            {
                dateCell = rawCurveDate;
            }
            return (curveDate: curveDate, dateCell: dateCell, curveVersion: curveVersion);
        }

        /// <summary>
        /// Parses one TableMetadata call, where argument 0 after the name is the key and argument 1
        /// the value. Argument 2 becomes a date only when it matches the invariant culture's short
        /// date pattern (month/day/year) exactly. Argument 4, when present and valid, becomes an
        /// empty-tenors filter, and argument 3 is not read. Fewer than two arguments makes the
        /// indexing throw IndexOutOfRangeException, and Split reports an error when formula is not
        /// a getter call.
        /// </summary>
        public static TableMetadataFormula ParseTableMetadataFormula(string formula, Func<string, string> evaluator)
        {
            var args = Split(formula, evaluator).Skip(1).ToArray();
            var key = args[0];
            var value = args[1];
            DateLiteralExpression asDate = null;
            if (args.Length >= 3
                && DateTime.TryParseExact(args[2], CultureInfo.InvariantCulture.DateTimeFormat.ShortDatePattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                asDate = new DateLiteralExpression((QuadeRex.Date)date);
            }

            EmptyTenorsFilter? emptyTenorFilter = null;
            if (args.Length >= 5
                && ForwardCurveFormula.TryParseEmptyTenorsFilter(args[4], out var filter))
            {
                emptyTenorFilter = filter;
            }
            return new TableMetadataFormula(key, value, asDate, emptyTenorFilter);
        }

        /// <summary>
        /// The Moneyness percentage is the second evaluated argument after the function name, kept
        /// as text.
        /// </summary>
        public static MoneynessFormula ParseMoneynessFormula(string formula, Func<string, string> evaluator)
        {
            var parameters = Split(formula, evaluator).Skip(1).ToArray();
            var unparsedParameters = Split(formula, x => x).Skip(1).ToArray();
            return new MoneynessFormula()
            {
                Percentage = parameters[1]
            };
        }

        /// <summary>
        /// Parses an EditableQuote call with a symbol, optional precision, required allowed
        /// difference, optional last edited value and an optional reference. The arguments are
        /// split twice, once through evaluator and once unchanged, so the raw symbol text becomes
        /// SymbolReference. Precision parses case-insensitively and falls back to Hundredths when
        /// missing or unknown. A difference that is not a number raises an exception.
        /// ReferenceAddress is the raw fourth argument only when evaluating it changed its text, as
        /// when a reference resolves to a number. A literal or missing argument leaves it null.
        /// </summary>
        public static EditableQuoteFormula ParseEditableQuoteFormula(string formula, Func<string, string> evaluator)
        {
            var parameters = Split(formula, evaluator).Skip(1).ToArray();
            var unparsedParameters = Split(formula, x => x).Skip(1).ToArray();
            var symbol = parameters[0];
            var precisionString = parameters.GetStringOrNull(1);
            var precision = SymbolPrecision.Hundredths;
            if (!Enum.TryParse(precisionString, true, out precision))
            {
                precision = SymbolPrecision.Hundredths;
            }
            if (!double.TryParse(parameters[2], out var difference))
            {
                throw new Exception("ERROR: invalid difference parameter");
            }
            double? lastEditedValue = null;
            if (double.TryParse(parameters.GetStringOrNull(3), out var lastEdVal))
            {
                lastEditedValue = lastEdVal;
            }
            return new EditableQuoteFormula
            {
                Symbol = symbol,
                SymbolReference = unparsedParameters[0],
                Precision = precision,
                AllowedDifference = difference,
                LastEditedValue = lastEditedValue,
                ReferenceAddress =
                    parameters.Length < 4 || unparsedParameters[3] == parameters[3] ? null : unparsedParameters[3]
            };
        }

        /// <summary>
        /// Dispatches on the lowercased function name at index 0. Intraday calls go to
        /// ParseIntraday, and every other name goes to the array overload of ParseHistory, where it
        /// becomes the request such as "daily" or "weekly". builderTuner is passed only on the
        /// non-intraday path.
        /// </summary>
        public static HistoryFormula ParseHistory(
            string formula,
            SymbolPrecision defaultPrecision,
            Func<string, string> evaluator,
            bool throwOnDateError = true,
            bool cache = true,
            Action<SymbolDataBuilder> builderTuner = null)
        {
            var args = Split(formula, evaluator);
            if (args[0] == "intraday")
            {
                return ParseIntraday(args, defaultPrecision, throwOnDateError, cache);
            }
            return ParseHistory(args, defaultPrecision, throwOnDateError, cache, builderTuner);
        }

        /// <summary>
        /// Parses a history call whose evaluated arguments 1 to 3 are symbol, field and period,
        /// with argument 5 the date row. The result pairs the formula with that row number. For the
        /// intraday period, arguments 6 and 7 are compression and date, and options start at 8. For
        /// other periods the date comes from dateString, supplied by the caller, and options start
        /// at 6. The period is passed on as the request and compared exactly, so "weekly" gets week
        /// handling but "Weekly" does not. int.Parse throws when the row is missing or not an
        /// integer.
        /// </summary>
        public static (HistoryFormula formula, int dateRow) ParseHistoryFromDescription(
            string formula,
            string dateString,
            SymbolPrecision defaultPrecision,
            Func<string, string> evaluator,
            bool throwOnDateError = true,
            bool cache = true,
            Action<SymbolDataBuilder> builderTuner = null)
        {
            var parameters = FormulaParser.Split(formula, evaluator);
            var symbol = parameters.GetStringOrNull(1);
            if (string.IsNullOrEmpty(symbol))
            {
                ExceptionHelpers.ThrowArgument("symbol");
            }
            var symbolField = parameters.GetStringOrNull(2);
            var period = parameters.GetStringOrNull(3);
            var rollover = parameters.GetStringOrNull(4);
            var dateRow = int.Parse(parameters.GetStringOrNull(5));
            HistoryFormula historyFormula;
            if (period == "intraday")
            {
                var compression = parameters.GetStringOrNull(6);
                var intradayDateString = parameters.GetStringOrNull(7);
                historyFormula = FormulaParser.ParseIntradayParameters(symbol, symbolField, compression, intradayDateString, null, parameters, 8, defaultPrecision
                    , throwOnDateError, cache);
            }
            else
            {
                historyFormula = FormulaParser.ParseHistoryParameters(period, symbol, symbolField, dateString,
                    indexString: null, args: parameters, argsIndex: 6, defaultPrecision: defaultPrecision
                    , throwOnDateError: throwOnDateError, cache: cache);
            }
            return (formula: historyFormula, dateRow: dateRow);
        }

        /// <summary>
        /// Parses a forward curve call. Evaluated arguments 0 to 3 are symbol, lead/lag, value type
        /// and curve date, and the date also uses the raw text of argument 3. With the Mv prefix
        /// the version sits at argument 4 and later positions move up by one; otherwise an optional
        /// version is read from argument 13. From base b (4, or 5 for Mv), currency is at b+2, unit
        /// at b+3, precision at b+4, trading session at b+5, a display flag at b+8 and an
        /// empty-tenors filter at b+9. For Mv that gives 7, 8, 9, 10, 13 and 14.
        /// </summary>
        public static ForwardCurveFormula ParseForwardCurve(
            string formula,
            SymbolPrecision defaultPrecision,
            Func<string, string> evaluator)
        {
            var (args, insideCsvFormula, rawDate) = SplitCurveFormulaParams(formula, 3, evaluator);
            var symbol = args[0];
            var leadLag = args[1];
            var num = args[2].NullIfEmpty();
            var curveDate = args[3];
            var date = CurveDateParser.ParseCurveDate(rawDate, curveDate);
            var index = 4;
            var curveVersion = CurveVersionLabel.Final;
            if (insideCsvFormula)
            {
                curveVersion = TryParseCurveVersion(args[index++]);
            }
            else
            {
                curveVersion = args.Length > 13 ? TryParseCurveVersion(args[13]) : CurveVersionLabel.Final;
            }

            var precisionString = args[index + 4];
            var conversions = FormulaParser.GetConversions(args[index + 2], args[index + 3], precisionString);
            // A blank or non-numeric value type leaves @int at 0, and the cast gives the enum
            // member numbered 0. An unknown session name likewise leaves default(TradingSession).
            int.TryParse(num, out var @int);
            Enum.TryParse<TradingSession>(args.GetStringOrNull(index + 5), out var tradingSession);
            // The daily display flag is on when that argument contains "#" anywhere; a missing or
            // empty argument means off.
            var displayForDaily = args.GetStringOrNull(index + 8)?.Contains("#") ?? false;
            EmptyTenorsFilter? emptyTenorFilter = null;
            if (args.Length > index + 9)
            {
                ForwardCurveFormula.TryParseEmptyTenorsFilter(args.GetStringOrNull(index + 9), out emptyTenorFilter);
            }
            return new ForwardCurveFormula(symbol, leadLag, date, curveVersion, conversions, (ForwardCurveValueType)@int, tradingSession, displayForDaily
                , emptyTenorFilter);
        }

        /// <summary>
        /// Parses a forward curve header call and returns the formula plus a row count read from
        /// its own arguments. Argument 0 is the symbol and 1 the curve date, raw and evaluated. At
        /// 2, Mv reads a version and moves on, while Gv takes an optional version from argument 14.
        /// One slot is then skipped. Next come lead/lag, row count, value type, currency, unit,
        /// precision and trading session, then two skipped slots, a display flag and an
        /// empty-tenors filter. For Gv these are arguments 3 to 9, then 12 and 13; for Mv, 4 to 10,
        /// then 13 and 14.
        /// </summary>
        public static (ForwardCurveFormula formula, int dateRow) ParseForwardCurveFromHeader(
            string formula,
            SymbolPrecision defaultPrecision,
            Func<string, string> evaluator)
        {
            var (args, insideCsvFormula, rawDate) = SplitCurveFormulaParams(formula, 1, evaluator);
            var symbol = args[0];
            var curveDate = args[1];
            var date = CurveDateParser.ParseCurveDate(rawDate, curveDate);
            var index = 2;
            var curveVersion = CurveVersionLabel.Final;
            if (insideCsvFormula)
            {
                curveVersion = TryParseCurveVersion(args[index++]);
            }
            else if (args.Length > 14)
            {
                curveVersion = TryParseCurveVersion(args[14]);
            }
            index++;
            var leadLag = args[index++];
            // int.Parse throws FormatException when the row count is not an integer; the value is
            // returned as dateRow.
            var lumpDates = int.Parse(args[index++]);
            var startTenor = args[index++];
            var conversionType = args[index++];
            var currency = args[index++];
            // A blank precision falls back to defaultPrecision, and GetConversions then falls back
            // to Hundredths for any name it cannot parse.
            var precisionString = args[index++].NullIfEmpty() ?? defaultPrecision.ToString();
            var conversions = FormulaParser.GetConversions(conversionType, currency, precisionString);
            Enum.TryParse<TradingSession>(args[index++], out var tradingSession);
            index += 2;
            var displayForDaily = args.GetStringOrNull(index++)?.Contains("#") ?? false;
            ForwardCurveFormula.TryParseEmptyTenorsFilter(args.GetStringOrNull(index), out var filter);
            int.TryParse(startTenor, out var @int);
            return (formula: new ForwardCurveFormula(symbol, leadLag, date, curveVersion, conversions, (ForwardCurveValueType)@int, tradingSession, displayForDaily, filter), dateRow: lumpDates);
        }

        /// <summary>
        /// Maps three-letter day abbreviations, compared case-insensitively, for Monday through
        /// Saturday. Null, "sun", full day names and anything else return fallback.
        /// </summary>
        internal static VeldeliaWeeklyFrequencyDay ParseVeldeliaFrequencyDay(string str, VeldeliaWeeklyFrequencyDay fallback)
        {
            switch (str?.ToLower())
            {
                case "mon":
                    return VeldeliaWeeklyFrequencyDay.Monday;

                case "tue":
                    return VeldeliaWeeklyFrequencyDay.Tuesday;

                case "wed":
                    return VeldeliaWeeklyFrequencyDay.Wednesday;

                case "thu":
                    return VeldeliaWeeklyFrequencyDay.Thursday;

                case "fri":
                    return VeldeliaWeeklyFrequencyDay.Friday;

                case "sat":
                    return VeldeliaWeeklyFrequencyDay.Saturday;

                default:
                    return fallback;
            }
        }

        /// <summary>
        /// Parses a curve series header. Arguments 0 to 3 are symbol, period type, curve date (raw
        /// and evaluated) and range text, and Mv then inserts a version at 4. Next come frequency,
        /// rescale option, point count, compression, output part, data type, currency, unit and
        /// precision. They are followed by time zone, an optional point-in-time date and, for Gv
        /// only, a trailing version. Gv positions run 4 to 15 in that order. Mv shifts each by one
        /// and stops at the point-in-time date, argument 15. Point count and time zone go through
        /// int.Parse and throw when not integers.
        /// </summary>
        public static CurveSeriesHeaderFormula ParseCurveSeriesHeaderFormula(string formula, Func<string, string> evaluator, SymbolPrecision fallbackPrecision = SymbolPrecision.Hundredths)
        {
            var (args, insideCsvFormula, rawDate) = SplitCurveFormulaParams(formula, 2, evaluator);
            var symbol = args[0];
            var periodType = args[1];
            var curveDate = args[2];
            var date = CurveDateParser.ParseCurveDate(rawDate, curveDate);
            var rangeString = args[3];
            var index = 4;
            var curveVersion = CurveVersionLabel.Final;
            if (insideCsvFormula)
            {
                var versionId = args[index++];
                curveVersion = string.IsNullOrWhiteSpace(versionId) ? CurveVersionLabel.Final : new CurveVersionLabel(versionId);
            }
            // An unparsable frequency leaves gsf null. The rescale parser's success flag is not
            // checked, so p is whatever that parser assigned.
            if (!VeldeliaSymbolFrequency.TryParse(args[index++], out var gsf))
            {
                gsf = null;
            }
            RescaleFormulaExtensions.TryParseRescaleParam(args[index++], out var p);
            var numberOfPoints = int.Parse(args[index++]);
            var compression = args[index++];
            // A blank or non-numeric output part or data type becomes 0 before the enum casts.
            var outputPart = (CurveSeriesHeaderOutputParts)(int.TryParse(args[index++], out var i2) ? i2 : 0);
            var dataType = int.TryParse(args[index++], out var i3) ? i3 : 0;
            // Precision is read two slots ahead, before currency and unit are consumed; a blank
            // value falls back to fallbackPrecision.
            var precisionString = args.GetStringOrNull(index + 2) ?? fallbackPrecision.ToString();
            // C# evaluates arguments left to right, so currency comes from args[index] and unit
            // from the next slot, and index then rests on the precision slot.
            var conversions = FormulaParser.GetConversions(args[index++], args[index++], precisionString);
            // The assignment inside the indexer moves index past the precision slot, so the time
            // zone is the argument right after precision.
            var dateTimeZone = (TimeZoneDisplay)int.Parse(args[index = index + 1]);
            var pointInTimeDate = DateTime.MinValue;
            // index now points one past the time zone, at the optional point-in-time argument.
            index++;
            if (index < args.Length)
            {
                // The point-in-time value is an OLE Automation date serial; zero, negative or
                // non-numeric values leave DateTime.MinValue. index advances only when that
                // argument exists, and GetStringOrNull returns null past the end, which gives
                // Final below.
                if (double.TryParse(args[index++], out var doubleTemp) && doubleTemp > 0)
                {
                    pointInTimeDate = DateTime.FromOADate(doubleTemp);
                }
            }
            if (!insideCsvFormula)
            {
                curveVersion = TryParseCurveVersion(args.GetStringOrNull(index));
            }

            return new CurveSeriesHeaderFormula(symbol, date, rangeString, curveVersion, numberOfPoints, compression, outputPart, (ForwardCurveValueType)dataType, gsf, p, conversions, dateTimeZone
                , pointInTimeDate);
        }

        /// <summary>
        /// Split keeps the function name at index 0, which is why the array overload reads the
        /// underlying from index 1.
        /// </summary>
        public static OptionChainFormula ParseOptionChain(
            string formula,
            Func<string, string> evaluator) => FormulaParser.ParseOptionChain(FormulaParser.Split(formula, evaluator));

        /// <summary>
        /// Parses a Quote call. After the name, argument 0 is the symbol and argument 1 the field,
        /// returned through field. The rest, from argument 2 on, go to ParseQuoteSymbolData as a
        /// zero-based list. First throws InvalidOperationException when the call has no arguments.
        /// </summary>
        public static QuoteSymbolData ParseQuote(
                    string formula,
                    SymbolPrecision defaultPrecision,
                    Func<string, string> evaluator,
                    out string field)
        {
            var args = Split(formula, evaluator).Skip(1).ToArray();
            field = args[1];
            return ParseQuoteSymbolData(args.First(), defaultPrecision, args.Skip(2).ToArray());
        }

        /// <summary>
        /// True when formula contains a getter call whose parentheses balance, which is the same
        /// test that the Split-based parsers rely on.
        /// </summary>
        public static bool IsFormula(string formula) => FindGvFormula(formula).Item1;

        /// <summary>
        /// Returns the evaluated, unescaped and quote-stripped arguments without the function name,
        /// plus whether the prefix was Mv, reported as insideCsv.
        /// </summary>
        private static (string[] parameters, bool insideCsv) SplitMvOrGvParams(string formula, Func<string, string> evaluator)
        {
            if (TryFindGvFormula(formula, out var info))
            {
                var parameters = info.Parameters
                    .Split(true)
                    .Select(evaluator)
                    .Select(x => x.Unescape())
                    .Select(StripQuotes)
                    .ToArray();
                return (parameters, info.MvPrefix);
            }
            QuadeRex.Diagnostics.ExceptionHelpers.Throw("ERROR: Invalid formula.");
            return default;
        }

        /// <summary>
        /// Like SplitMvOrGvParams, but it also returns the raw text of the argument at
        /// curveDateIndex. That lets CurveDateParser.ParseCurveDate see how the date was written as
        /// well as its value. ElementAt throws ArgumentOutOfRangeException when the call has too
        /// few arguments.
        /// </summary>
        private static (string[] parameters, bool insideCsv, string rawDate) SplitCurveFormulaParams(string formula, int curveDateIndex, Func<string, string> evaluator)
        {
            if (TryFindGvFormula(formula, out var info))
            {
                var rawAndParsedParameters = info.Parameters
                    .Split(true);

                var parameters = rawAndParsedParameters
                    .Select(evaluator)
                    .Select(x => x.Unescape())
                    .Select(StripQuotes)
                    .ToArray();
                var rawDate = rawAndParsedParameters.ElementAt(curveDateIndex);
                return (parameters, info.MvPrefix, rawDate);
            }
            QuadeRex.Diagnostics.ExceptionHelpers.Throw("ERROR: Invalid formula.");
            return default;
        }

        /// <summary>
        /// Splits the arguments without evaluating, unescaping or unquoting them, and formulaName
        /// is lowercase. On failure rawArgs is an empty array rather than null.
        /// </summary>
        private static bool TrySplitRaw(string formula, out string formulaName, out string[] rawArgs)
        {
            var (isGvFormula, name, providedFormula) = FormulaParser.FindGvFormula(formula);
            if (isGvFormula)
            {
                formulaName = name;
                rawArgs = providedFormula.Split(true).ToArray();
                return true;
            }
            formulaName = null;
            rawArgs = QuadeRex.Collections.EmptyArray<string>.Instance;
            return false;
        }

        /// <summary>
        /// Produces the lowercased function name at index 0, followed by each argument passed
        /// through evaluator, then Unescape, then StripQuotes. The evaluator receives each argument
        /// as written, quotes included, and quote removal happens only after it. On failure result
        /// is an empty array rather than null.
        /// </summary>
        private static bool TrySplit(string formula, Func<string, string> evaluator, out string[] result)
        {
            var (isGvFormula, formulaName, providedFormula) = FormulaParser.FindGvFormula(formula);
            if (isGvFormula)
            {
                var args = providedFormula
                    .Split(true).ToList()
                    .Select(p => evaluator(p))
                    .Select(x => x.Unescape())
                    .Select(StripQuotes);
                result = new[] { formulaName }.Concat(args).ToArray();
                return true;
            }
            result = QuadeRex.Collections.EmptyArray<string>.Instance;
            return false;
        }

        /// <summary>
        /// Same as TrySplit, but it reports an error through ExceptionHelpers.Throw when formula
        /// holds no balanced getter call.
        /// </summary>
        private static string[] Split(string formula, Func<string, string> evaluator)
        {
            if (!TrySplit(formula, evaluator, out var result))
            {
                QuadeRex.Diagnostics.ExceptionHelpers.Throw("ERROR: invalid formula");
            }
            return result;
        }

        /// <summary>
        /// Returns the text between the first double quote, when only whitespace precedes it, and
        /// the last double quote anywhere. Otherwise s comes back unchanged. A quoted abc with
        /// spaces around it gives abc, two adjacent quotes alone give an empty string, and inner
        /// quotes are kept. Plain abc, x"y" (quote not leading) and "abc with no closing quote stay
        /// as they are.
        /// </summary>
        private static string StripQuotes(string s)
        {
            var firstQuote = -1;
            var endQuote = -1;
            var prefix = true;

            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (c == '"')
                {
                    if (prefix)
                    {
                        prefix = false;
                        firstQuote = i;
                    }
                    endQuote = i;
                }
                else
                {
                    prefix &= char.IsWhiteSpace(c);
                }
            }
            // After the increment, firstQuote is the index just past the opening quote, or 0 when
            // no leading quote was found. endQuote equal to it means two adjacent quotes, and
            // endQuote below it means only one quote was seen.
            if (++firstQuote > 0)
            {
                if (endQuote == firstQuote)
                {
                    return string.Empty;
                }
                if (endQuote > firstQuote)
                {
                    return s.Substring(firstQuote, endQuote - firstQuote);
                }
            }
            return s;
        }

        /// <summary>
        /// Returns the raw arguments with the lowercased function name at index 0, the same layout
        /// as TrySplit's result, so one index addresses both.
        /// </summary>
        private static string[] SplitRaw(string formula)
        {
            (var isGvFormula, var formulaName, var providedFormula) = FormulaParser.FindGvFormula(formula);
            if (isGvFormula)
            {
                var args = providedFormula
                    .Split(true).ToList();
                return new[] { formulaName }.Concat(args).ToArray();
            }
            QuadeRex.Diagnostics.ExceptionHelpers.Throw("ERROR: invalid formula");
            return null;
        }

        /// <summary>
        /// Builds a DescriptionFormula from the arguments that follow the symbol. Everything from
        /// an "&lt;oa&gt;" marker on is cut off first, so option analytics settings never land in
        /// these positions. The positions are currency, unit, lead/lag, rollover, field and a
        /// show-symbol flag that is true only for text parsing as true. Precision is fixed at
        /// Hundredths, and the SymbolData is obtained through From.
        /// </summary>
        internal static DescriptionFormula ParseDescription(string symbol, string[] args)
        {
            args = args.TakeWhile(arg => arg != "<oa>").ToArray();
            var curr = args.GetStringOrNull(0);
            var unitStr = args.GetStringOrNull(1);
            var ll = args.GetStringOrNull(2);
            var rollover = args.GetStringOrNull(3);
            var field = args.GetStringOrNull(4);
            var showSymbol = bool.TryParse(args.GetStringOrNull(5), out var tmpDisplay) && tmpDisplay;
            var builder = new SymbolDataBuilder
            {
                Symbol = symbol,
                Conversions = GetConversions(curr, unitStr, "Hundredths"),
                LeadLag = FormulaParser.ParseLeadLagOptions(ll),
                Rollover = FormulaParser.ParseRolloverOptions(rollover),
            };

            return new DescriptionFormula()
            {
                Field = field,
                SymbolData = From(builder),
                ShowSymbol = showSymbol
            };
        }

        /// <summary>
        /// Array form of ParseHistory, expecting the Split layout. Index 0 is the request name, 1
        /// the symbol, 2 the field, 3 an optional date and 4 an optional bar index, with options
        /// from 5.
        /// </summary>
        internal static HistoryFormula ParseHistory(string[] args, SymbolPrecision defaultPrecision, bool throwOnDateError = true, bool cache = true, Action<SymbolDataBuilder> builderTuner = null)
        {

            var symbol = args[1];
            var field = args[2];
            var dateString = args.GetStringOrNull(3);
            var indexString = args.GetStringOrNull(4);
            return ParseHistoryParameters(args[0], symbol, field, dateString, indexString, args, 5, defaultPrecision, throwOnDateError, cache, builderTuner);
        }

        /// <summary>
        /// Assembles a HistoryFormula from thirteen optional positional options starting at
        /// argsIndex. In order they are currency, unit, lead/lag, blanks, rollover, days into
        /// account, skip-weekends flag, aggregation, underlier, precision, ISO options,
        /// settle-for-close flag and calendar. With argsIndex 5, currency is argument 5 and
        /// calendar is argument 17. request decides how rollover and days into account are read.
        /// builderTuner runs after every builder field is set and before the SymbolData is made, so
        /// its changes reach the result.
        /// </summary>
        internal static HistoryFormula ParseHistoryParameters(string request, string symbol, string field, string dateString, string indexString,
            string[] args, int argsIndex, SymbolPrecision defaultPrecision, bool throwOnDateError = true, bool cache = true, Action<SymbolDataBuilder> builderTuner = null)
        {
            // Last yields no per-field entry; any other method becomes a single field-to-method
            // pair.
            ReadOnlyArray<KeyValuePair<string, FieldAggregationMethod>> GetAggregationMethods(string fieldName, FieldAggregationMethod aggregationMethod)
            {
                if (aggregationMethod == FieldAggregationMethod.Last)
                {
                    return EmptyReadOnlyArray<KeyValuePair<string, FieldAggregationMethod>>.Instance;
                }
                return (ReadOnlyArray<KeyValuePair<string, FieldAggregationMethod>>)new[]
                {
                    new KeyValuePair<string, FieldAggregationMethod>(fieldName, aggregationMethod)
                };
            }

            var curr = args.GetStringOrNull(argsIndex++);
            var unitStr = args.GetStringOrNull(argsIndex++);
            var ll = args.GetStringOrNull(argsIndex++);
            var blanks = args.GetStringOrNull(argsIndex++);
            var rollover = args.GetStringOrNull(argsIndex++);
            var daysIntoAccount = args.GetStringOrNull(argsIndex++);
            var skipWeekendsOnAgg = args.GetStringOrNull(argsIndex++);
            var aggr = args.GetStringOrNull(argsIndex++);
            var underlier = args.GetStringOrNull(argsIndex++);
            var precisionString = args.GetStringOrNull(argsIndex++);
            var isoString = args.GetStringOrNull(argsIndex++);
            var settleForClose = args.GetStringOrNull(argsIndex++);
            var calendar = args.GetStringOrNull(argsIndex);
            if (string.IsNullOrEmpty(symbol))
            {
                ExceptionHelpers.Throw("ERROR: invalid symbol name");
            }

            field = field != null ? field.GetCached() : field;
            symbol = symbol != null ? symbol.GetCached() : symbol;
            curr = curr != null ? curr.GetCached() : curr;
            // The time of day is dropped from explicit dates on this path.
            var bd = FormulaParser.ParseDateString(dateString, true);
            // With throwOnDateError false, an unparsable date is kept as an Error DateInput inside
            // the BarDate instead of raising.
            if (bd.Option == DateInputOption.Error)
            {
                if (throwOnDateError)
                {
                    throw new DateFormatException(dateString);
                }
            }
            var leadLag = FormulaParser.ParseLeadLagOptions(ll);
            int? indexNum = null;
            // An empty index means none; a non-integer index is reported as an error.
            if (!string.IsNullOrEmpty(indexString))
            {
                if (Int32.TryParse(indexString, out var index))
                {
                    indexNum = index;
                }
                else
                {
                    ExceptionHelpers.Throw("ERROR: invalid index");
                }
            }
            var blankOptions = FormulaParser.ParseBlankOptions(blanks);
            RolloverOptions ro = null;
            int? daysIntoAccountValue = null;
            int? weekStartDay = null;
            // For contractsmonthly, the rollover argument is read as an integer days-into-account
            // value and no RolloverOptions are built. For weekly with a non-empty
            // days-into-account argument, that value is the week start day, again without
            // rollover. Every other case parses the rollover text, including weekly with that
            // argument empty. Non-integer numbers in these slots leave the values null rather than
            // raising.
            if (request == "contractsmonthly")
            {
                daysIntoAccount = rollover;
                if (int.TryParse(daysIntoAccount, out var rollValue))
                {
                    daysIntoAccountValue = rollValue;
                }
            }
            else if (request == "weekly" && !string.IsNullOrEmpty(daysIntoAccount))
            {
                if (int.TryParse(daysIntoAccount, out var day))
                {
                    weekStartDay = day;
                }
            }
            else
            {
                ro = FormulaParser.ParseRolloverOptions(rollover);
            }
            var skipWeekendsOnAggregation = false;
            // A flag text other than true or false leaves weekend skipping off.
            if (skipWeekendsOnAgg != null)
            {
                bool.TryParse(skipWeekendsOnAgg, out skipWeekendsOnAggregation);
            }

            var aggrOptions = FormulaParser.GetAggregationMethod(aggr, field);

            if (precisionString == null)
            {
                // If value wasn't provided as parameter, set value depending on 
                // defaultPrecision
                precisionString = defaultPrecision.ToString();
            }

            ISOParams iso = null;
            if (!string.IsNullOrEmpty(isoString))
            {
                iso = ISOParams.Make(isoString);
                if (iso == null)
                {
                    ExceptionHelpers.Throw("ERROR: invalid ISO options");
                }
            }
            // settleForClose stays false unless the text parses as true, which includes a null
            // text.
            _ = bool.TryParse(settleForClose, out var settleForCloseBool);

            var builder = new SymbolDataBuilder()
            {
                Field = field,
                SelectedFields = new List<string>(),
                Symbol = symbol,
                Conversions = FormulaParser.GetConversions(curr, unitStr, precisionString),
                LeadLag = leadLag,
                Rollover = ro,
                DaysIntoAccount = daysIntoAccountValue,
                WeekStartDay = weekStartDay,
                SkipWeekendsWhenAggregating = skipWeekendsOnAggregation,
                FieldsAggregationMethods = GetAggregationMethods(field, aggrOptions),
                Underlier = underlier,
                IsoParams = iso,
                SettleForClose = settleForCloseBool,
                Calendar = calendar
            };

            builderTuner?.Invoke(builder);

            // With cache true, SymbolData and BarDate come from the From helpers rather than fresh
            // instances; IsStatic comes from a "#" in the blanks option.
            return new HistoryFormula()
            {
                Field = field,
                SymbolData = cache ? From(builder) : new SymbolData(builder),
                BarDate = cache ? From(bd, indexNum, blankOptions.Item1) : new BarDate(bd, indexNum, blankOptions.Item1),
                IsStatic = blankOptions.Item2,
                AggregationMethod = aggrOptions
            };

        }

        /// <summary>
        /// Reads an aggregation method, where empty text means Last. Otherwise the text is tried as
        /// a FieldAggregationMethod name case-insensitively, where Enum.TryParse also accepts
        /// numbers, and then looked up in the alias map. Text that neither recognises goes to the
        /// older "first-second" form. For settle or close fields the second part wins, falling back
        /// to the first. For high, low and their trade-price names the first part is used. Other
        /// fields, or text not splitting into exactly two parts, give Last. "open-close" on field
        /// "close" gives Close.
        /// </summary>
        private static FieldAggregationMethod GetAggregationMethod(string aggregationString, string fieldName)
        {
            FieldAggregationMethod? TryParseNormal(string raw)
            {
                if (Enum.TryParse<FieldAggregationMethod>(raw, true, out var parsed))
                {
                    return parsed;
                }
                if (__aggrMethodAliases.TryGetValue(raw, out var methodByAlias))
                {
                    return methodByAlias;
                }
                return null;
            }
            FieldAggregationMethod? TryParseOldFormat(string r, string f)
            {
                var splittedRaw = r.Split(__oldAggrFormatSplitter, StringSplitOptions.RemoveEmptyEntries);
                if (splittedRaw.Length == 2)
                {
                    var first = TryParseNormal(splittedRaw[0]);
                    var second = TryParseNormal(splittedRaw[1]);
                    if ("settle".CaseInsensitiveEquals(f) || "close".CaseInsensitiveEquals(f))
                    {
                        return second ?? first;
                    }
                    if ("high".CaseInsensitiveEquals(f) || "Highest Trade Price".CaseInsensitiveEquals(f))
                    {
                        return first;
                    }
                    else if ("low".CaseInsensitiveEquals(f) || "Lowest Trade Price".CaseInsensitiveEquals(f))
                    {
                        return first;
                    }
                }
                return FieldAggregationMethod.Last;
            }

            if (string.IsNullOrEmpty(aggregationString))
            {
                return FieldAggregationMethod.Last;
            }

            var parsed = TryParseNormal(aggregationString);
            if (parsed == null)
            {
                // When the chosen part of the old form does not parse, the null becomes the enum's
                // zero value through GetValueOrDefault.
                return TryParseOldFormat(aggregationString, fieldName).GetValueOrDefault();
            }

            return parsed.GetValueOrDefault();
        }

        /// <summary>
        /// Adds one second when the part of d below a whole minute is at least half a minute;
        /// otherwise d is returned as is.
        /// </summary>
        private static DateTime RoundDate(DateTime d)
        {
            if (d.Ticks % TimeSpan.TicksPerMinute >= TimeSpan.TicksPerMinute / 2)
            {
                return d.AddSeconds(1);
            }
            else
            {
                return d;
            }
        }

        /// <summary>
        /// Array form for intraday calls. Index 1 is the symbol, 2 the field, 3 the compression, 4
        /// the date and 5 an optional bar index, with options from 6.
        /// </summary>
        internal static HistoryFormula ParseIntraday(string[] args, SymbolPrecision defaultPrecision = SymbolPrecision.Hundredths, bool throwOnDateError = true, bool cache = true)
        {
            var symbol = args[1];
            var field = args[2];
            var compressionString = args.GetStringOrNull(3);
            var dateString = args.GetStringOrNull(4);
            var indexString = args.GetStringOrNull(5);
            return ParseIntradayParameters(symbol, field, compressionString, dateString, indexString, args, 6, defaultPrecision, throwOnDateError, cache);
        }

        /// <summary>
        /// Intraday counterpart of ParseHistoryParameters. It reads six options (currency, unit,
        /// precision, blanks, ISO, rollover) and has no lead/lag, aggregation or tuner. Compression
        /// must parse as an integer. The date keeps its time of day, and explicit dates are then
        /// cut to whole minutes. Symbol, date, index and ISO options are checked as on the daily
        /// path.
        /// </summary>
        internal static HistoryFormula ParseIntradayParameters(string symbol, string field, string compressionString, string dateString, string indexString, string[] args, int argsIndex, SymbolPrecision defaultPrecision = SymbolPrecision.Hundredths, bool throwOnDateError = true, bool cache = true)
        {
            var curr = args.GetStringOrNull(argsIndex++); //6
            var unitStr = args.GetStringOrNull(argsIndex++); //7
            var precisionString = args.GetStringOrNull(argsIndex++); //8
            var blanks = args.GetStringOrNull(argsIndex++); //9
            var isoString = args.GetStringOrNull(argsIndex++); //10
            var rollover = args.GetStringOrNull(argsIndex++); //11
            if (string.IsNullOrEmpty(symbol))
            {
                ExceptionHelpers.Throw("ERROR: invalid symbol name");
            }

            if (!Int32.TryParse(compressionString, out var compression))
            {
                ExceptionHelpers.Throw("ERROR: invalid compression");
            }
            var bd = FormulaParser.ParseDateString(dateString);
            if (bd.Option == DateInputOption.Error)
            {
                if (throwOnDateError)
                {
                    throw new DateFormatException(dateString);
                }
            }
            int? index = null;
            if (!string.IsNullOrEmpty(indexString))
            {
                if (Int32.TryParse(indexString, out var i))
                {
                    index = i;
                }
                else
                {
                    ExceptionHelpers.Throw("ERROR: invalid index");
                }
            }

            var blankOptions = FormulaParser.ParseBlankOptions(blanks);
            ISOParams iso = null;
            if (!string.IsNullOrEmpty(isoString))
            {
                iso = ISOParams.Make(isoString);
                if (iso == null)
                {
                    ExceptionHelpers.Throw("ERROR: invalid ISO options");
                }
            }
            // Only explicit dates are adjusted, since LastBar and NotToday carry no date.
            // RoundDate runs first, then seconds and sub-second parts are dropped. The rebuilt
            // DateTime has Unspecified kind, and the DateInput option is kept.
            if (bd.Option == DateInputOption.Date)
            {
                var dt = bd.Date.Value;
                dt = RoundDate(dt);
                dt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);
                bd = new DateInput(dt, bd.Option);
            }

            var ro = FormulaParser.ParseRolloverOptions(rollover);

            if (precisionString == null)
            {
                // If value wasn't provided as parameter, set value depending on 
                // defaultPrecision
                precisionString = defaultPrecision.ToString();
            }

            var builder = new SymbolDataBuilder()
            {
                Field = field,
                SelectedFields = new List<string>(),
                Symbol = symbol,
                IsoParams = iso,
                Rollover = ro,
                Conversions = FormulaParser.GetConversions(curr, unitStr, precisionString)
            };
            return new HistoryFormula()
            {
                Field = field,
                SymbolData = cache ? From(builder) : new SymbolData(builder),
                BarDate = cache ? From(bd, index, blankOptions.Item1) : new BarDate(bd, index, blankOptions.Item1),
                Compression = compression,
                IsStatic = blankOptions.Item2
            };
        }

        /// <summary>
        /// Reads option analytics settings after an "&lt;oa&gt;" marker: contract price selection,
        /// underlying price selection, basis, standard price and theoretical price, at marker+1 to
        /// marker+5. Without the marker and with more than three arguments, or with two or fewer,
        /// the result is null. With exactly three arguments the marker position is taken as 3, so
        /// every read falls past the end. Each setting then gets its default:
        /// PriceSelection.Default for selections and null for the rest.
        /// </summary>
        internal static OptionAnalyticsParameters ParseOptionAnalyticsParams(string symbol, string[] args)
        {
            var indexOf = args.ToList().IndexOf("<oa>");
            if (indexOf == -1 && args.Length > 3)
            {
                return null;
            }
            if (args.Length <= 2)
            {
                return null;
            }
            if (args.Length == 3)
            {
                indexOf = 3;
            }
            var contr = args.GetStringOrNull(indexOf + 1);// contract price
            var vol = args.GetStringOrNull(indexOf + 2);// underlying price
            var basedOn = args.GetStringOrNull(indexOf + 3); // basedOn
            var stdPr = args.GetStringOrNull(indexOf + 4);// stdPrice
            var theoPr = args.GetStringOrNull(indexOf + 5);// theoPrice
            // Selections parse case-insensitively, and missing or unknown names become
            // PriceSelection.Default. Prices are parsed as doubles in the current culture and stay
            // null when absent or non-numeric.
            if (!Enum.TryParse(contr, true, out PriceSelection priceSelection))
            {
                priceSelection = PriceSelection.Default;
            }

            if (!Enum.TryParse(vol, true, out PriceSelection underlyPriceSel))
            {
                underlyPriceSel = PriceSelection.Default;
            }
            double? stdPrice;
            if (double.TryParse(stdPr, out var stPr))
            {
                stdPrice = stPr;
            }
            else
            {
                double? tempDouble = null;
                stdPrice = tempDouble;
            }

            double? theoPrice;
            if (double.TryParse(theoPr, out var tPr))
            {
                theoPrice = tPr;
            }
            else
            {
                double? tempDouble = null;
                theoPrice = tempDouble;
            }

            return new OptionAnalyticsParameters("", symbol, basedOn, underlyPriceSel, priceSelection, stdPrice,
                theoPrice);
        }

        /// <summary>
        /// Parses an OptionChain array with the function name at index 0. Underlying, ATM count,
        /// ATM index, call or put, and field are required at 1 to 5. Then come optional volatility,
        /// interest rate, model, underlier price selection and contract price selection at 6 to 10.
        /// Fewer than six entries makes the direct indexing throw IndexOutOfRangeException.
        /// </summary>
        internal static OptionChainFormula ParseOptionChain(string[] args)
        {
            var underlying = args[1];
            var atmCountString = args[2];
            var atmIndexString = args[3];
            var callOrPutString = args[4];
            var fieldString = args[5];
            var volString = args.GetStringOrNull(6);
            var ratesString = args.GetStringOrNull(7);
            var model = args.GetStringOrNull(8);
            var underlier = args.GetStringOrNull(9);
            var contract = args.GetStringOrNull(10);

            if (underlying == null || atmCountString == null || atmIndexString == null || callOrPutString == null || fieldString == null)
            {
                throw new Exception("ERROR: one of the parameters is null and shouldn't be."); // we should always have values for these strings
            }

            // The count must be a non-negative integer, and the index must lie within plus or
            // minus the count; a count of 3 allows indexes -3 to 3.
            if (!int.TryParse(atmCountString, out var atmCount) || atmCount < 0)
            {
                ExceptionHelpers.Throw("ERROR: ATM count is not a natural number.");
            }

            if (!int.TryParse(atmIndexString, out var atmIndex) || atmIndex > atmCount || atmIndex < -atmCount)
            {
                ExceptionHelpers.Throw("ERROR: ATM index is not within the [-ATM count, ATM count] range.");
            }

            if (callOrPutString.Length != 1)
            {
                ExceptionHelpers.Throw("ERROR: CallOrPut parameter is wrong.");
            }

            // The single letter is normalised to lowercase, so C, c, P and p are accepted and
            // stored as c or p.
            var callOrPut = callOrPutString[0];
            if (callOrPut == 'C') callOrPut = 'c';
            if (callOrPut == 'P') callOrPut = 'p';
            switch (callOrPut)
            {
                case 'c':
                case 'p':
                    break;

                default:
                    ExceptionHelpers.Throw("ERROR: CallOrPut parameter is wrong.");
                    break;
            }

            double? volatility = null;
            double? interestRate = null;
            // An empty volatility or rate means none; text that does not parse as a double in the
            // current culture is an error.
            if (!string.IsNullOrEmpty(volString))
            {
                if (!double.TryParse(volString, out var vol))
                {
                    ExceptionHelpers.Throw("ERROR: Volatility is not a number.");
                }
                else
                {
                    volatility = vol;
                }
            }

            if (!string.IsNullOrEmpty(ratesString))
            {
                if (!double.TryParse(ratesString, out var rates))
                {
                    ExceptionHelpers.Throw("ERROR: Interest rate is not a number.");
                }
                else
                {
                    interestRate = rates;
                }
            }

            PriceSelection priceSel;
            PriceSelection? underlyPriceSel = null;
            PriceSelection? contractPriceSel = null;
            // "Default" and empty text both leave the selection null. Any other text must be a
            // PriceSelection name matched case-sensitively, or a number. The contract selection
            // below follows the same rule.
            if (!string.IsNullOrEmpty(underlier))
            {
                if(!Enum.TryParse(underlier, out priceSel) && underlier != "Default")
                {
                    ExceptionHelpers.Throw("ERROR: Underlier price selection not recognized.");
                }
                else if(underlier != "Default")
                {
                    underlyPriceSel = priceSel;
                }
            }

            if (!string.IsNullOrEmpty(contract))
            {
                if (!Enum.TryParse(contract, out priceSel) && contract != "Default")
                {
                    ExceptionHelpers.Throw("ERROR: Underlier price selection not recognized.");
                }
                else if (contract != "Default")
                {
                    contractPriceSel = priceSel;
                }
            }

            return new OptionChainFormula()
            {
                Underlying = underlying,
                AtmCount = atmCount,
                AtmIndex = atmIndex,
                CallOrPut = callOrPut,
                Field = fieldString,
                Volatility = volatility,
                InterestRate = interestRate,
                Model = model,
                Underlier = underlyPriceSel,
                Contract = contractPriceSel
            };
        }

        /// <summary>
        /// Parses a combined-dates call. Index 1 is the period, 2 a list of serialized symbols, 3
        /// the date, 4 the bar index and 5 a setting whose trailing "#" marks the formula static.
        /// Period, date, index and symbol list are each checked, with errors reported through
        /// ExceptionHelpers.Throw. The date keeps its time of day.
        /// </summary>
        public static CombinedDatesFormula ParseCombinedDates(string[] args)
        {
            var period = args.GetStringOrNull(1);
            var symbols = args.GetStringOrNull(2);
            var dateString = args.GetStringOrNull(3);
            var indexString = args.GetStringOrNull(4);
            var setting = args.GetStringOrNull(5);
            var formula = new CombinedDatesFormula();
            if (string.IsNullOrEmpty(period))
            {
                ExceptionHelpers.Throw("ERROR: invalid period");
            }

            formula.Period = period;
            formula.BarDate = FormulaParser.ParseDateString(dateString);
            if (formula.BarDate.Option == DateInputOption.Error)
            {
                ExceptionHelpers.Throw("ERROR: invalid date");
            }

            // Unlike the history parsers, a bar index is required here; a missing or non-integer
            // index is reported.
            if (string.IsNullOrEmpty(indexString) || !Int32.TryParse(indexString, out var index))
            {
                ExceptionHelpers.Throw("ERROR: invalid index");
                return null;
            }

            formula.Index = index;
            formula.IsStatic = !string.IsNullOrEmpty(setting) && setting.EndsWith("#");

            if (string.IsNullOrEmpty(symbols))
            {
                ExceptionHelpers.Throw("ERROR: invalid symbol list");
            }

            formula.Symbols = new List<SymbolData>();
            // Symbols are separated by "|", and each one is deserialized with ";" between its own
            // fields. A symbol that fails to deserialize is reported and not added.
            foreach (var symbolString in symbols.Split('|'))
            {
                var symbol = SymbolData.DeserializeFromString(symbolString, ';');
                if (symbol == null)
                {
                    ExceptionHelpers.Throw("ERROR: invalid symbol " + symbolString);
                }
                else
                {
                    formula.Symbols.Add(symbol);
                }
            }

            return formula;
        }

        /// <summary>
        /// Reads compression from index 1, then hands the same array to ParseCombinedDates, so
        /// index 1 must also pass the non-empty period check there. The period copied into the
        /// result is "Intraday" whatever that text was.
        /// </summary>
        public static CombinedDatesIntradayFormula ParseCombinedDatesIntraday(string[] args)
        {
            if (!Int32.TryParse(args.GetStringOrNull(1), out var compression))
            {
                ExceptionHelpers.Throw("ERROR: invalid compression");
            }
            var formula = FormulaParser.ParseCombinedDates(args);
            return new CombinedDatesIntradayFormula()
            {
                Compression = compression,
                BarDate = formula.BarDate,
                Index = formula.Index,
                IsStatic = formula.IsStatic,
                Period = "Intraday",
                Symbols = formula.Symbols
            };
        }

        /// <summary>
        /// Used when caching is requested: the new SymbolData goes through
        /// ImmutableHelpers&lt;SymbolData&gt;.Intern, and its result is returned.
        /// </summary>
        private static SymbolData From(SymbolDataBuilder builder)
        {
            return ImmutableHelpers<SymbolData>.Intern(new SymbolData(builder));
        }

        /// <summary>
        /// BarDate counterpart of the SymbolData overload, passing the date, optional index and
        /// blank option through ImmutableHelpers&lt;BarDate&gt;.Intern.
        /// </summary>
        private static BarDate From(DateInput date, int? index, MissingBarOptions options)
        {
            return ImmutableHelpers<BarDate>.Intern(new BarDate(date, index, options));
        }

        /// <summary>
        /// Parses a lead/lag such as "-3w": a trailing q means quarters, w means weeks, and
        /// anything else means days. All trailing suffix letters are trimmed, so "5qq" reads as 5
        /// quarters. Weeks are limited to 17 in either direction, and days and quarters to 120.
        /// Empty text gives null, meaning no lead/lag.
        /// </summary>
        private static LeadLagOptions ParseLeadLagOptions(string leadLagString)
        {
            if (!string.IsNullOrEmpty(leadLagString))
            {
                var type = LeadLagType.Day;
                if (leadLagString.EndsWith("q"))
                {
                    type = LeadLagType.Quarter;
                    leadLagString = leadLagString.TrimEnd('q');
                }
                else if (leadLagString.EndsWith("w"))
                {
                    type = LeadLagType.Week;
                    leadLagString = leadLagString.TrimEnd('w');
                }
                if (!Int32.TryParse(leadLagString, out var num))
                {
                    ExceptionHelpers.Throw("ERROR: invalid lead/lag option");
                }

                if (type == LeadLagType.Week)
                {
                    if (Math.Abs(num) > 17)
                    {
                        ExceptionHelpers.Throw("ERROR: maximum number of lead/lag weeks is " + 17);
                    }
                }
                else
                {
                    if (Math.Abs(num) > 120)
                    {
                        ExceptionHelpers.Throw("ERROR: maximum number of lead/lag days is " + 120);
                    }
                }
                return new LeadLagOptions(type, num);
            }
            return null;
        }

        /// <summary>
        /// Rollover text must have exactly two colon-separated parts. "d:5" gives a 5-day rollover,
        /// and "s:" followed by text gives the string form. Any other prefix, extra colons or a
        /// non-integer day count is an error, and empty text gives null.
        /// </summary>
        private static RolloverOptions ParseRolloverOptions(string rollover)
        {
            if (string.IsNullOrEmpty(rollover))
            {
                return null;
            }

            var splittedRollover = rollover.Split(':');
            if (splittedRollover.Length != 2)
            {
                ExceptionHelpers.Throw(RolloverErrorMessage);
            }

            if (splittedRollover[0] == "d")
            {
                if (int.TryParse(splittedRollover[1], out int days))
                {
                    return new RolloverOptions(days);
                }
                else
                {
                    ExceptionHelpers.Throw(RolloverErrorMessage);
                }
            }
            else if (splittedRollover[0] == "s")
            {
                return new RolloverOptions(splittedRollover[1]);
            }
            else
            {
                ExceptionHelpers.Throw(RolloverErrorMessage);
            }

            return null;
        }

        /// <summary>
        /// Extension used for every optional argument. An index past the end, or an empty entry,
        /// yields null, so callers treat missing and blank arguments alike.
        /// </summary>
        private static string GetStringOrNull(this string[] args, int index)
        {
            if (index < args.Length && !string.IsNullOrEmpty(args[index]))
            {
                return args[index];
            }
            return null;
        }

        /// <summary>
        /// Builds Conversions from three texts. Currency text is "currency" or "currency:source",
        /// and unit text is "unit" or "unit:factor". Precision must name a SymbolPrecision member
        /// exactly, case-sensitively, or it falls back to Hundredths. Null or empty currency and
        /// unit texts leave those parts null.
        /// </summary>
        public static Conversions GetConversions(string currencyAndSourceString, string unitAndConversionString, string precisionString)
        {
            var curAndSourc = FormulaParser.ParseCurrencyAndSource(currencyAndSourceString);
            var unitAndConv = FormulaParser.ParseUnitAndConversion(unitAndConversionString);
            var precision = SymbolPrecision.Hundredths;
            if (!Enum.TryParse(precisionString, out precision))
            {
                precision = SymbolPrecision.Hundredths;
            }

            return new Conversions(new ConversionsBuilder()
            {
                Currency = curAndSourc.Item1,
                CurrencySource = curAndSourc.Item2,
                Unit = unitAndConv.Item1,
                UnitConversionFactor = unitAndConv.Item2,
                Precision = precision
            });
        }

        /// <summary>
        /// "EUR" gives (EUR, null) and "EUR:X" gives (EUR, X). An empty part, as in ":X" or "EUR:",
        /// or more than one colon, is an error.
        /// </summary>
        private static Tuple<string, string> ParseCurrencyAndSource(string currencyAndSourceString)
        {
            string curr = null;
            string currencySource = null;
            if (!string.IsNullOrEmpty(currencyAndSourceString))
            {
                var splittedConversions = currencyAndSourceString.Split(':');
                if ((splittedConversions.Length == 1) || (splittedConversions.Length == 2))
                {
                    if (!string.IsNullOrEmpty(splittedConversions[0]))
                    {
                        curr = splittedConversions[0];
                    }
                    else
                    {
                        ExceptionHelpers.Throw("ERROR: invalid currency");
                    }
                    if (splittedConversions.Length == 2)
                    {
                        if (!string.IsNullOrEmpty(splittedConversions[1]))
                        {
                            currencySource = splittedConversions[1];
                        }
                        else
                        {
                            ExceptionHelpers.Throw("ERROR: invalid exchange rate source");
                        }
                    }
                }
                else
                {
                    ExceptionHelpers.Throw("ERROR: invalid currency and exchange rate source");
                }
            }

            return Tuple.Create(curr, currencySource);
        }

        /// <summary>
        /// "bbl:42" gives unit bbl and factor 42, and the factor must parse as a double above zero,
        /// so "bbl:0" is an error. The unit part itself is not checked, so ":2" gives an empty unit
        /// with factor 2. More than one colon is an error.
        /// </summary>
        private static Tuple<string, double?> ParseUnitAndConversion(string unitAndConversionString)
        {
            string unit = null;
            double? conversion = null;
            if (!string.IsNullOrEmpty(unitAndConversionString))
            {
                var splittedUnits = unitAndConversionString.Split(':');
                if (splittedUnits.Length == 1 || splittedUnits.Length == 2)
                {
                    unit = splittedUnits[0];
                    if (splittedUnits.Length == 2)
                    {
                        if (double.TryParse(splittedUnits[1], out double convert) && convert > 0.0d)
                        {
                            conversion = convert;
                        }
                        else
                        {
                            ExceptionHelpers.Throw("ERROR: unit conversion factor must be positive number");
                        }
                    }
                }
                else
                {
                    ExceptionHelpers.Throw("ERROR: invalid unit");
                }
            }
            return Tuple.Create(unit, conversion);
        }

        /// <summary>
        /// Reads the blank-bar option from the start of the text. p gives BlankIfBlank and pp gives
        /// PteIfBlank; n gives NaIfBlank unless the text starts with na. id gives IssueDateIfBlank,
        /// is gives IssueSizeIfBlank, and any other i gives IntermediateIfBlank. Everything else,
        /// including na and empty text, keeps LastIfBlank. A "#" anywhere marks the formula static,
        /// so "pp#" gives PteIfBlank and static.
        /// </summary>
        private static Tuple<MissingBarOptions, bool> ParseBlankOptions(string blanks)
        {
            var isStatic = false;
            var blankOptions = MissingBarOptions.LastIfBlank;
            if (!string.IsNullOrEmpty(blanks))
            {
                if (blanks[0] == 'p')
                {
                    blankOptions = (blanks.Length > 1 && blanks[1] == 'p') ? MissingBarOptions.PteIfBlank : MissingBarOptions.BlankIfBlank;
                }
                else if (blanks[0] == 'n' && !blanks.StartsWith("na"))
                {
                    blankOptions = MissingBarOptions.NaIfBlank;
                }
                else if (blanks.StartsWith("id"))
                {
                    blankOptions = MissingBarOptions.IssueDateIfBlank;
                }
                else if (blanks.StartsWith("is"))
                {
                    blankOptions = MissingBarOptions.IssueSizeIfBlank;
                }
                else if (blanks[0] == 'i')
                {
                    blankOptions = MissingBarOptions.IntermediateIfBlank;
                }
                isStatic = blanks.Contains('#');
            }

            return Tuple.Create(blankOptions, isStatic);
        }

        /// <summary>
        /// now, lastbar and 0, in any case, mean the last bar, and not_current means NotToday; both
        /// carry no date. Checking "0" here stops ParseDate from reading it as a numeric date
        /// serial. Other text must parse as a date, with ignoreTime keeping only the date part.
        /// Empty or unparsable text yields the Error option.
        /// </summary>
        private static DateInput ParseDateString(string dateString, bool ignoreTime = false)
        {
            if (!string.IsNullOrEmpty(dateString))
            {
                var lowerDate = dateString.ToLowerInvariant();
                if (lowerDate == "now" || lowerDate == "lastbar" || lowerDate == "0")
                {
                    return new DateInput(null, DateInputOption.LastBar);
                }
                if (lowerDate == "not_current")
                {
                    return new DateInput(null, DateInputOption.NotToday);
                }
                var date = ParseDate(dateString);
                if (date != null)
                {
                    return new DateInput(ignoreTime ? date.Value.Date : date, DateInputOption.Date);
                }
            }
            return new DateInput(null, DateInputOption.Error);
        }

        /// <summary>
        /// Tries four readings in order. First comes a number in the current culture, then in the
        /// invariant culture, each taken as an OLE Automation date serial. Then come
        /// DateTime.TryParse in the current culture and in the invariant culture. A numeric string
        /// within the serial range is therefore read as a serial before any date parsing is tried.
        /// </summary>
        public static DateTime? ParseDate(string dateString)
        {
            if (double.TryParse(dateString, NumberStyles.Float, CultureInfo.CurrentCulture, out var oleDate) && TryConvertOleDate(oleDate, out var converted))
                return converted;
            if (double.TryParse(dateString, NumberStyles.Float, CultureInfo.InvariantCulture, out oleDate) && TryConvertOleDate(oleDate, out converted))
                return converted;
            if (DateTime.TryParse(dateString, out var resultTemp))
                return resultTemp;
            if (DateTime.TryParse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
                return result;
            return null; // Invalid date format
        }

        /// <summary>
        /// DateTime.FromOADate throws ArgumentException for serials outside its range, and the
        /// catch turns that into false.
        /// </summary>
        private static bool TryConvertOleDate(double d, out DateTime date)
        {
            try
            {
                date = DateTime.FromOADate(d);
                return true;
            }
            catch
            {
                date = DateTime.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Reads quote options from a zero-based list. Entry 0 goes to GetConversions as the
        /// currency text and entry 1 as the unit text. Entry 2 is the precision, defaultPrecision
        /// when blank, and entry 3 is a flag for quoting price changes, true only when it parses as
        /// true. The whole list is also scanned for option analytics settings.
        /// </summary>
        internal static QuoteSymbolData ParseQuoteSymbolData(string symbol, SymbolPrecision defaultPrecision, string[] args)
        {
            var unitStr = args.GetStringOrNull(0);
            var curr = args.GetStringOrNull(1);
            string precisionArg = args.GetStringOrNull(2) ?? defaultPrecision.ToString();
            var conversions = FormulaParser.GetConversions(unitStr, curr, precisionArg);

            var optAnalyticsParam = FormulaParser.ParseOptionAnalyticsParams(symbol, args);

            bool.TryParse(args.GetStringOrNull(3), out var quotePriceChanges);
            return new QuoteSymbolData(symbol, conversions, quotePriceChanges, optAnalyticsParam);
        }

        /// <summary>
        /// Lazily parses each raw argument from indexFrom on as a TableMetadata call.
        /// ParseTableMetadataFormula reports an error for any argument that is not a getter call,
        /// at the time the sequence is enumerated.
        /// </summary>
        internal static IEnumerable<TableMetadataFormula> ParseMetadataFormulas(string symbol, string[] rawParameters, int indexFrom, Func<string, string> evaluator)
        {
            for (var i = indexFrom; i < rawParameters.Length; i++)
            {
                yield return ParseTableMetadataFormula(rawParameters[i], evaluator);
            }
        }

        /// <summary>
        /// Lazily yields, for each raw TableMetadata call from indexFrom on, its second argument
        /// when its first argument equals symbol. Other calls, non-formula arguments and
        /// non-matching first arguments are skipped.
        /// </summary>
        internal static IEnumerable<string> GetMetadataParameters(string symbol, string[] rawParameters, int indexFrom)
        {
            for (var i = indexFrom; i < rawParameters.Length; i++)
            {
                var (isGvFormula, formulaName, providedFormula) = FormulaParser.FindGvFormula(rawParameters[i]);
                if (isGvFormula && formulaName == "tablemetadata")
                {
                    var parameter = GetMetadataParameter(symbol, providedFormula);
                    if (parameter != null)
                    {
                        yield return parameter;
                    }
                }
            }
        }

        /// <summary>
        /// Splits the unevaluated argument text, unescapes it, and trims and unquotes each part. It
        /// returns the second part when the first equals symbol in an ordinal, case-sensitive
        /// comparison. Fewer than two parts, a different first part, or a whitespace-only second
        /// part give null.
        /// </summary>
        internal static string GetMetadataParameter(string symbol, string parameters)
        {
            var args = parameters
                .Split(true)
                .Select(x => x.Unescape())
                .Select(x => x.Trim().Unquote())
                .ToList();
            if (args.Count < 2 || !string.Equals(symbol, args[0]))
            {
                return null;
            }
            return args[1]?.NullIfWhiteSpace();
        }
    }
}
