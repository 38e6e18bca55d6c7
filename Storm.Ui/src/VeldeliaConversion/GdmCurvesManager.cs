/*
 * Turns groups of GDM curve formulas on a sheet into MvCurveConfig objects, each with a
 * ConversionInfo that carries the issues found. A caller gets a sheet's grouped ranges from
 * GetCurvesRanges and then calls CreateCurveConfig for each group. That method reads the indexes
 * beside the range, rejects bad layouts and invalid models, and picks delivery dates, tenors or
 * curve series, using either the formula's curveindexeskind marker or the first model's symbol
 * type. It then dispatches to the matching builder. Every builder clears the old cells and notes
 * before returning, and most failures come back as a null config plus a report built from the
 * shared issues list rather than as an exception.
 */
using Storm.Layout;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using System.Threading;
using System.Threading.Tasks;
using QuadeRex;
using QuadeRex.Collections;
using Storm.DataSource;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.Ui.Properties;

namespace Storm.Ui.VeldeliaConversion
{
    public class GdmCurvesManager
    {
        private readonly GdmManager _gdmManager;
        private readonly IConversionHelper _conversionHelper;
        /// <summary>
        /// Grouped models per cached sheet, supplied at construction; it may be null, and
        /// GetCurvesRanges treats that like a missing sheet.
        /// </summary>
        private readonly Dictionary<ICachedSheet, GroupedModels[]> _listsCurvesGroups;

        public GdmCurvesManager(GdmManager gdmManager, IConversionHelper conversionHelper, Dictionary<ICachedSheet, GroupedModels[]> listsCurvesGroups)
        {
            _gdmManager = gdmManager;
            _conversionHelper = conversionHelper;
            _listsCurvesGroups = listsCurvesGroups;
        }

        /// <summary>
        /// Throws InvalidOperationException when no map was given or the sheet has no entry.
        /// </summary>
        public IReadOnlyList<GroupedModels> GetCurvesRanges(ICachedSheet cachedSheet)
        {
            if (_listsCurvesGroups == null || !_listsCurvesGroups.TryGetValue(cachedSheet, out var curveRanges))
            {
                throw new InvalidOperationException();
            }

            return curveRanges;
        }

        /// <summary>
        /// The result is (null, null) when there is nothing to convert, (null, info) when
        /// conversion is refused or fails, and (config, info) on success. One issues list is
        /// threaded through every step, so each report carries all issues gathered so far.
        /// </summary>
        public async Task<(MvCurveConfig, ConversionInfo)> CreateCurveConfig(GroupedModels groupedModels, ICachedSheet cachedSheet, CancellationToken cancellationToken)
        {
            CellPointer curvesRange = groupedModels.Range;
            List<string> issues = new List<string>();
            
            IReadOnlyList<GdmModelData> gdmModels = groupedModels.Models;

            IReadOnlyList<object> curveIndexes = AuxTools.GetIndexes(curvesRange, cachedSheet, groupedModels.QuotesDirection);
            // Stays null when the indexes are not dates, because GetDateIndexes signals that with
            // an ApplicationException; GetConversionType reads null as "no date indexes".
            IReadOnlyList<DateTime>? dateIndexes = null;
            try
            {
                dateIndexes = AuxTools.GetDateIndexes(curveIndexes);
            }
            catch (ApplicationException)
            {
            }
            // An empty index list or an empty range gives no config and no report at all.
            if (curveIndexes.Count == 0 || curvesRange.Value == null)
            {
                return (null, null);
            }

            // A vertical table whose range starts in row 1 has no row above it, so it is refused
            // with the two-row header issue; the horizontal case below does the same for column 1.
            if (curvesRange.Row == 1 && groupedModels.QuotesDirection == QuotesDirection.Vertical)
            {
                issues.Insert(0, Resources.VeldeliaConversion_Issues_GcbHeaderTwoRows);
                return (null, CreateConversionInfo(ConversionTypes.GdmCurvesDeliveryDates, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
            }

            if (curvesRange.Column == 1 && groupedModels.QuotesDirection == QuotesDirection.Horizontal)
            {
                issues.Insert(0, Resources.VeldeliaConversion_Issues_GcbHeaderTwoColumns);
                return (null, CreateConversionInfo(ConversionTypes.GdmCurvesDeliveryDates, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
            }

            // When model validation fails, the report carries whatever issues validation added.
            if (!_gdmManager.ValidateGdmModels(gdmModels, issues, true))
            {
                return (null, CreateConversionInfo(ConversionTypes.GdmCurvesDeliveryDates, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
            }

            try
            {
                string keyField = string.Empty;
                // keyField is set only when the formula carries a curveindexeskind marker for
                // tenors; otherwise it stays empty and the tenor builder decides it.
                ConversionTypes conversionType = GetConversionType(curvesRange, dateIndexes, gdmModels, issues, out keyField);
                // One GcbCurveData per model, in model order, each keeping the model's row, column
                // and symbol mapping.
                ReadOnlyArray<GcbCurveData> gcbCurveDatas = gdmModels.Select(GetGcbCurve).ToReadOnlyArray();
                switch (conversionType)
                {
                    case ConversionTypes.GdmCurvesDeliveryDates:
                        return await CreateCurveConfigWithDates(curvesRange, cachedSheet, gdmModels, issues, groupedModels.QuotesDirection,
                            gcbCurveDatas, dateIndexes, cancellationToken);
                    case ConversionTypes.GdmCurvesTenors:
                        return CreateCurveConfigWithTenors(curvesRange, cachedSheet, gdmModels, issues, groupedModels.QuotesDirection,
                            gcbCurveDatas, keyField);
                    case ConversionTypes.GdmCurveSeries:
                        return await CreateCurveSeriesConfig(curvesRange, cachedSheet, gdmModels, issues, groupedModels.QuotesDirection,
                            gcbCurveDatas, dateIndexes, cancellationToken);
                    
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (GdmCurveConfigException)
            {
                return (null, CreateConversionInfo(ConversionTypes.GdmCurvesDeliveryDates, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
            }
        }

        /// <summary>
        /// Here curveIndexes are the date indexes read from the sheet; their count sizes both the
        /// symbol selection and the range that gets cleared.
        /// </summary>
        private async Task<(MvCurveConfig, ConversionInfo)> CreateCurveConfigWithDates(CellPointer curvesRange, ICachedSheet cachedSheet, 
            IReadOnlyList<GdmModelData> gdmModels, List<string> issues, QuotesDirection direction,
            ReadOnlyArray<GcbCurveData> gcbCurveDatas, IReadOnlyList<DateTime> curveIndexes, CancellationToken cancellationToken)
        {
            try
            {                
                // get forward curve symbols
                var selectedForwardCurveSymbols = await AuxTools.GetSelectedForwardCurveSymbols(gcbCurveDatas, cachedSheet,
                    direction, curveIndexes.Count, issues, _conversionHelper, false, cancellationToken);

                // get expiration dates
                var forwardCurveDates = await _conversionHelper.GetExpirationDatesAsync(selectedForwardCurveSymbols, TimeZoneDisplay.Exchange, false, cancellationToken);
                
                // The row count comes from the expiration dates returned, not from the sheet's
                // index count, so the inserted table follows the server's dates.
                ConversionForwardCurveConfig conversionForwardCurveConfig = new ConversionForwardCurveConfig();
                conversionForwardCurveConfig.DisplayDates = true;
                conversionForwardCurveConfig.NumberOfResultLeafs = selectedForwardCurveSymbols.Length;
                conversionForwardCurveConfig.NumberOfRows = forwardCurveDates.Count;

                ForwardCurveInsertSettings forwardCurveInsertSettings = new ForwardCurveInsertSettings
                {
                    DisplayDates = conversionForwardCurveConfig.DisplayDates,
                    Description = PropertyStore.Save(conversionForwardCurveConfig)
                };

                // Clearing happens before this method returns, so the old formulas and notes are
                // already gone from the sheet when the caller receives the config.
                Range rangeModels = GdmManager.GetRangeModels(curvesRange, gdmModels, curveIndexes.Count, direction);
                rangeModels.ClearNotes();
                rangeModels.ClearContents();
                
                InsertQuoteOptions insertQuoteOptions = new InsertQuoteOptions
                {
                    QuotesDirection = direction,
                    KeepExistingFormatting = true
                };

                // GetFirstCell picks the anchor cell from the range and quotes direction; isGcb
                // false marks the config as coming from GDM.
                MvCurveConfig mvCurveConfig = new MvCurveConfig(GdmManager.GetFirstCell(curvesRange, cachedSheet.Worksheet, direction),
                    selectedForwardCurveSymbols, forwardCurveDates,
                    insertQuoteOptions, forwardCurveInsertSettings, isGcb: false);

                ConversionInfo conversionInfo = CreateConversionInfo(
                    ConversionTypes.GdmCurvesDeliveryDates, cachedSheet.Worksheet, curvesRange, gdmModels, issues);

                return (mvCurveConfig, conversionInfo);
            }
            catch (GdmCurveConfigException curveConfigException)
            {
                return (null, CreateConversionInfo(ConversionTypes.GdmCurvesDeliveryDates, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
            }
            catch (Exception ex)
            {
                Trace.TraceError($"{"Error creating GdmCurveConfig:"} {ex}");
                issues.Add("Error creating GdmCurveConfig: " + ex.Message);
                return (null, CreateConversionInfo(ConversionTypes.GdmCurvesDeliveryDates, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
            }
        }

        private (MvCurveConfig, ConversionInfo) CreateCurveConfigWithTenors(CellPointer curvesRange, ICachedSheet cachedSheet, 
            IReadOnlyList<GdmModelData> gdmModels, List<string> issues, QuotesDirection direction,
            ReadOnlyArray<GcbCurveData> gcbCurves, string keyField)
        {
            try
            {
                // Unlike the check in CreateCurveConfig, this refuses row 1 whatever the quotes
                // direction is.
                if (curvesRange.Row == 1)
                {
                    issues.Add(Resources.VeldeliaConversion_Issues_GcbHeaderTwoRows);
                    return (null, CreateConversionInfo(ConversionTypes.GdmCurvesTenors, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
                }

                IReadOnlyList<string> tenorIndexes = AuxTools.GetStringIndexes(curvesRange, cachedSheet, direction);
                
                // Key field priority: the formula marker, then any model parameter containing
                // "absTenors=true", then "relTenors=true" (both case-insensitive), and finally a
                // look at the tenor labels. For example, parameters "x;AbsTenors=True" give
                // Absolute, while labels "1M","12M" with no parameters give Tenor.
                if (string.IsNullOrEmpty(keyField))
                {
                    // if some of the GDM models have parameters that contain "absTenors=true"
                    if (gdmModels.Any(m =>
                        m.HasParameters
                        && m.Parameters.ToUpper().Contains("ABSTENORS=TRUE")))
                    {
                        keyField = AuxGcbData.KeyFieldAbsolute;
                    }
                    // if some of the GDM models have parameters that contain "relTenors=true"
                    else if (gdmModels.Any(m =>
                        m.HasParameters
                        && m.Parameters.ToUpper().Contains("RELTENORS=TRUE")))
                    {
                        keyField = AuxGcbData.KeyFieldRelative;
                    }
                    else
                    {
                        keyField = AuxGcbData.HasAbsoluteTenors(tenorIndexes)
                            ? AuxGcbData.KeyFieldAbsolute
                            : AuxGcbData.KeyFieldTenor;
                    }
                }

                // Each curve requests a single float field named "Value".
                var fieldsToRequest = new List<ResolvedField>
                {
                    new ResolvedField("Value", typeof(float))
                };

                // Throws VeldeliaCurveConfigException after listing every curve without a symbol;
                // the catch below turns that into a report.
                List<TableData.SymbolData> symbolDatas = AuxGcbData.GetSymbolDatas(gcbCurves, fieldsToRequest, issues, CurveType.Static, true);
                
                TableData tableData = new TableData(symbolDatas, keyField, tenorIndexes, AuxTools.CorrectError(direction),
                    false, true, BlanksStrategy.SkipAllCell, true);
                    
                // The cleared range is sized by the number of tenor labels read from the sheet.
                Range rangeModels = GdmManager.GetRangeModels(curvesRange, gdmModels, tenorIndexes.Count, direction);
                rangeModels.ClearNotes();
                rangeModels.ClearContents();
                
                MvCurveConfig mvCurveConfig = new MvCurveConfig(GdmManager.GetFirstCell(curvesRange, cachedSheet.Worksheet, direction), tableData, isGcb: false);
                
                ConversionInfo conversionInfo = CreateConversionInfo(ConversionTypes.GdmCurvesTenors, cachedSheet.Worksheet, curvesRange, gdmModels, issues);

                return (mvCurveConfig, conversionInfo);
            }
            catch (VeldeliaCurveConfigException curveConfigException)
            {
                return (null, CreateConversionInfo(ConversionTypes.GdmCurvesTenors, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
            }
            catch (Exception ex)
            {
                issues.Add("Error creating GdmCurveConfig: " + ex.Message);
                return (null, CreateConversionInfo(ConversionTypes.GdmCurvesTenors, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
            }
        }

        /// <summary>
        /// Builds a time-series style curve config. The range's own formula supplies the date
        /// window, the frequency, the scale method and the time zone, and parsing problems are
        /// added to the issues list rather than thrown.
        /// </summary>
        private async Task<(MvCurveConfig, ConversionInfo)> CreateCurveSeriesConfig(CellPointer curvesRange, ICachedSheet cachedSheet, 
            IReadOnlyList<GdmModelData> gdmModels, List<string> issues, QuotesDirection direction,
            ReadOnlyArray<GcbCurveData> gcbCurves, IReadOnlyList<DateTime> curveIndexes, CancellationToken cancellationToken)
        {
            try
            {
                if (curvesRange.Row == 1)
                {
                    issues.Add(Resources.VeldeliaConversion_Issues_GcbHeaderTwoRows);
                    return (null, CreateConversionInfo(ConversionTypes.GdmCurveSeries, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
                }                

                var rangeUri = new GdmRangeUri(curvesRange.Value.ToString(), curvesRange.Formula, cachedSheet, issues);
                GdmManager.CheckDatesWithTimeOfDay(rangeUri, issues);
                // Frequency may be null; the saved config then has no frequency type and a
                // compression of 1.
                var frequency = AuxTools.GetFrequency(rangeUri, issues);

                // get curve series symbols
                var selectedCurveSeriesSymbols = await AuxTools.GetSelectedCurveSeriesSymbols(
                    gcbCurves,
                    AuxTools.GetRescaleAggregationTypeCurveSeries(rangeUri.ScaleMethod, frequency, curveIndexes),
                    cachedSheet,
                    direction, 
                    curveIndexes, 
                    issues, 
                    _conversionHelper, 
                    false, 
                    cancellationToken);

                var timeZoneDisplay = GdmTimeSeriesManager.GetTimeZoneDisplay(rangeUri, issues);
                const bool firstTime = true;

                ConversionCurveSeriesPreferences curveSeriesPreferences = new ConversionCurveSeriesPreferences
                {
                    TimeZoneDisplay = timeZoneDisplay,
                    QuotesDirection = AuxTools.CorrectError(direction),
                    KeepExistingFormatting = true,
                };

                // From and to dates are converted to Date only when the range URI provides them;
                // otherwise null is passed, leaving the window open on that side.
                var data = await _conversionHelper.GetCurveSeriesSymbolsDataAndExpirationDates(frequency,
                    selectedCurveSeriesSymbols,
                    timeZoneDisplay,
                    cancellationToken,
                    true, skipWeekends: false,
                    from: rangeUri.FromDate != null ? (Date)rangeUri.FromDate.Value : (Date?) null,
                    to: rangeUri.ToDate != null ? (Date)rangeUri.ToDate.Value : (Date?) null);

                // The first tuple item is the series configuration and the second is the list of
                // expiration dates that sets NumberOfDates.
                var curveSeriesConfig = data.Item1;
                var expirationDates = data.Item2;
                // Date values and their cell references are both saved, so a window taken from
                // cells can be traced back to those cells.
                ConversionCurveSeriesConfig conversionCurveSeriesConfig = new ConversionCurveSeriesConfig
                {
                    DisplayDates = true,
                    NumberOfResults = selectedCurveSeriesSymbols.Length,
                    NumberOfDates = expirationDates.Count,
                    DateFrom = rangeUri.FromDate,
                    DateTo = rangeUri.ToDate,
                    DateFromCell = rangeUri.FromDateCellReference, 
                    DateToCell = rangeUri.ToDateCellReference,
                    FrequencyType = frequency?.FrequencyType,
                    Compression = frequency?.Interval ?? 1
                };

                var curveSeriesInsertSettings = new ForwardCurveInsertSettings
                {
                    DisplayDates = conversionCurveSeriesConfig.DisplayDates,
                    Description = PropertyStore.Save(conversionCurveSeriesConfig)
                };

                Range rangeModels = GdmManager.GetRangeModels(curvesRange, gdmModels, curveIndexes.Count, direction);
                rangeModels.ClearNotes();
                rangeModels.ClearContents();

                // firstTime is always true here, marking this as the first insertion of the
                // series.
                MvCurveConfig mvCurveConfig = new MvCurveConfig(
                        GdmManager.GetFirstCell(curvesRange, cachedSheet.Worksheet, direction), frequency,
                        firstTime, curveSeriesPreferences, expirationDates, curveSeriesConfig, curveSeriesInsertSettings,
                        isGcb: false);
                
                ConversionInfo conversionInfo = CreateConversionInfo(ConversionTypes.GdmCurveSeries, cachedSheet.Worksheet, curvesRange, gdmModels, issues);

                return (mvCurveConfig, conversionInfo);
            }
            catch (VeldeliaCurveConfigException curveConfigException)
            {
                return (null, CreateConversionInfo(ConversionTypes.GdmCurveSeries, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
            }
            catch (Exception ex)
            {
                issues.Add("Error creating GdmCurveConfig (CurveSeries): " + ex.Message);
                return (null, CreateConversionInfo(ConversionTypes.GdmCurveSeries, cachedSheet.Worksheet, curvesRange, gdmModels, issues));
            }
        }

        /// <summary>
        /// With a curveindexeskind marker, the character after it picks the type: '0' Tenor, '1'
        /// Absolute and '2' Relative tenors, '3' delivery dates, anything else an issue plus
        /// GdmCurveConfigException. For example "…curveindexeskind~2…" gives tenors keyed Relative.
        /// A marker at the very end of the formula leaves tenors with an empty key field.
        /// </summary>
        private ConversionTypes GetConversionType(CellPointer curvesRange,
            IReadOnlyList<DateTime>? dateIndexes,
            IReadOnlyList<GdmModelData> gdmModels, IList<string> issues,
            out string keyField)
        {
            keyField = string.Empty;
            var conversionType = ConversionTypes.GdmCurvesTenors;
            var formula = curvesRange.Formula;
            if (formula != null && formula.Contains("curveindexeskind~"))
            {
                var cikIndex = formula.IndexOf("curveindexeskind~", StringComparison.InvariantCulture);
                if (cikIndex >= 0 && cikIndex + "curveindexeskind~".Length < formula.Length)
                {
                    switch (formula[cikIndex + "curveindexeskind~".Length])
                    {
                        case '0':
                            keyField = AuxGcbData.KeyFieldTenor;
                            conversionType = ConversionTypes.GdmCurvesTenors;
                            break;
                        case '1':
                            keyField = AuxGcbData.KeyFieldAbsolute;
                            conversionType = ConversionTypes.GdmCurvesTenors;
                            break;
                        case '2':
                            keyField = AuxGcbData.KeyFieldRelative;
                            conversionType = ConversionTypes.GdmCurvesTenors;
                            break;
                        case '3':
                            conversionType = ConversionTypes.GdmCurvesDeliveryDates;
                            break;
                        default:
                            issues.Add("Index Kind not implemented");
                            throw new GdmCurveConfigException();
                    }
                }
            }
            else
            {
                // Without a marker, the decision rests on the first model's symbol type alone.
                var mvFrequencyType = gdmModels.First().SymbolMapping.SymbolType;
                if (mvFrequencyType is null)
                {
                    // When the symbol type is unknown, date indexes decide: any index with a
                    // non-midnight time means a curve series, all midnight means delivery dates,
                    // and no date indexes means tenors.
                    if (dateIndexes is null)
                    {
                        return ConversionTypes.GdmCurvesTenors;
                    }

                    return dateIndexes.Any(d => d.TimeOfDay.TotalSeconds > 0) ?
                        ConversionTypes.GdmCurveSeries : ConversionTypes.GdmCurvesDeliveryDates;
                }
                if (mvFrequencyType == SymbolType.TimeSeries)
                {
                    return ConversionTypes.GdmCurveSeries;
                }
                if (mvFrequencyType != SymbolType.ForwardCurve)
                {
                    // Earlier issues are dropped so the report shows only the wrong-type message,
                    // which cites the first model's URI and symbol.
                    issues.Clear();
                    issues.Insert(0, string.Format(Resources.VeldeliaConversion_Issues_GdmWrongCurveType, gdmModels.First().SymbolMapping.Uri, gdmModels.First().MvSymbol));
                    throw new GdmCurveConfigException();
                }

                // A forward curve uses delivery dates when the sheet has date indexes and tenors
                // otherwise.
                return dateIndexes is not null ? 
                    ConversionTypes.GdmCurvesDeliveryDates : ConversionTypes.GdmCurvesTenors;
            }

            return conversionType;
        }

        /// <summary>
        /// Copies the model's position, identity, on-date, version, on-date cell and symbol mapping
        /// unchanged.
        /// </summary>
        internal static GcbCurveData GetGcbCurve(GdmModelData model)
        {
            return new GcbCurveData(model.Row, model.Column, model.Category, model.Code, model.Profile, model.CurveOnDate, model.Version, model.CellOnDate, model.SymbolMapping);
        }
        
        private ConversionInfo CreateConversionInfo(ConversionTypes conversionType, 
            Worksheet worksheet,
            CellPointer firstCellVeldeliaTable,
            IReadOnlyCollection<GdmModelData> gdmModelsData, List<string> issues)
        {
            // Exactly one model is named using its string form; any other count is reported as
            // "Several models".
            var modelsUsed = gdmModelsData.Count() == 1
                ? $"One model ({gdmModelsData.First()})"
                : "Several models";
            // The report's position is the first cell of the converted range on the given
            // worksheet.
            ConversionInfo conversionInfo = new ConversionInfo(conversionType, worksheet.Name, firstCellVeldeliaTable.Row, firstCellVeldeliaTable.Column, modelsUsed);
            conversionInfo.AddIssues(issues);
            return conversionInfo;
        }
    }

    /// <summary>
    /// Derives from VeldeliaCurveConfigException, so the tenor and series builders' catch blocks
    /// also handle it, while CreateCurveConfig can catch it on its own.
    /// </summary>
    public class GdmCurveConfigException : VeldeliaCurveConfigException
    {
    }
}
