/*
 * Converts worksheet columns built from the function named in ColumnFormula into formulas that use
 * the Gv worksheet functions. DateCondition finds a cell reading "Date" beside or above a formula
 * it can parse. ParseColumnFormula splits that formula into its 29 positional parameters and fills
 * a column-data object, returning null at the first parameter it cannot accept. IsDataOk rejects
 * columns it cannot convert, CreateFormula applies the parsed modifier to the base formula, and
 * ConvertDates writes the date rows. Static tables translate the formula's codes into enum values,
 * Gv function names, unit names and unit multipliers.
 */
namespace Storm.Ui {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.RegularExpressions;

    using Microsoft.Office.Interop.Excel;
    using Range = Microsoft.Office.Interop.Excel.Range;

    public class EneryScopeConverter : SungardConverterBase {
        /// <summary>
        /// Text of the date-column header; Condition checks the same literal "Date" with an
        /// ordinal, case-sensitive comparison.
        /// </summary>
        public override string DateFormula {
            get { return "Date"; }
        }

        public override Predicate<Range> DateCondition {
            get { return Condition; }
        }

        public override string ColumnFormula {
            // Prefix that ParseColumnFormula hands to ExcelUtilities.GetParamsFromFormula to pick
            // out this function's parameters.
            get { return $"FAMEData("; }
        }

        /// <summary>
        /// Accepts a header cell whose value is exactly "Date" when the cell to its right or the
        /// cell below holds a formula ParseColumnFormula accepts, so the data may run along a row
        /// or down a column. Any exception while reading the cells returns false, so an unreadable
        /// cell counts as no match.
        /// </summary>
        private bool Condition(Range cell) {
            try {
                string thirdArgValue = string.Empty;
                // A null cell value leaves the empty string, which never equals "Date".
                if (cell.Value != null) {
                    thirdArgValue = cell.Value.ToString(CultureInfo.InvariantCulture);
                }

                return (thirdArgValue.Equals("Date", StringComparison.Ordinal) && (ParseColumnFormula(cell.Offset[0, 1].Formula) != null || ParseColumnFormula(cell.Offset[1, 0].Formula) != null));
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Reads the parameters by position, and each failed check returns null, so null means "not
        /// convertible". Optional slots such as 7 to 9, 12 and 21 to 25 are parsed only when
        /// non-empty, and otherwise their properties keep their defaults. Integers use
        /// NumberStyles.None, so values like "-1" or " 5" are rejected.
        /// </summary>
        protected override SungardColumnData ParseColumnFormula(string formula) {
            var parameters = ExcelUtilities.GetParamsFromFormula(ColumnFormula, formula);

            // Also null when GetParamsFromFormula returns null; valid formulas have slots 0 to 28.
            if (parameters == null || parameters.Length != 29) return null;

            var data = new EnergyScopeColumnData();

            bool realValue;
            if (!bool.TryParse(parameters[2], out realValue)) return null;
            data.Alignment = realValue;

            if (!bool.TryParse(parameters[3], out realValue)) return null;
            data.Labels = realValue;

            int tempValue;
            double doubleValue;
            DateTime dateValue;

            // Collapses any run of whitespace to one space, e.g. "A  B\tC" becomes "A B C", before
            // the symbol and field are split out of it.
            var description = Regex.Replace(ParseSymbolParam(parameters[4]), @"\s+", " ");
            data.Description = description;
            ExtractSymbolNameAndField(data, description);
            // When no field was found in the description and slot 1 starts with "X." in any case,
            // the field defaults to "Close" already wrapped in quotes for use inside a formula.
            if (data.GvField.Length == 0 && parameters[1].StartsWith("X.", StringComparison.OrdinalIgnoreCase)) {
                data.GvField = "\"Close\"";
            }

            if (!bool.TryParse(parameters[5], out realValue)) return null;
            data.ShowDates = realValue;

            EnergyScopeDateRange dateRangeType;
            // The text must match a _dateRangeTable key exactly; "1 year" fails because the
            // dictionary uses the default case-sensitive comparer.
            if (!_dateRangeTable.TryGetValue(parameters[6], out dateRangeType)) return null;
            data.DateRangeType = dateRangeType;
            if (!Enum.IsDefined(typeof(EnergyScopeDateRange), data.DateRangeType)) return null;

            // Dates are parsed with the invariant culture, so the result does not depend on the
            // user's regional settings.
            if (parameters[7].Length != 0) {
                // Start date
                if (!DateTime.TryParse(parameters[7], CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue)) return null;
                data.StartDate = dateValue;
            }

            if (parameters[8].Length != 0) {
                // End date
                if (!DateTime.TryParse(parameters[8], CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue)) return null;
                data.EndDate = dateValue;
            }

            if (parameters[9].Length != 0) {
                // Last periods
                if (!Int32.TryParse(parameters[9], NumberStyles.None, CultureInfo.InvariantCulture, out tempValue)) return null;
                data.NumberOfPeriods = tempValue;
            }

            EnergyScopeFrequency frequency;
            // An empty slot 10 is valid and maps to QuotedDatesOnly; _dateFunctions has an entry
            // for every frequency, so the indexer on the next line cannot throw for a value from
            // this table.
            if (!_frequencyTable.TryGetValue(parameters[10], out frequency)) return null;
            data.Frequency = frequency;
            data.DateFunction = _dateFunctions[data.Frequency];
            if (!Enum.IsDefined(typeof(EnergyScopeFrequency), data.Frequency)) return null;

            EnergyScopeAggregationType aggregationType;
            // An empty slot 11 maps to NotPresent; an unknown code returns null.
            if (!_aggregationTypeTable.TryGetValue(parameters[11], out aggregationType)) return null;
            data.AggregationType = aggregationType;

            if (parameters[12].Length != 0) {
                if (!bool.TryParse(parameters[12], out realValue)) return null;
                data.WeekendFill = realValue;
            }

            // Int32.TryParse sets its out value to 0 when it fails, so an empty slot stores 0
            // rather than null, while non-empty non-numeric text returns null.
            if (!Int32.TryParse(parameters[13], NumberStyles.None, CultureInfo.InvariantCulture, out tempValue) && parameters[13].Length != 0) return null;
            data.AggregationParameter1 = tempValue;

            if (!Int32.TryParse(parameters[14], NumberStyles.None, CultureInfo.InvariantCulture, out tempValue) && parameters[14].Length != 0) return null;
            data.AggregationParameter2 = tempValue;

            // Slot 15 has the form currency[:anything]/unit[|volume|energy]; when it does not
            // match _unitAndCurrencyRegex, the five derived strings stay empty and nothing is
            // rejected.
            data.SelectedUnitOfMeasure = parameters[15];
            data.Currency = string.Empty;
            data.GvCurr = string.Empty;
            data.Unit = string.Empty;
            data.GvUnits = string.Empty;
            data.ConversionRatio = string.Empty;
            // Worked example: "US$/MT" gives Currency "US$", GvCurr "\"USD\"", Unit "MT", GvUnits
            // "\"MT\"" and ConversionRatio "1000*".
            if (!string.IsNullOrEmpty(data.SelectedUnitOfMeasure)) {
                var match = _unitAndCurrencyRegex.Match(data.SelectedUnitOfMeasure);
                if (match.Success) {
                    var currency = match.Groups["currency"].Value;
                    data.Currency = currency;
                    string newCurrency;
                    if (currency.Equals("US$", StringComparison.OrdinalIgnoreCase)) {
                        newCurrency = "USD";
                    }
                    else if (currency.Equals("¢", StringComparison.OrdinalIgnoreCase)) {
                        newCurrency = "USC";
                    }
                    else {
                        newCurrency = currency;
                    }

                    // Quoted so it can be placed straight into a formula argument list.
                    data.GvCurr = $"\"{newCurrency}\"";

                    data.Unit = match.Groups["unit"].Value;
                    string unitsGv;
                    // A unit missing from _units leaves GvUnits empty; CBM and CUBM map to the
                    // empty string and so give a bare pair of quotes.
                    if (_units.TryGetValue(data.Unit, out unitsGv)) {
                        data.GvUnits = $"\"{unitsGv}\"";
                    }

                    var volumeUnitStr = match.Groups["volume"].Value;
                    var energyUnitStr = match.Groups["energy"].Value;
                    if (!string.IsNullOrEmpty(volumeUnitStr)) {
                        // A volume or energy factor that fails to parse is ignored and its
                        // property stays null; the formula is not rejected.
                        if (double.TryParse(volumeUnitStr, NumberStyles.Any, CultureInfo.InvariantCulture, out doubleValue)) {
                            data.VolumeToWeight = doubleValue;
                        }
                    }

                    if (!string.IsNullOrEmpty(energyUnitStr)) {
                        if (double.TryParse(energyUnitStr, NumberStyles.Any, CultureInfo.InvariantCulture, out doubleValue)) {
                            data.EnergyToWeight = doubleValue;
                        }
                    }

                    // The ratio becomes a multiplier prefix ending in "*", e.g. "MMBBL" gives
                    // "1000000*", which CreateFormula's Monthly case writes right after "=".
                    if (!string.IsNullOrEmpty(data.Unit) && _unitConversionRatios.TryGetValue(data.Unit, out doubleValue)) {
                        data.ConversionRatio = doubleValue.ToString(CultureInfo.InvariantCulture) + "*";
                    }
                }
            }

            // Slot 18 is read only when slot 17 is "R" in any case; a parsed value sets
            // RolloverOptions, and IsDataOk rejects any column where it has a value.
            if (parameters[17].Equals("R", StringComparison.OrdinalIgnoreCase)) {
                // rollover dates
                if (!Int32.TryParse(parameters[18], NumberStyles.None, CultureInfo.InvariantCulture, out tempValue)) return null;
                data.RolloverOptions = tempValue;
            }

            // An empty slot 19 is allowed; any other value must be a _datafillTable key, e.g. "B"
            // gives GvBlanksStrategy "\"p\"".
            if (parameters[19].Length != 0 && !_datafillTable.ContainsKey(parameters[19])) return null;
            data.Datafill = parameters[19];
            data.GvBlanksStrategy = string.Empty;
            if (data.Datafill.Length != 0) {
                data.GvBlanksStrategy = $"\"{_datafillTable[data.Datafill]}\"";
            }

            data.TypeOfPowerAggregation = parameters[20];

            // Hours and heat rate must be digit-only integers; an empty slot leaves them null.
            if (parameters[21].Length != 0) {
                if (!Int32.TryParse(parameters[21], NumberStyles.None, CultureInfo.InvariantCulture, out tempValue)) return null;
                data.StartHour = tempValue;
            }

            if (parameters[22].Length != 0) {
                if (!Int32.TryParse(parameters[22], NumberStyles.None, CultureInfo.InvariantCulture, out tempValue)) return null;
                data.EndHour = tempValue;
            }

            if (parameters[23].Length != 0) {
                if (!Int32.TryParse(parameters[23], NumberStyles.None, CultureInfo.InvariantCulture, out tempValue)) return null;
                data.HeatRateValue = tempValue;
            }

            if (parameters[24].Length != 0) {
                if (!bool.TryParse(parameters[24], out realValue)) return null;
                data.ToPower = realValue;
            }

            if (parameters[25].Length != 0) {
                // Reverse dates
                if (!bool.TryParse(parameters[25], out realValue)) return null;
                data.ReverseDates = realValue;
            }

            if (parameters[26].Length != 0 && !Int32.TryParse(parameters[26], NumberStyles.None, CultureInfo.InvariantCulture, out tempValue)) return null;

            // Modifiers
            var modifierStr = parameters[27];
            data.Modifier = modifierStr;
            // An empty slot means None, and a lone "MTH" means Monthly. Any other value must be
            // exactly two space-separated parts, a _modifierTable key and an invariant-culture
            // number: "* 1.5" gives Multiply with 1.5, and "Lag 2" gives Lag with 2. A missing
            // number, an unknown key or a doubled space returns null.
            if (string.IsNullOrEmpty(modifierStr)) {
                data.ModifierType = EnergyScopeModifier.None;
            }
            else if (modifierStr.Equals("MTH", StringComparison.Ordinal)) {
                data.ModifierType = EnergyScopeModifier.Monthly;
            }
            else {
                var modifierParams = modifierStr.Split(' ');
                bool found = false;
                if (modifierParams.Length == 2 && _modifierTable.TryGetValue(modifierParams[0], out var modifier) && Enum.IsDefined(typeof(EnergyScopeModifier), modifier)) {
                    data.ModifierType = modifier;
                    if (double.TryParse(modifierParams[1], NumberStyles.Any, CultureInfo.InvariantCulture, out doubleValue)) {
                        data.ModifierValue = doubleValue;
                        found = true;
                    }
                }

                if (!found) return null;
            }

            // Number of quotations
            if (!Int32.TryParse(parameters[28], NumberStyles.None, CultureInfo.InvariantCulture, out tempValue)) return null;
            // Unlike the other integer slots, slot 28 is required, so an empty value has already
            // returned null.
            data.NumberOfQuotationsRetreived = tempValue;

            return data;
        }

        /// <summary>
        /// Appends the arithmetic modifiers to the base formula with invariant formatting, so 1.5
        /// is written "1.5" on any locale; e.g. a base of "=X" with Divide 4 gives "=X/4". Constant
        /// replaces the formula with the bare number and no "=". Monthly builds its own GvMonthly
        /// call. Lag, Lead, Lagw and Leadw reach default and give an empty string.
        /// </summary>
        protected override string CreateFormula(SungardColumnData colData) {
            var data = colData as EnergyScopeColumnData;
            var conversionFormula = base.CreateFormula(colData);
            switch (data.ModifierType) {
                case EnergyScopeModifier.None:
                    return conversionFormula;
                case EnergyScopeModifier.Plus:
                    return FormattableString.Invariant($"{conversionFormula}+{data.ModifierValue}");
                case EnergyScopeModifier.Minus:
                    return FormattableString.Invariant($"{conversionFormula}-{data.ModifierValue}");
                case EnergyScopeModifier.Multiply:
                    return FormattableString.Invariant($"{conversionFormula}*{data.ModifierValue}");
                case EnergyScopeModifier.Divide:
                    return FormattableString.Invariant($"{conversionFormula}/{data.ModifierValue}");
                case EnergyScopeModifier.Constant:
                    return data.ModifierValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                case EnergyScopeModifier.Monthly:
                    // Ignores the base formula. The literal {0} placeholder inside DATE(YEAR({0}),
                    // MONTH({0}), 1) stays in the returned text, and the empty arguments between
                    // commas are kept.
                    return $"={data.ConversionRatio}{"GvMonthly"}({data.GvSymbol}, {data.GvField}, {"DATE(YEAR({0}), MONTH({0}), 1)"}, , {data.GvCurr}, {data.GvUnits}, , {data.GvBlanksStrategy})";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Builds one formula per date row, oldest first: row i gets offset numberOfDates - i - 1,
        /// so three rows get offsets 2, 1 and 0. Between and On ranges produce no rows, and
        /// ReverseDates flips the list so the newest row comes first.
        /// </summary>
        protected override IList<string> ConvertDates(SungardColumnData colData, int numberOfDates, string symbol) {
            var data = colData as EnergyScopeColumnData;
            var rows = new List<string>();

            if (data.DateRangeType != EnergyScopeDateRange.Between && data.DateRangeType != EnergyScopeDateRange.On) {
                switch (data.DateRangeType) {
                    case EnergyScopeDateRange.QuotedYears:
                    case EnergyScopeDateRange.QuotedQuarters:
                    case EnergyScopeDateRange.QuotedMonths:
                    case EnergyScopeDateRange.QuotedWeeks:
                    case EnergyScopeDateRange.QuotedDays:
                        for (int i = 0; i < numberOfDates; i++) {
                            // Counts back from "now" through the symbol's own quote dates; e.g.
                            // Weekly with two rows gives =GvWeekly(symbol, "Date", "now", -1) and
                            // then the same call with "-0".
                            rows.Add($"={_dateFunctions[data.Frequency]}({symbol}, \"Date\", \"now\", -{numberOfDates - i - 1})");
                        }

                        break;
                    case EnergyScopeDateRange.From:
                    case EnergyScopeDateRange.Maximum:
                        // fall through
                    case EnergyScopeDateRange.Last:
                    case EnergyScopeDateRange.OneYear:
                    case EnergyScopeDateRange.TwoYear:
                    case EnergyScopeDateRange.FiveYears:
                        for (int i = 0; i < numberOfDates; i++) {
                            // Frequencies with a _liveDataExcelFunctions entry get a calendar
                            // formula that needs no symbol, e.g. Monthly at offset 2 gives
                            // =DATE(YEAR(GvDay()), MONTH(GvDay())-2, 1). Intraday and
                            // QuotedDatesOnly frequencies fall back to the symbol-based call used
                            // for quoted ranges.
                            rows.Add(_liveDataExcelFunctions.TryGetValue(data.Frequency, out var liveFunction) ? string.Format(liveFunction, numberOfDates - i - 1) : $"={_dateFunctions[data.Frequency]}({symbol}, \"Date\", \"now\", -{numberOfDates - i - 1})");
                        }

                        break;
                    default:
                        break;
                }
            }

            if (data.ReverseDates) {
                rows.Reverse();
            }

            return rows;
        }

        /// <summary>
        /// Puts a comment on the cell and returns false when the column has no field, or when it
        /// has rollover options or any lead or lag modifier; one message covers both of the latter
        /// cases.
        /// </summary>
        protected override bool IsDataOk(Range cell, SungardColumnData colData) {
            var data = colData as EnergyScopeColumnData;
            if (string.IsNullOrEmpty(data.GvField)) {
                ExcelUtilities.AddComment(cell, "Cannot convert column without field", true);
                return false;
            }

            if (data.RolloverOptions.HasValue
                || data.ModifierType == EnergyScopeModifier.Lead
                || data.ModifierType == EnergyScopeModifier.Lag
                || data.ModifierType == EnergyScopeModifier.Leadw
                || data.ModifierType == EnergyScopeModifier.Lagw) {
                ExcelUtilities.AddComment(cell, "Rollover is not supported", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Delegates the lookup of a matching symbol to SymbolManager.Find with the parsed symbol.
        /// </summary>
        protected override string FindMatchingSymbol(SungardColumnData formula) {
            return SymbolManager.Find(formula.Symbol);
        }

        /// <summary>
        /// Keys are case-sensitive and include spaces, so "5 Years" matches but "5 Year" does not,
        /// while "2 Year" is singular.
        /// </summary>
        private static readonly Dictionary<string, EnergyScopeDateRange> _dateRangeTable = new Dictionary<string, EnergyScopeDateRange> {
            {"From", EnergyScopeDateRange.From},
            {"Between", EnergyScopeDateRange.Between},
            {"Maximum", EnergyScopeDateRange.Maximum},
            {"Last", EnergyScopeDateRange.Last},
            {"On", EnergyScopeDateRange.On},
            {"1 Year", EnergyScopeDateRange.OneYear},
            {"2 Year", EnergyScopeDateRange.TwoYear},
            {"5 Years", EnergyScopeDateRange.FiveYears},
            {"Quoted Years", EnergyScopeDateRange.QuotedYears},
            {"Quoted Quarters", EnergyScopeDateRange.QuotedQuarters},
            {"Quoted Months", EnergyScopeDateRange.QuotedMonths},
            {"Quoted Weeks", EnergyScopeDateRange.QuotedWeeks},
            {"Quoted Days", EnergyScopeDateRange.QuotedDays},
        };

        /// <summary>
        /// Slot 10 codes; the empty string is a valid code meaning QuotedDatesOnly.
        /// </summary>
        private static readonly Dictionary<string, EnergyScopeFrequency> _frequencyTable = new Dictionary<string, EnergyScopeFrequency> {
            {string.Empty, EnergyScopeFrequency.QuotedDatesOnly},
            {"N", EnergyScopeFrequency.Native},
            {"B", EnergyScopeFrequency.Business},
            {"D", EnergyScopeFrequency.Daily},
            {"W", EnergyScopeFrequency.Weekly},
            {"M", EnergyScopeFrequency.Monthly},
            {"Q", EnergyScopeFrequency.Quarterly},
            {"Y", EnergyScopeFrequency.Annual},
            {"H", EnergyScopeFrequency.Hourly},
            {"HH", EnergyScopeFrequency.HalfHourly},
            {"15M", EnergyScopeFrequency.Minutely15},
            {"10MIN", EnergyScopeFrequency.Minutely10},
            {"5MIN", EnergyScopeFrequency.Minutely5},
            {"MIN", EnergyScopeFrequency.Minutely},
            {"S", EnergyScopeFrequency.Secondly},
        };

        /// <summary>
        /// Gv date function for each of the 15 frequencies: the daily-like ones share GvDaily, and
        /// every sub-daily one uses GvIntraday.
        /// </summary>
        private static readonly Dictionary<EnergyScopeFrequency, string> _dateFunctions = new Dictionary<EnergyScopeFrequency, string> {
            {EnergyScopeFrequency.QuotedDatesOnly, "GvDaily"},
            {EnergyScopeFrequency.Native, "GvDaily"},
            {EnergyScopeFrequency.Business, "GvDaily"},
            {EnergyScopeFrequency.Daily, "GvDaily"},
            {EnergyScopeFrequency.Weekly, "GvWeekly"},
            {EnergyScopeFrequency.Monthly, "GvMonthly"},
            {EnergyScopeFrequency.Quarterly, "GvQuarterly"},
            {EnergyScopeFrequency.Annual, "GvYearly"},
            {EnergyScopeFrequency.Hourly, "GvIntraday"},
            {EnergyScopeFrequency.HalfHourly, "GvIntraday"},
            {EnergyScopeFrequency.Minutely15, "GvIntraday"},
            {EnergyScopeFrequency.Minutely10, "GvIntraday"},
            {EnergyScopeFrequency.Minutely5, "GvIntraday"},
            {EnergyScopeFrequency.Minutely, "GvIntraday"},
            {EnergyScopeFrequency.Secondly, "GvIntraday"},
        };

        /// <summary>
        /// Slot 11 codes; the empty string means NotPresent.
        /// </summary>
        private static readonly Dictionary<string, EnergyScopeAggregationType> _aggregationTypeTable = new Dictionary<string, EnergyScopeAggregationType> {
            {string.Empty, EnergyScopeAggregationType.NotPresent},
            {"Q", EnergyScopeAggregationType.QuotedAverage},
            {"W", EnergyScopeAggregationType.WeekdayAverage},
            {"A", EnergyScopeAggregationType.CalendarAverage},
            {"B", EnergyScopeAggregationType.SixDayAverage},
            {"P", EnergyScopeAggregationType.PartialAverage},
            {"X", EnergyScopeAggregationType.AverageOfValuesBeforeAndAfterRollover},
            {"Y", EnergyScopeAggregationType.RollingYearAverage},
            {"R", EnergyScopeAggregationType.CentredMovingAverage},
            {"S", EnergyScopeAggregationType.Sum},
            {"H", EnergyScopeAggregationType.High},
            {"L", EnergyScopeAggregationType.Low},
            {"O", EnergyScopeAggregationType.Open},
            {"C", EnergyScopeAggregationType.Close},
            {"V", EnergyScopeAggregationType.ClosingDayN},
        };

        /// <summary>
        /// Keys are the first word of a two-part modifier. An empty slot and a lone "MTH" are
        /// handled before the lookup, so these two keys are used only for values like "MTH 1" or "
        /// 5".
        /// </summary>
        private static readonly Dictionary<string, EnergyScopeModifier> _modifierTable = new Dictionary<string, EnergyScopeModifier> {
            {string.Empty, EnergyScopeModifier.None},
            {"-", EnergyScopeModifier.Minus},
            {"*", EnergyScopeModifier.Multiply},
            {"Lag", EnergyScopeModifier.Lag},
            {"Led", EnergyScopeModifier.Lead},
            {"MTH", EnergyScopeModifier.Monthly},
            {"Lagw", EnergyScopeModifier.Lagw},
            {"Ledw", EnergyScopeModifier.Leadw},
            {"Fix", EnergyScopeModifier.Constant},
            {"+", EnergyScopeModifier.Plus},
            {"/", EnergyScopeModifier.Divide},
        };

        /// <summary>
        /// Maps slot 19 codes to the blanks-strategy letter written into Gv formulas; F and A share
        /// "n".
        /// </summary>
        private static readonly Dictionary<string, string> _datafillTable = new Dictionary<string, string> {
            {"F", "n"},
            {"A", "n"},
            {"B", "p"},
            {"I", "i"},
        };

        /// <summary>
        /// Maps the unit in slot 15 to a Gv unit name. Several units share a base unit, e.g. MMT to
        /// MT, and are scaled by the matching _unitConversionRatios entry.
        /// </summary>
        private static readonly Dictionary<string, string> _units = new Dictionary<string, string> {
            {"T", "MT"},
            {"MT", "MT"},
            {"MMT", "MT"},
            {"LB", "LB"},
            {"BBL", "BBL"},
            {"GAL", "GAL"},
            {"KL", "KLTR"},
            {"L", "LTR"},
            {"GJ", "GJ"},
            {"KWH", "KWH"},
            {"MMBTU", "MMB"},
            {"MWH", "MWH"},
            {"THERM", "THM"},
            {"ST", "LB"},
            {"LT", "LB"},
            {"KG", "GRM"},
            {"HL", "LTR"},
            {"MBBL", "BBL"},
            {"MMBBL", "BBL"},
            {"KCAL", "GJ"},
            {"BU", "GAL"},
            {"CBM", string.Empty},
            {"CUBM", string.Empty},
        };

        /// <summary>
        /// Written before the formula as "&lt;factor&gt;*"; units absent here, such as BBL or
        /// THERM, get no prefix.
        /// </summary>
        private static readonly Dictionary<string, double> _unitConversionRatios = new Dictionary<string, double> {
            // multiplier in TorriRix
            {"MT", 1000},
            {"MMT", 1000000},
            {"ST", 2000},
            {"LT", 2240},
            {"KG", 1000},
            {"HL", 100},
            {"MBBL", 1000},
            {"MMBBL", 1000000},
            {"KCAL", 4.184e-6},
            {"BU", 8},
        };

        /// <summary>
        /// The currency is three characters, two word characters and then a word character or "$",
        /// as in "US$" or "EUR". Text after an optional colon up to the final slash is ignored, and
        /// the unit is word characters. An optional tail is captured as text, e.g. "EUR/MT|1.5|2.5"
        /// gives volume "1.5" and energy "2.5".
        /// </summary>
        private static readonly Regex _unitAndCurrencyRegex = new Regex(@"^(?<currency>\w{2}(?:\w|\$))(:.*)?/(?<unit>\w+)(\|(?<volume>.+)\|(?<energy>.+))?$");

        /// <summary>
        /// Each formula has one {0} hole for the period offset k and is relative to GvDay(). Weekly
        /// gives the Sunday starting the week k weeks back, since WEEKDAY type 1 counts Sunday as
        /// 1. Quarterly gives the first day of the quarter k quarters back, e.g. in August: July 1
        /// for k=0, April 1 for k=1. Monthly relies on DATE rolling negative months into earlier
        /// years.
        /// </summary>
        private static readonly Dictionary<EnergyScopeFrequency, string> _liveDataExcelFunctions = new Dictionary<EnergyScopeFrequency, string> {
            {EnergyScopeFrequency.Business, "=GvWorkday(GvDay(), -{0})"},
            {EnergyScopeFrequency.Native, "=GvDay()-{0}"},
            {EnergyScopeFrequency.Daily, "=GvDay()-{0}"},
            {EnergyScopeFrequency.Weekly, "=GvDay()-WEEKDAY(GvDay(), 1)+1-7*{0}"},
            {EnergyScopeFrequency.Monthly, "=DATE(YEAR(GvDay()), MONTH(GvDay())-{0}, 1)"},
            {EnergyScopeFrequency.Quarterly, "=DATE(YEAR(GvDay()), MONTH(GvDay())-MOD(MONTH(GvDay())-1, 3)-3*{0}, 1)"},
            {EnergyScopeFrequency.Annual, "=DATE(YEAR(GvDay())-{0}, MONTH(GvDay()), 1)"},
        };

        /// <summary>
        /// Holds one column's parsed parameters plus the quoted, formula-ready strings set by
        /// ParseColumnFormula; nullable members stay null when their optional slot is empty.
        /// </summary>
        private class EnergyScopeColumnData : SungardColumnData {
            public bool Alignment { get; set; }

            public bool Labels { get; set; }

            public bool ShowDates { get; set; }

            public EnergyScopeDateRange DateRangeType { get; set; }

            public DateTime? StartDate { get; set; }

            public DateTime? EndDate { get; set; }

            public int NumberOfPeriods { get; set; }

            public EnergyScopeFrequency Frequency { get; set; }

            public EnergyScopeAggregationType AggregationType { get; set; }

            public bool? WeekendFill { get; set; }

            public int? AggregationParameter1 { get; set; }

            public int? AggregationParameter2 { get; set; }

            public string SelectedUnitOfMeasure { get; set; }

            public string Currency { get; set; }

            public string Unit { get; set; }

            public double? VolumeToWeight { get; set; }

            public double? EnergyToWeight { get; set; }

            public int? RolloverOptions { get; set; }

            public string Datafill { get; set; }

            public string TypeOfPowerAggregation { get; set; }

            public int? StartHour { get; set; }

            public int? EndHour { get; set; }

            public int? HeatRateValue { get; set; }

            public bool? ToPower { get; set; }

            public bool ReverseDates { get; set; }

            public string Modifier { get; set; }

            public EnergyScopeModifier ModifierType { get; set; }

            public double? ModifierValue { get; set; }

            public int NumberOfQuotationsRetreived { get; set; }
        }

        /// <summary>
        /// Values are obtained only through _dateRangeTable, and code compares them by name.
        /// </summary>
        private enum EnergyScopeDateRange {
            From,
            Between,
            Maximum,
            Last,
            On,
            OneYear,
            TwoYear,
            FiveYears,
            QuotedYears,
            QuotedQuarters,
            QuotedMonths,
            QuotedWeeks,
            QuotedDays,
        }

        /// <summary>
        /// QuotedDatesOnly is what an empty frequency code produces.
        /// </summary>
        private enum EnergyScopeFrequency {
            Native,
            Business,
            Daily,
            Weekly,
            Monthly,
            Quarterly,
            Annual,
            Hourly,
            HalfHourly,
            Minutely15,
            Minutely10,
            Minutely5,
            Minutely,
            Secondly,
            QuotedDatesOnly,
        }

        private enum EnergyScopeAggregationType {
            NotPresent,
            QuotedAverage,
            WeekdayAverage,
            CalendarAverage,
            SixDayAverage,
            PartialAverage,
            AverageOfValuesBeforeAndAfterRollover,
            RollingYearAverage,
            CentredMovingAverage,
            Sum,
            High,
            Low,
            Open,
            Close,
            ClosingDayN,
        }

        /// <summary>
        /// Lag, Lead, Lagw and Leadw are parsed, but IsDataOk rejects them.
        /// </summary>
        private enum EnergyScopeModifier {
            None,
            Minus,
            Multiply,
            Lag,
            Lead,
            Monthly,
            Lagw,
            Leadw,
            Constant,
            Plus,
            Divide
        }
    }
}
