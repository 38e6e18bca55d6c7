using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Data;
using Microsoft.Office.Interop.Excel;
using Storm.DataSource;
using Storm.Layout;
using Storm.Ui.Properties;
using static Storm.Ui.VeldeliaConversion.AuxGdmData;

namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// The workbook conversion: finds the blocks of a workbook that a range cell (<c>range://...</c>) heads and model cells
    /// (<c>model://...</c>) follow, maps the models to symbols, and writes each block as a history or curve table in its place.
    /// Models the server does not map are listed on a sheet of their own.
    /// </summary>
    public class GdmManager
    {
        private readonly ConversionHelper _conversionHelper;

        private GdmManager(ConversionHelper conversionHelper)
        {
            _conversionHelper = conversionHelper;
        }

        /// <summary>Converts the workbook's blocks and tells, sheet by sheet, what each became and the issues met.</summary>
        public static async Task<IReadOnlyList<WorksheetConversions>> Convert(ConnectionSet connectionSet, Workbook workbook,
            CancellationToken cancellationToken = default)
        {
            var cachedBook = new CachedBook(workbook);
            await cachedBook.LoadAsync();
            AuxGdmData.InvalidateCaches();
            AuxGcbData.InvalidateCaches();

            var conversionHelper = new ConversionHelper(connectionSet, workbook.Name);
            try
            {
                return await new GdmManager(conversionHelper).Convert(cachedBook, new FieldLoader(connectionSet), cancellationToken);
            }
            finally
            {
                conversionHelper.Dispose();
            }
        }

        private async Task<IReadOnlyList<WorksheetConversions>> Convert(ICachedBook cachedBook, IFieldLoader fieldLoader,
            CancellationToken cancellationToken)
        {
            var timeSeriesGroups = new Dictionary<ICachedSheet, GroupedModels[]>();
            var curvesGroups = new Dictionary<ICachedSheet, GroupedModels[]>();
            var allModels = new List<GdmModelData>();
            foreach (var sheet in cachedBook.OriginalSheets)
            {
                var groups = FindGroupedModels(sheet);
                allModels.AddRange(groups.SelectMany(g => g.Models));
                curvesGroups[sheet] = groups.Where(g => g.Models.All(m => m.Profile == CurveProfile)).ToArray();
                timeSeriesGroups[sheet] = groups.Where(g => g.Models.Any(m => m.Profile != CurveProfile)).ToArray();
            }

            if (allModels.Count > 0)
                await _conversionHelper.SetSymbolMappings(allModels.Cast<IWithSymbolMapping>().ToList());

            var timeSeriesManager = new GdmTimeSeriesManager(this, cachedBook, fieldLoader, timeSeriesGroups);
            var curvesManager = new GdmCurvesManager(this, _conversionHelper, curvesGroups);
            var application = cachedBook.WorkBook.Application;
            var results = new List<WorksheetConversions>();
            foreach (var sheet in cachedBook.OriginalSheets)
            {
                var conversions = new WorksheetConversions(sheet.SheetName);
                foreach (var group in timeSeriesManager.GetTimeSeriesRanges(sheet))
                {
                    var (config, info) = await timeSeriesManager.CreateHistoryConfig(group, sheet, cancellationToken);
                    if (config != null)
                        Inserter.Insert(application, InsertHelpers.InsertHistoryData(config.FirstCell, config.HistoryOptions), true,
                            "Conversion in progress", "Inserting history data");
                    if (info != null)
                        conversions.AddConversion(info);
                }

                foreach (var group in curvesManager.GetCurvesRanges(sheet))
                {
                    var (config, info) = await curvesManager.CreateCurveConfig(group, sheet, cancellationToken);
                    if (config != null)
                        Inserter.Insert(application, InsertCurve(config), true, "Conversion in progress", "Inserting curve data");
                    if (info != null)
                        conversions.AddConversion(info);
                }
                results.Add(conversions);
            }

            var missing = allModels.Where(m => string.IsNullOrEmpty(m.SymbolMapping?.TranslatedSymbol))
                .Select(m => new MissingMapping(new CellPointer(m.CachedSheet, m.Row, m.Column), m.Uri))
                .ToList();
            if (missing.Count > 0)
                new MissingMappingsSheetManager(cachedBook).InsertMissingMappings(missing);
            return results;
        }

        private static InsertResult InsertCurve(MvCurveConfig config)
        {
            switch (config.ConversionType)
            {
                case ConversionTypes.ForwardCurve:
                case ConversionTypes.GcbForwardCurve:
                    return InsertHelpers.InsertForwardCurveData(config.FirstCell, config.QuoteOptions, config.CurveSymbols,
                        config.ExpirationDates, config.InsertSettings);
                case ConversionTypes.CurveSeries:
                case ConversionTypes.GcbCurveSeries:
                    return InsertHelpers.InsertCurveSeriesData(config.FirstCell, config.Frequency, config.FirstTime,
                        config.CurveSeriesPreferences, config.ExpirationDatesCurveSeries, config.SymbolsData, config.InsertSettings,
                        DateTime.Now);
                default:
                    return new ExcelInserter(config.FirstCell, new TableLayoutManager(config.FirstCell, config.TableData)).Insert(true);
            }
        }

        /// <summary>
        /// The blocks of a sheet: a range cell with the model cells that follow it along its row (quotes run down the
        /// columns: vertical) or, when none does, down its column (horizontal).
        /// </summary>
        internal static IReadOnlyList<GroupedModels> FindGroupedModels(ICachedSheet sheet)
        {
            var groups = new List<GroupedModels>();
            for (int row = 1; row <= sheet.NumberRows; row++)
            {
                for (int column = 1; column <= sheet.NumberColumns; column++)
                {
                    if (!(sheet.GetValue(row, column) is string value) || !value.StartsWith(RangeGdmPrefix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var models = ReadModels(sheet, row, column, QuotesDirection.Vertical);
                    var direction = QuotesDirection.Vertical;
                    if (models.Count == 0)
                    {
                        models = ReadModels(sheet, row, column, QuotesDirection.Horizontal);
                        direction = QuotesDirection.Horizontal;
                    }
                    if (models.Count > 0)
                        groups.Add(new GroupedModels(new CellPointer(sheet, row, column), models, direction));
                }
            }
            return groups;
        }

        private static List<GdmModelData> ReadModels(ICachedSheet sheet, int row, int column, QuotesDirection direction)
        {
            var models = new List<GdmModelData>();
            for (int i = 1; ; i++)
            {
                int r = direction == QuotesDirection.Vertical ? row : row + i;
                int c = direction == QuotesDirection.Vertical ? column + i : column;
                var model = ParseModel(sheet, r, c);
                if (model == null)
                    return models;
                models.Add(model);
            }
        }

        /// <summary>
        /// The model a cell names, <c>model://Category/Code/Profile[/dd-MM-yyyy or /tenor][/version]</c>; null when it names
        /// none. A date joined from a cell is kept as that cell's reference.
        /// </summary>
        internal static GdmModelData ParseModel(ICachedSheet sheet, int row, int column)
        {
            if (!(sheet.GetValue(row, column) is string value) || !value.StartsWith(ModelGdmPrefix, StringComparison.OrdinalIgnoreCase))
                return null;
            var fragments = VeldeliaUriBase.GetFragments(value);
            if (fragments.Length < 3)
                return null;
            DateTime? onDate = null;
            string tenor = null, version = null, cellOnDate = null;
            if (fragments.Length > 3)
            {
                if (DateTime.TryParseExact(fragments[3], "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    onDate = date;
                else if (fragments.Length > 4)
                    tenor = fragments[3];
                else
                    version = fragments[3];
                if (fragments.Length > 4)
                    version = fragments[4];
            }
            if (sheet.Formulas.TryGetValue((row, column), out var formula))
            {
                var formulaFragments = VeldeliaUriBase.GetFragments(formula.Replace("\"&\"", ""));
                if (formulaFragments.Length > 3)
                    cellOnDate = AuxTools.GetDateCellReferenced(formulaFragments[3], sheet);
            }
            return new GdmModelData(row, column, sheet, fragments[0], fragments[1], fragments[2], onDate, version, tenor, cellOnDate,
                VeldeliaUriBase.StripParameters(value));
        }

        /// <summary>False, with an issue for each, when a model has no symbol the server maps it to.</summary>
        internal bool ValidateGdmModels(IReadOnlyList<GdmModelData> gdmModels, List<string> issues, bool isCurve)
        {
            bool valid = true;
            foreach (var model in gdmModels.Where(m => string.IsNullOrEmpty(m.SymbolMapping?.TranslatedSymbol)))
            {
                issues.Add(string.Format(isCurve ? Resources.VeldeliaConversion_Issues_GdmNoSymbolCurveFound : Resources.VeldeliaConversion_Issues_GdmNoSymbolFound,
                    model.Uri));
                valid = false;
            }
            return valid;
        }

        internal async Task<MarketSymbolInfo> GetSymbol(string symbol, CancellationToken cancellationToken)
            => await _conversionHelper.TryResolveAsync(symbol, cancellationToken);

        /// <summary>
        /// The cells a block covers: its range cell, its models and the <paramref name="count"/> values under each, which the
        /// new table replaces.
        /// </summary>
        internal static Range GetRangeModels(CellPointer range, IReadOnlyList<GdmModelData> models, int count, QuotesDirection direction)
        {
            var worksheet = range.Sheet.Worksheet;
            var last = models.Last();
            return direction == QuotesDirection.Vertical
                ? worksheet.Range[worksheet.Cells[range.Row, range.Column], worksheet.Cells[range.Row + count, last.Column]]
                : worksheet.Range[worksheet.Cells[range.Row, range.Column], worksheet.Cells[last.Row, range.Column + count]];
        }

        /// <summary>
        /// Where the new table starts: its header takes two rows (horizontal) or two columns (vertical) where the block's
        /// took one, so one before the range cell.
        /// </summary>
        internal static Range GetFirstCell(CellPointer range, Worksheet worksheet, QuotesDirection direction)
            => direction == QuotesDirection.Vertical
                ? worksheet.Cells[range.Row, range.Column - 1]
                : worksheet.Cells[range.Row - 1, range.Column];

        /// <summary>Adds the issue of a range whose dates carry a time of day, which the new table drops.</summary>
        internal static void CheckDatesWithTimeOfDay(GdmRangeUri rangeUri, List<string> issues)
        {
            if ((rangeUri.FromDate?.TimeOfDay.Ticks ?? 0) == 0 && (rangeUri.ToDate?.TimeOfDay.Ticks ?? 0) == 0)
                return;
            if (!issues.Contains(Resources.VeldeliaConversion_Issues_GdmDateRulesWithTimeOfDay))
                issues.Add(Resources.VeldeliaConversion_Issues_GdmDateRulesWithTimeOfDay);
        }
    }
}
