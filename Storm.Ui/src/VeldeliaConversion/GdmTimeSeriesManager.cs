/*
 * Turns one group of GDM time-series formulas on a cached worksheet into a HistoryConfig plus a
 * ConversionInfo that lists every issue found on the way. CreateHistoryConfig drives the work in a
 * fixed order: it reads the date index, validates the models, resolves market symbols, parses the
 * range URI, then builds the date options, per-symbol data and display preferences. Each helper
 * appends messages to one shared issues list, and a helper that cannot go on throws
 * HistoryConfigException. Only when everything succeeds are the original formulas cleared from the
 * sheet, so a failed conversion leaves the cells untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.Layout;
using Storm.Ui.Properties;
using IDateOptions = Storm.Layout.IDateOptions;

namespace Storm.Ui.VeldeliaConversion
{
    public class GdmTimeSeriesManager
    {
        /// <summary>
        /// Maps GDM time-zone abbreviations to Windows time-zone IDs; GetTimeZoneDisplay compares
        /// the mapped ID with TimeZoneInfo.Local.Id to decide whether local display is possible.
        /// </summary>
        public static readonly Dictionary<string, string> GdmTimezones = new Dictionary<string, string>
        {
            { "ACST", "AUS Central Standard Time" },
            { "AEST", "AUS Eastern Standard Time" },
            { "AKST", "Alaskan Standard Time" },
            { "CET", "Central Europe Standard Time" },
            { "CST", "Central Standard Time" },
            { "EST", "Eastern Standard Time" },
            { "GMT", "GMT Standard Time" },
            { "EET", "GTB Standard Time" },
            { "WGT", "Greenland Standard Time" },
            { "HAST", "Hawaiian Standard Time" },
            { "IST", "India Standard Time" },
            { "MST", "Mountain Standard Time" },
            { "NZST", "New Zealand Standard Time" },
            { "NST", "Newfoundland Standard Time" },
            { "AST", "Pacific SA Standard Time" },
            { "PST", "Pacific Standard Time" },
            { "MSK", "Russian Standard Time" },
            { "SST", "Samoa Standard Time" },
            { "SGT", "Singapore Standard Time" },
            { "AWST", "W. Australia Standard Time" },
            { "WET", "W. Europe Standard Time" },
            { "RST", "Romance Standard Time" }
        };

        /// <summary>
        /// Supplies model validation and symbol lookup for CreateHistoryConfig and
        /// GetMarketSymbolInfos.
        /// </summary>
        private readonly GdmManager _gdmManager;
        /// <summary>
        /// Passed to AuxGdmData when resolving default and history fields for a symbol.
        /// </summary>
        private readonly IFieldLoader _fieldsLoader;

        /// <summary>
        /// Gets the Gdm timeseries present in the excel workbook
        /// Key: the sheet, value: sheet group info
        /// </summary>
        private readonly Dictionary<ICachedSheet, GroupedModels[]> _listsTimeSeriesGroups;
        /// <summary>
        /// Built per instance from the cached book; used only for relative date ranges, where start
        /// and end expressions are written into a dates sheet and referenced from there.
        /// </summary>
        private readonly DatesSheetManager _dateSheetManager;

        /// <summary>
        /// The grouped-models dictionary is stored as given, without a copy, and may be null;
        /// GetTimeSeriesRanges then throws.
        /// </summary>
        public GdmTimeSeriesManager(GdmManager gdmManager, ICachedBook cachedBook, IFieldLoader fieldLoader,
            Dictionary<ICachedSheet, GroupedModels[]> listsTimeSeriesGroups)
        {
            _gdmManager = gdmManager;
            _fieldsLoader = fieldLoader;
            _dateSheetManager = new DatesSheetManager(cachedBook);
            _listsTimeSeriesGroups = listsTimeSeriesGroups;
        }


        /// <summary>
        /// Returns the groups recorded for a sheet; a null dictionary and a sheet with no entry
        /// both raise InvalidOperationException instead of returning an empty list.
        /// </summary>
        public IReadOnlyList<GroupedModels> GetTimeSeriesRanges(ICachedSheet cachedSheet)
        {
            GroupedModels[] groupedModelsArray;
            if (null == _listsTimeSeriesGroups || !_listsTimeSeriesGroups.TryGetValue(cachedSheet, out groupedModelsArray))
                throw new InvalidOperationException();
            return groupedModelsArray;
        }

        /// <summary>
        /// Returns (null, null) when no dates or no range value can be read, and (null, info) when
        /// conversion is refused; only full success returns a HistoryConfig. Issues inserted at
        /// index 0 come before issues appended later.
        /// </summary>
        public async Task<(HistoryConfig, ConversionInfo)> CreateHistoryConfig(GroupedModels groupedModels, ICachedSheet cachedSheet, CancellationToken cancellationToken)
        {
            var timeSeriesRange = groupedModels.Range;
            var issues = new List<string>();
            IReadOnlyList<GdmModelData> gdmModels = groupedModels.Models;
            try
            {

                IReadOnlyList<DateTime> dates;
                try
                {
                    // An ApplicationException here means the date index could not be read; it is
                    // treated as nothing to convert rather than as a reported issue.
                    dates = AuxTools.GetDateIndexes(timeSeriesRange, cachedSheet, groupedModels.QuotesDirection);
                }
                catch (ApplicationException)
                {
                    return (null, null);
                }
                if (dates.Count == 0 || timeSeriesRange.Value == null)
                    return (null, null);
                // A horizontal range starting in row 1, or a vertical range starting in column 1,
                // is refused with its issue placed first and no config built.
                if (timeSeriesRange.Row == 1 && groupedModels.QuotesDirection == QuotesDirection.Horizontal)
                {
                    issues.Insert(0, Resources.VeldeliaConversion_Issues_GdmHistoryHeaderTwoRows);
                    return (null, CreateConversionInfo(cachedSheet.Worksheet, timeSeriesRange, gdmModels, issues));
                }
                else if (timeSeriesRange.Column == 1 && groupedModels.QuotesDirection == QuotesDirection.Vertical)
                {
                    issues.Insert(0, Resources.VeldeliaConversion_Issues_GdmHistoryHeaderTwoColumns);
                    return (null, CreateConversionInfo(cachedSheet.Worksheet, timeSeriesRange, gdmModels, issues));
                }

                // The false argument is passed through to ValidateGdmModels; on failure its
                // messages are already in issues, so only the report is returned.
                if (!_gdmManager.ValidateGdmModels(gdmModels, issues, false))
                    return (null, CreateConversionInfo(cachedSheet.Worksheet, timeSeriesRange, gdmModels, issues));

                // Throws HistoryConfigException when a symbol cannot be resolved or is sparse; the
                // exception is caught below and becomes a report without a config.
                IDictionary<string, MarketSymbolInfo> symbolInfos = await GetMarketSymbolInfos(gdmModels, issues, cancellationToken);

                // The range URI is parsed from the cell's displayed value and its formula, and it
                // can add issues of its own while parsing.
                var rangeUri = new GdmRangeUri(timeSeriesRange.Value.ToString(), timeSeriesRange.Formula, cachedSheet, issues);
                // The date index read from the sheet is handed to the URI before any option is
                // derived from it.
                rangeUri.CompleteOpenDates(dates);

                FieldAggregationMethod? defaultFieldAggregationMethod = GetDefaultFieldAggregationMethod(rangeUri, issues);

                // Frequency is worked out from the URI, the symbol info of the first group and the
                // sheet dates.
                GdmFrequency frequency = SeriesIndexer.GetGdmFrequency(rangeUri, symbolInfos.First().Value, dates);
                // Date options must exist before GetSymbols, because field resolution and
                // aggregation both depend on their SelectedPeriod.
                DateOptions dateOptions = GetDateOptions(rangeUri, timeSeriesRange, frequency, issues);
                IList<SymbolData> symbols = await GetSymbols(gdmModels, symbolInfos, dateOptions, defaultFieldAggregationMethod, rangeUri,
                    cachedSheet, dates, groupedModels.QuotesDirection, issues, cancellationToken);

                // Statistics rows and settle substitution are all off, existing formatting is
                // kept, and the URI's Reverse flag gives descending order.
                var preferences = new PlainInsertTimeSeriesOptions()
                {
                    QuotesDirection = groupedModels.QuotesDirection,
                    TimeZoneDisplay = GetTimeZoneDisplay(rangeUri, issues),
                    BlanksStrategy = GetBlanksStrategy(rangeUri, issues),
                    SkipWeekendsWhenAggregating = false,
                    IncludeAverage = false,
                    IncludeMaximum = false,
                    IncludeMinimum = false,
                    IncludeStandardDeviation = false,
                    SettleForClose = false,
                    Order = rangeUri.Reverse ? TimeSeriesOrder.Descending : TimeSeriesOrder.Ascending,
                    KeepExistingFormatting = true,
                };

                var historyOptions = new HistoryOptions
                {
                    Preferences = preferences,
                    DateOptions = dateOptions,
                    Symbols = symbols,
                    MarkerName = "GvTableInfo",
                    MovingAverageIntervals = EmptyArray<int>.Instance
                };

                // Delete the original formulas.
                Range range = GdmManager.GetRangeModels(timeSeriesRange, gdmModels, dates.Count, groupedModels.QuotesDirection);
                // Notes and contents are cleared only after every step above has succeeded, so any
                // earlier exception returns with the sheet unchanged.
                range.ClearNotes();
                range.ClearContents();

                // The new table is anchored at the first cell that GetFirstCell computes for the
                // range and direction.
                return (new HistoryConfig(GdmManager.GetFirstCell(timeSeriesRange, cachedSheet.Worksheet, groupedModels.QuotesDirection), historyOptions),
                    CreateConversionInfo(cachedSheet.Worksheet, timeSeriesRange, gdmModels, issues));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than being turned into an issue like other
                // failures.
                throw;
            }
            catch (ApplicationException ex) when (ex is HistoryConfigException || ex is GdmRangeUriException)
            {
                // These two exception types arrive with their issues already recorded, so no
                // further message is added.
                return (null, CreateConversionInfo(cachedSheet.Worksheet, timeSeriesRange, gdmModels, issues));
            }
            catch (Exception ex)
            {
                // Any other failure is traced and also added as an issue, so the caller still
                // receives a ConversionInfo.
                System.Diagnostics.Trace.TraceError($"{"Error creating HistoryConfig:"} {ex}");
                issues.Add("Error creating HistoryConfig: " + ex.Message);
                return (null, CreateConversionInfo(cachedSheet.Worksheet, timeSeriesRange, gdmModels, issues));
            }
        }

        /// <summary>
        /// Resolves one MarketSymbolInfo per distinct (Category, Code, CurveTenor) triple, keyed
        /// "Category/Code/CurveTenor"; for example category A, code B and an empty tenor give the
        /// key "A/B/". A group with neither a symbol nor a tenor stores null.
        /// </summary>
        internal async Task<IDictionary<string, MarketSymbolInfo>> GetMarketSymbolInfos(IReadOnlyList<GdmModelData> gdmModels,
            IList<string> issues, CancellationToken cancellationToken)
        {
            IEnumerable<IGrouping<(string Category, string Code, string CurveTenor), GdmModelData>> models =
                gdmModels.GroupBy(m => (m.Category, m.Code, m.CurveTenor));

            var marketSymbolInfos = new Dictionary<string, MarketSymbolInfo>();

            bool errors = false;
            foreach (IGrouping<(string Category, string Code, string CurveTenor), GdmModelData> group in models)
            {
                MarketSymbolInfo symbolInfo = null;
                // Only the first model's MvSymbol in each group is used for the whole group.
                string symbol = group.First().MvSymbol;

                // Plain symbols are looked up directly; curve models need both a symbol and a
                // tenor.
                if (!string.IsNullOrEmpty(symbol) || !string.IsNullOrEmpty(group.Key.CurveTenor))
                {
                    //  Verify the symbol code to see if it's correct
                    if (string.IsNullOrEmpty(group.Key.CurveTenor))
                    {
                        try
                        {
                            symbolInfo = await _gdmManager.GetSymbol(symbol, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            var message = string.Format(Resources.VeldeliaConversion_Issues_GdmErrorSymbol, group.Key.Category + "/" + group.Key.Code, symbol);
                            issues.Insert(0, message);
                            System.Diagnostics.Trace.TraceError($"{message} {ex}");
                            // The lookup error goes first in the issues list and into the trace,
                            // then the whole conversion is aborted.
                            throw new HistoryConfigException();
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(symbol))
                        {
                            var message = string.Format(Resources.VeldeliaConversion_Issues_GdmNoSymbolCurveFound, group.Key.Category + "/" + group.Key.Code);
                            issues.Insert(0, message);
                            throw new HistoryConfigException();
                        }
                        // Curve symbols are addressed as symbol/CURVE/tenor; symbol S with tenor T
                        // gives "S/CURVE/T".
                        symbol = symbol + "/CURVE/" + group.Key.CurveTenor;
                        symbolInfo = await _gdmManager.GetSymbol(symbol, cancellationToken);
                    }
                }

                // If NativeFrequency is Q:1, it means that it is a series without data.
                if (symbolInfo != null && symbolInfo.NativeFrequency == "Q:1")
                {
                    issues.Add(string.Format(Resources.VeldeliaConversion_Issues_GdmSparseTimeSeries, symbolInfo.Symbol));
                    // Sparse series are flagged but the loop goes on, so every sparse symbol is
                    // reported before the single throw below.
                    errors = true;
                }

                // Add throws on a duplicate key; duplicate triples are already merged by GroupBy.
                marketSymbolInfos.Add(group.Key.Category + "/" + group.Key.Code + "/" + group.Key.CurveTenor, symbolInfo);
            }
            if (errors)
                throw new HistoryConfigException();
            return marketSymbolInfos;

        }

        /// <summary>
        /// Builds one SymbolData per non-null model, in model order, so the output lines up with
        /// the model layout on the sheet.
        /// </summary>
        internal async Task<IList<SymbolData>> GetSymbols(IReadOnlyList<GdmModelData> gdmModels, IDictionary<string, MarketSymbolInfo> symbolInfos,
            IDateOptions dateOptions, FieldAggregationMethod? defaultFieldAggregationMethod, GdmRangeUri gdmRangeUri, ICachedSheet cachedSheet,
            IReadOnlyList<DateTime> dates, QuotesDirection quotesDirection, List<string> issues, CancellationToken cancellationToken)
        {
            var symbolsData = new List<SymbolData>();

            foreach (var model in gdmModels)
            {
                if (model == null)
                    continue;

                // Uses the same key format as GetMarketSymbolInfos, so each non-null model of the
                // same list finds its group entry.
                MarketSymbolInfo mvSymbol = symbolInfos[model.Category + "/" + model.Code + "/" + model.CurveTenor];
                SymbolDataBuilder symbolDataBuilder;

                // A model with no mapped symbol, or whose group resolved to null, gets a
                // placeholder series instead of failing the conversion.
                if (model.MvSymbol == null || (mvSymbol == null))
                {
                    symbolDataBuilder = GetMissingMappingFormulaDataBuilder(model.Uri, gdmRangeUri);
                }
                else
                {
                    symbolDataBuilder = await GetSymbolDataBuilder(mvSymbol, model, dateOptions, defaultFieldAggregationMethod,
                        gdmRangeUri, cachedSheet, dates, quotesDirection, issues, cancellationToken);
                }

                symbolsData.Add(new SymbolData(symbolDataBuilder));

            }
            return symbolsData;
        }

        /// <summary>
        /// Resolves a model's field to a numeric history field of the symbol and builds the
        /// symbol's field list, aggregation, precision and calendar. Every field is checked before
        /// the single HistoryConfigException, so all problems are reported together.
        /// </summary>
        private async ValueTask<SymbolDataBuilder> GetSymbolDataBuilder(MarketSymbolInfo mvSymbol, GdmModelData model, IDateOptions dateOptions,
            FieldAggregationMethod? defaultFieldAggregationMethod, GdmRangeUri gdmRangeUri, ICachedSheet cachedSheet, IReadOnlyList<DateTime> dates,
            QuotesDirection quotesDirection, ICollection<string> issues, CancellationToken cancellationToken)
        {
            string originalModel = model.Uri;
            var selectedFields = new List<string> { model.MvField };
            bool allFieldsOk = true;
            var fieldSpecs = new List<FieldSpec>();
            // An empty field name, or the literal "CURVE", means the symbol's default field should
            // be used.
            Func<string, bool> useDefaultCondition = s => string.IsNullOrEmpty(s) || s == "CURVE";

            if (selectedFields.Any(s => useDefaultCondition(s)))
            {
                // The default field depends on both the symbol and the selected period, so the
                // same model can resolve differently at other frequencies.
                FieldSpec? defaultFieldSpec = await AuxGdmData.ResolveMvDefaultField(mvSymbol.Symbol, dateOptions.SelectedPeriod, _fieldsLoader, cancellationToken);
                if (defaultFieldSpec == null)
                {
                    issues.Add(string.Format(Resources.VeldeliaConversion_Issues_GdmNoDefaultFieldFound, mvSymbol));
                    throw new HistoryConfigException();
                }

                // Only the default-marked names are replaced; the remaining names are kept as
                // written.
                selectedFields = selectedFields.Select(s => useDefaultCondition(s) ? defaultFieldSpec.Value.Name : s).ToList();
            }

            foreach (string field in selectedFields)
            {
                (ResultNameConversion resultNameConversion, FieldSpec fieldSpec) = await AuxGdmData.ResolveMvHistoryField(field, mvSymbol.Symbol, dateOptions.SelectedPeriod,
                    _fieldsLoader, cancellationToken);
                // A field missing on either side of the name conversion is reported with the
                // original model URI.
                if (resultNameConversion == ResultNameConversion.NoExistsInMv || resultNameConversion == ResultNameConversion.NoExistsInVeldelia)
                {
                    issues.Add(string.Format(Resources.VeldeliaConversion_Issues_GdmProfileNoExist, field, mvSymbol.Symbol, originalModel));
                    allFieldsOk = false;
                }
                else
                {
                    var valueType = fieldSpec.ValueType;
                    // Text, enum, sector and currency fields cannot be shown as a time series, so
                    // they fail the conversion.
                    if (valueType == FieldValueType.String ||
                       valueType == FieldValueType.EnumSingleSelection ||
                       valueType == FieldValueType.EnumMultipleSelection ||
                       valueType == FieldValueType.Sector ||
                       valueType == FieldValueType.Currency)
                    {
                        issues.Add(string.Format(Resources.VeldeliaConversion_Issues_GdmTimeseriesTypes, mvSymbol));
                        allFieldsOk = false;
                    }
                }
                // Specs are collected even for failed fields; this is harmless because a failure
                // throws before they are used.
                fieldSpecs.Add(fieldSpec);
            }
            if (!allFieldsOk)
                throw new HistoryConfigException();

            // SelectedFields takes the resolved spec names, while aggregation keys come from
            // selectedFields after default substitution.
            return new SymbolDataBuilder
            {
                Symbol = mvSymbol.Symbol,
                SelectedFields = fieldSpecs.Select(f => f.Name).ToList(),
                FieldsAggregationMethods = GetFieldsAggregationMethods(selectedFields, dateOptions, defaultFieldAggregationMethod, fieldSpecs, gdmRangeUri, mvSymbol, issues),
                Conversions = new Conversions(new ConversionsBuilder
                {
                    Precision = GetSymbolPrecision(gdmRangeUri.DecimalPrecision, model, cachedSheet, dates, quotesDirection)
                }),
                Calendar = string.IsNullOrEmpty(gdmRangeUri.Calendar) ? null : "#GDM." + gdmRangeUri.Calendar,
            };
        }

        /// <summary>
        /// Builds a placeholder series for an unmapped model: the URI "//A/B" becomes "A/B" and
        /// then "A..B", giving the symbol "@[PUBLIC]MissingMapping[A..B]" with the single field
        /// "Volume".
        /// </summary>
        private SymbolDataBuilder GetMissingMappingFormulaDataBuilder(string uri, GdmRangeUri gdmRangeUri)
        {
            string symbol = uri.Replace("//", "").Replace("/", "..");
            return new SymbolDataBuilder
            {
                Symbol = "@[PUBLIC]MissingMapping[" + symbol + "]",
                SelectedFields = new List<string> { "Volume" },
                Calendar = string.IsNullOrEmpty(gdmRangeUri.Calendar) ? null : "#GDM." + gdmRangeUri.Calendar,
            };
        }


        /// <summary>
        /// Null, empty or "-1" precision is inferred from the widest decimal count among the
        /// model's existing cell values; "0" to "5" map directly, and any other string, such as
        /// "7", falls to Millionths.
        /// </summary>
        private static SymbolPrecision GetSymbolPrecision(string precision, GdmModelData model, ICachedSheet cachedSheet, IReadOnlyList<DateTime> dates, QuotesDirection quotesDirection)
        {
            if (String.IsNullOrEmpty(precision) || precision == "-1")
                return AuxTools.GetMaxPrecision(AuxTools.GetStringValues(model.Column, model.Row, cachedSheet, quotesDirection, dates.Count));

            return precision switch
            {
                "0" => SymbolPrecision.Ones,
                "1" => SymbolPrecision.Tenths,
                "2" => SymbolPrecision.Hundredths,
                "3" => SymbolPrecision.Thousandths,
                "4" => SymbolPrecision.TenThousandths,
                "5" => SymbolPrecision.HundredThousandths,
                _ => SymbolPrecision.Millionths,
            };
        }

        /// <summary>
        /// Returns null, meaning no aggregation, for intraday and daily periods. Otherwise it
        /// applies the URI's scale method to every field, or each field spec's own aggregation when
        /// the URI gives none.
        /// </summary>
        private ReadOnlyArray<KeyValuePair<string, FieldAggregationMethod>> GetFieldsAggregationMethods(IEnumerable<string> selectedFields, IDateOptions dateOptions, FieldAggregationMethod? defaultFieldAggregationMethod,
            IEnumerable<FieldSpec> fieldSpecs, GdmRangeUri gdmRangeUri, MarketSymbolInfo marketSymbolInfo, ICollection<string> issues)
        {
            if (dateOptions.SelectedPeriod == AggregationType.Intraday || dateOptions.SelectedPeriod == AggregationType.Daily)
            {
                // The issue is added at most once per issues list, and only when a scale method
                // was given and the range frequency differs from the symbol's native frequency.
                if (defaultFieldAggregationMethod != null && gdmRangeUri.FrequencyMethod != SeriesIndexer.GetFrequencyMethod(marketSymbolInfo.NativeFrequency) && !issues.Contains(Resources.VeldeliaConversion_Issues_GdmNoAggregationMethod))
                    issues.Add(Resources.VeldeliaConversion_Issues_GdmNoAggregationMethod);
                return null;
            }

            List<KeyValuePair<string, FieldAggregationMethod>> list = null;
            if (defaultFieldAggregationMethod != null)
            {
                // The cast is safe because this branch runs only when the nullable has a value.
                list = selectedFields.Select(s => new KeyValuePair<string, FieldAggregationMethod>(s, (FieldAggregationMethod)defaultFieldAggregationMethod)).ToList();
            }
            else
            {
                list = fieldSpecs.Select(f => new KeyValuePair<string, FieldAggregationMethod>(f.Key, f.AggregationMethod)).ToList();
            }
            return list.ToReadOnlyArray();
        }

        /// <summary>
        /// Null means no override, so each field keeps its own aggregation. Unsupported methods add
        /// an issue and fall back to Eom, and a value outside the listed cases throws; the general
        /// catch in CreateHistoryConfig records that throw as an issue.
        /// </summary>
        private FieldAggregationMethod? GetDefaultFieldAggregationMethod(GdmRangeUri rangeUri, IList<string> issues)
        {
            switch (rangeUri.ScaleMethod)
            {
                case ScaleMethod.Default:
                    return null;
                case ScaleMethod.Averaged:
                    return FieldAggregationMethod.Average;
                case ScaleMethod.Summed:
                    return FieldAggregationMethod.Eod;
                case ScaleMethod.Beginning:
                    return FieldAggregationMethod.Eom;
                case ScaleMethod.End:
                    return FieldAggregationMethod.Settle;
                case ScaleMethod.High:
                    return FieldAggregationMethod.High;
                case ScaleMethod.Low:
                    return FieldAggregationMethod.Low;
                case ScaleMethod.Multiplied:
                case ScaleMethod.None:
                case ScaleMethod.MissingAmounted:
                case ScaleMethod.NonMissingAmounted:
                case ScaleMethod.And:
                case ScaleMethod.Or:
                {
                    issues.Add(string.Format(Resources.VeldeliaConversion_Issues_GdmMissingAggregationMethod, rangeUri.ScaleMethod.ToString()));
                    return FieldAggregationMethod.Eom;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Sets the frequency first, then the date range, on a fresh DateOptions instance.
        /// </summary>
        internal DateOptions GetDateOptions(GdmRangeUri rangeUri, CellPointer timeSeriesRange, GdmFrequency frequency, List<string> issues)
        {
            var dateOptions = new DateOptions();
            SetUpFrequency(rangeUri, dateOptions, frequency, issues);
            SetUpDates(rangeUri, dateOptions, timeSeriesRange, frequency, issues);
            return dateOptions;
        }

        /// <summary>
        /// Maps the GDM frequency to a period. Minute frequencies take their compression from
        /// frequency.Interval, hourly becomes 60-minute intraday, and secondly becomes 1-minute
        /// intraday with an issue. The intraday cases leave DailyLastMode unset.
        /// </summary>
        internal static void SetUpFrequency(GdmRangeUri rangeUri, DateOptions dateOptions, GdmFrequency frequency, List<string> issues)
        {
            switch (frequency.FrequencyMethod)
            {
                case FrequencyMethod.Daily:
                    dateOptions.SelectedPeriod = AggregationType.Daily;
                    dateOptions.DailyLastMode = DailyLastMode.ShowingOnlyLast;
                    break;
                case FrequencyMethod.Weekly:
                    dateOptions.SelectedPeriod = AggregationType.Weekly;
                    dateOptions.DailyLastMode = DailyLastMode.ShowingOnlyLast;
                    break;
                case FrequencyMethod.Business:
                    dateOptions.SelectedPeriod = AggregationType.Daily; // Business is daily + remove non business days
                    dateOptions.DailyLastMode = DailyLastMode.ShowingAll;
                    break;
                case FrequencyMethod.Monthly:
                    dateOptions.SelectedPeriod = AggregationType.Monthly;
                    dateOptions.DailyLastMode = DailyLastMode.ShowingOnlyLast;
                    break;
                case FrequencyMethod.Quarterly:
                    dateOptions.SelectedPeriod = AggregationType.Quarterly;
                    dateOptions.DailyLastMode = DailyLastMode.ShowingOnlyLast;
                    break;
                case FrequencyMethod.Annually:
                    dateOptions.SelectedPeriod = AggregationType.Yearly;
                    dateOptions.DailyLastMode = DailyLastMode.ShowingOnlyLast;
                    break;
                case FrequencyMethod.Minutely:
                case FrequencyMethod.Minutely5:
                case FrequencyMethod.Minutely10:
                case FrequencyMethod.Minutely15:
                case FrequencyMethod.Minutely30:
                    dateOptions.SelectedPeriod = AggregationType.Intraday;
                    dateOptions.IntradayCompression = frequency.Interval;
                    break;
                case FrequencyMethod.Hourly:
                    dateOptions.SelectedPeriod = AggregationType.Intraday; // There is no hourly frequency in MW
                    dateOptions.IntradayCompression = 60;
                    break;
                case FrequencyMethod.Secondly:
                    issues.Add(Resources.VeldeliaConversion_Issues_GdmSecondlyFrequency);
                    dateOptions.SelectedPeriod = AggregationType.Intraday;
                    dateOptions.IntradayCompression = 1;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Chooses exactly one date source, in this priority: a relative rule, then cell
        /// references, then fixed dates. A URI with none of these throws NotImplementedException,
        /// which ends up as an issue.
        /// </summary>
        internal void SetUpDates(GdmRangeUri rangeUri, DateOptions dateOptions, CellPointer timeSeriesRange, GdmFrequency frequency, List<string> issues)
        {
            if (rangeUri.RangeMethod == RangeMethod.Relative)
            {
                // The rule is turned into start and end expressions for the detected frequency; an
                // unparseable rule aborts the conversion.
                if (!GdmRuleConversor.TryParse(rangeUri, frequency, issues, out string startDate, out string endDate))
                {
                    issues.Add(string.Format(Resources.VeldeliaConversion_Issues_GdmErrorConvertingRuleRange, rangeUri));
                    throw new HistoryConfigException();
                }

                // A calendar on a relative rule only adds an issue; conversion still goes ahead.
                if (!String.IsNullOrEmpty(rangeUri.Calendar))
                {
                    issues.Add(string.Format(Resources.VeldeliaConversion_Issues_GdmCalendarRuleRange));
                }
                (string historyStartDateRange, string historyEndDateRange) = _dateSheetManager.InsertHistoryReferences(timeSeriesRange, startDate, endDate);
                dateOptions.SelectedSpecType = HistoryRequestSpecType.SpecifyReferences;
                dateOptions.StartDateRange = historyStartDateRange;
                dateOptions.EndDateRange = historyEndDateRange;
            }
            else if (rangeUri.FromDateCellReference != null)
            {
                dateOptions.SelectedSpecType = HistoryRequestSpecType.SpecifyReferences;
                dateOptions.StartDateRange = rangeUri.FromDateCellReference;
                // The end reference is copied as given, even when it is null.
                dateOptions.EndDateRange = rangeUri.ToDateCellReference;
            }
            else if (rangeUri.FromDate != null)
            {
                dateOptions.SelectedSpecType = HistoryRequestSpecType.SpecifyDates;
                // Only the date part is kept, so any time of day is dropped;
                // CheckDatesWithTimeOfDay then reports it. A null ToDate leaves the end date open.
                dateOptions.StartDate = dateOptions.Normalize(rangeUri.FromDate.Value.Date);
                dateOptions.EndDate = rangeUri.ToDate == null ? null : dateOptions.Normalize(rangeUri.ToDate.Value.Date);
                GdmManager.CheckDatesWithTimeOfDay(rangeUri, issues);
            }
            else
                throw new NotImplementedException();
        }

        /// <summary>
        /// No time zone keeps the series' own zone and "UTC" gives UTC silently. A known
        /// abbreviation gives Local only when it matches this machine's zone; for example, "CET" is
        /// Local only where the local ID is "Central Europe Standard Time". Any other value adds an
        /// issue and falls back to UTC.
        /// </summary>
        internal static TimeZoneDisplay GetTimeZoneDisplay(GdmRangeUri rangeUri, List<string> issues)
        {
            if (rangeUri.TimeZone == null)
                return TimeZoneDisplay.TimeSeries;
            if (rangeUri.TimeZone != "UTC")
            {
                if (GdmTimezones.TryGetValue(rangeUri.TimeZone, out string mvTimeZone) && TimeZoneInfo.Local.Id == mvTimeZone)
                    return TimeZoneDisplay.Local;
                issues.Add(Resources.VeldeliaConversion_Issues_GdmTimeZone);
            }
            return TimeZoneDisplay.Utc;
        }

        /// <summary>
        /// Maps the fill method to a blanks strategy. Skip has no counterpart and only adds an
        /// issue, a replacement value becomes UsingCustomValue with an issue, and Average is
        /// approximated by Interpolate with an issue.
        /// </summary>
        internal static BlanksStrategy GetBlanksStrategy(GdmRangeUri rangeUri, List<string> issues)
        {
            switch (rangeUri.FillMethod)
            {
                case FillMethod.None:
                {
                    if (rangeUri.Skip)
                    {
                        issues.Add(Resources.VeldeliaConversion_Issues_GdmSkip);
                    }
                    if (string.IsNullOrEmpty(rangeUri.ReplaceMissingValue))
                    {
                        return BlanksStrategy.AsBlanks;
                    }
                    else
                    {
                        issues.Add(Resources.VeldeliaConversion_Issues_GdmReplaceMissingValue);
                        return BlanksStrategy.UsingCustomValue;
                    }
                }
                case FillMethod.Backward:
                {
                    return BlanksStrategy.FillBackward;
                }
                case FillMethod.Forward:
                {
                    return BlanksStrategy.FillForward;
                }
                case FillMethod.Interpolate:
                {
                    return BlanksStrategy.Interpolate;
                }
                case FillMethod.Average:
                {
                    issues.Add(Resources.VeldeliaConversion_Issues_GdmAverageFillMethod);
                    return BlanksStrategy.Interpolate;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The mode shows the model itself when there is exactly one and "Several models"
        /// otherwise; the report is anchored at the range's row and column and carries the
        /// accumulated issues.
        /// </summary>
        private ConversionInfo CreateConversionInfo(Worksheet worksheet, CellPointer firstCellVeldeliaTable,
            IReadOnlyCollection<GdmModelData> gdmModelsData, List<string> issues)
        {
            var mode = gdmModelsData.Count == 1 ? $"One model ({gdmModelsData.First()})" : "Several models";
            var conversionInfo = new ConversionInfo(ConversionTypes.GdmTimeSeries, worksheet.Name, firstCellVeldeliaTable.Row, firstCellVeldeliaTable.Column, mode);
            conversionInfo.AddIssues(issues);
            return conversionInfo;
        }
    }
}
