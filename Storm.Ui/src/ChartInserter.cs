/*
 * Inserts or refreshes an Excel chart that plots a block of history data already laid out on a
 * worksheet. TryGetChartInfo comes first: it either finds an existing chart by name or walks up or
 * down from the active cell to place a new chart or data block, and it picks a chart name and
 * whether the title must be generated. Insert then narrows the block past its header rows or
 * columns, creates the chart object if none exists, sets the title and rebuilds every series. A
 * LayoutHelper chosen by the quotes direction maps a series ordinal to one row or column of the
 * block: ordinal 0 holds the dates, and later ordinals hold fields and then moving averages, in
 * the same order the data was written.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    public static class ChartInserter
    {
        /// <summary>
        /// Size in points of a newly added chart; the height is also the distance
        /// CalculateSheetAreaPosition walks from the active cell.
        /// </summary>
        private const double __chartWidth = 360;
        private const double __chartHeight = 216;

        public enum SheetAreaPosition { Chart, Data }

        /// <summary>
        /// When an existing chart is reused, both positions stay at the active cell and no walk is
        /// done. Otherwise Chart mode moves only the chart position above the cell and Data mode
        /// moves only the data position below it. Returns false only if that walk throws, for
        /// example when the upward walk runs past the top row.
        /// </summary>
        public static bool TryGetChartInfo(Range activeCell, string? chartName, SheetAreaPosition calculatePosition, out InsertChartInfo chartInfo)
        {
            chartInfo = null;
            Worksheet sheet = activeCell.Parent;
            var dataPosition = activeCell;
            var chartPosition = activeCell;
            var existingCharts = sheet.GetChartObjects();
            // Only Chart mode can reuse a chart; in Data mode chartObject stays null, so a new
            // chart is always created later.
            var chartObject = calculatePosition == SheetAreaPosition.Chart ? existingCharts.FirstOrDefault(chart => chart.Name == chartName) : null; // not to scan the whole sheet again.
            // The old title is captured before anything on the chart changes.
            var oldTitle = chartObject?.Chart.HasTitle == true ? chartObject.Chart.ChartTitle[Type.Missing, Type.Missing].Text : null;
            if (chartObject == null)
            {
                try
                {
                    if (calculatePosition == SheetAreaPosition.Chart)
                    {
                        chartPosition = CalculateSheetAreaPosition(activeCell, SheetAreaPosition.Chart);
                    }
                    else
                    {
                        dataPosition = CalculateSheetAreaPosition(activeCell, SheetAreaPosition.Data);
                    }
                }
                catch (Exception ex)
                {
                    TraceExt.TraceError(nameof(TryGetChartInfo), $"Failed to locate {calculatePosition} area: {ex.Message}.");
                    return false;
                }
            }

            // GenerateTitle is true when there is no chart or its title is missing or blank, so a
            // non-empty title on a reused chart can be kept. A new chart gets the next free
            // "GvChart N" name.
            chartInfo = new InsertChartInfo
            {
                Chart = chartObject,
                Name = chartObject?.Name ?? NextChartName(sheet),
                ChartPosition = chartPosition,
                DataPosition = dataPosition,
                OldTitle = oldTitle,
                GenerateTitle = chartObject?.Chart == null || chartObject.Chart.HasTitle is false || string.IsNullOrEmpty(chartObject.Chart.ChartTitle?.Text?.Trim()),
            };
            return true;
        }

        public static void Insert(IHistoryOptions historyOptions, InsertChartInfo chartInfo)
        {
            Worksheet sheet = chartInfo.DataPosition.Parent;
            var block = chartInfo.Block;
            var preferences = (MutualPreferences)historyOptions.Preferences;
            // Both offsets use the same rule: 2 header lines when a column display is shown or the
            // period is Yearly, otherwise 1. With quotes in rows and a block starting at Top 1,
            // Top becomes 2 or 3, so the header is not plotted.
            var quoteOffset = preferences.ColumnDisplay != ColumnDisplay.Never || historyOptions.DateOptions.SelectedPeriod == AggregationType.Yearly ? 2 : 1;
            var dateOffset = preferences.ColumnDisplay != ColumnDisplay.Never || historyOptions.DateOptions.SelectedPeriod == AggregationType.Yearly ? 2 : 1;
            block = preferences.QuotesDirection == Layout.QuotesDirection.Rows ?
                new Rect(block.Left, block.Top + dateOffset, block.Right, block.Bottom) :
                new Rect(block.Left + quoteOffset, block.Top, block.Right, block.Bottom);
            var chartObject = chartInfo.Chart;
            if (chartObject == null)
            {
                ChartObjects chartObjects = sheet.ChartObjects();
                // A new chart is anchored at the top-left of ChartPosition with the fixed 360 x
                // 216 size.
                chartObject = chartObjects.Add(chartInfo.ChartPosition.Left, chartInfo.ChartPosition.Top, __chartWidth, __chartHeight);
                if (chartInfo.Name != null) chartObject.Name = chartInfo.Name;
            }

            var activeChart = chartObject.Chart;
            Insert(sheet, historyOptions, block, activeChart, chartInfo);
            activeChart.ChartArea.Select();
        }

        /// <summary>
        /// Collects every number N from chart names containing "GvChart N" and returns the largest
        /// plus one; the set is seeded with 0, so Max is always defined and an empty sheet yields
        /// "GvChart 1". With charts "GvChart 1" and "GvChart 4" the result is "GvChart 5". Any
        /// exception while scanning is swallowed, and the numbers gathered so far are used.
        /// </summary>
        public static string NextChartName(Worksheet sheet)
        {
            var maxNum = new SortedSet<int>(Enumerable.Repeat(0, 1));
            try
            {
                if (sheet != null)
                {
                    foreach (var chart in sheet.GetChartObjects())
                    {
                        var name = chart.Name;
                        var match = __chartNameRegex.Match(name);
                        // NumberStyles.None accepts digits only; a number too large for int fails
                        // TryParse and is skipped.
                        if (match.Success && int.TryParse(match.Groups["number"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var num))
                        {
                            maxNum.Add(num);
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            return $"GvChart {maxNum.Max + 1}";
        }

        /// <summary>
        /// Sets the title before the series. A stock chart is built only for a stock chart type and
        /// when TakeIfSingle yields a symbol; otherwise every symbol goes into one line chart.
        /// </summary>
        private static void Insert(Worksheet sheet, IHistoryOptions historyOptions, Rect block, Chart activeChart, InsertChartInfo chartInfo)
        {
            var helper = MakeHelper(((MutualPreferences)historyOptions.Preferences).QuotesDirection, sheet, block);
            SetChartTitle(historyOptions, activeChart, chartInfo);

            if (chartInfo.Type != ChartType.NoStock && historyOptions.Symbols.TakeIfSingle(out var symbol))
            {
                InsertStockChart(symbol, helper, activeChart, chartInfo.Type, historyOptions.MovingAverageIntervals);
            }
            else
            {
                InsertRegularChart(historyOptions, helper, activeChart);
            }

            // For Custom periods the category axis is treated as text, so the dates are shown as
            // evenly spaced labels rather than on a time scale.
            if (historyOptions.DateOptions.SelectedPeriod == AggregationType.Custom)
                activeChart.Axes(Microsoft.Office.Interop.Excel.XlAxisType.xlCategory, Microsoft.Office.Interop.Excel.XlAxisGroup.xlPrimary).CategoryType = Microsoft.Office.Interop.Excel.XlCategoryType.xlCategoryScale;
        }

        /// <summary>
        /// Each ordinal selects one column of the block, from Top to Bottom; series are read by
        /// columns.
        /// </summary>
        private sealed class SymbolsInRowsHelper : LayoutHelper
        {
            public SymbolsInRowsHelper(Worksheet sheet, Rect rect) : base(sheet, rect)
            {
            }

            protected override XlRowCol XlType => XlRowCol.xlColumns;

            public override Range GetRange(int ordinal)
            {
                var col = Block.Left + ordinal;
                return Charts.GetRange(Sheet, col, Block.Top, col, Block.Bottom);
            }
        }

        /// <summary>
        /// Each ordinal selects one row of the block, from Left to Right; series are read by rows.
        /// </summary>
        private sealed class SymbolsInColumnsHelper : LayoutHelper
        {
            public SymbolsInColumnsHelper(Worksheet sheet, Rect rect) : base(sheet, rect)
            {
            }

            protected override XlRowCol XlType => XlRowCol.xlRows;

            public override Range GetRange(int ordinal)
            {
                var row = Block.Top + ordinal;
                return Charts.GetRange(Sheet, Block.Left, row, Block.Right, row);
            }
        }

        /// <summary>
        /// Holds the sheet, the block and the Excel version check shared by both orientations.
        /// </summary>
        abstract class LayoutHelper
        {
            protected readonly Worksheet Sheet;
            protected readonly Rect Block;
            private readonly bool _isNewerExcel;

            protected abstract XlRowCol XlType { get; }

            protected LayoutHelper(Worksheet sheet, Rect rect)
            {
                Sheet = sheet;
                Block = rect;

                var version = new Version(sheet.Application.Version);
                // Any major version other than 15 or 16 takes the NewSeries path in MakeSeries.
                _isNewerExcel = version.Major == 15 || version.Major == 16; // excel 2013-
            }

            public abstract Range GetRange(int ordinal);

            public Series MakeSeries(SeriesCollection seriesCollection, Range dataRange)
            {
                // The empty series gets its data only from the XValues and Values that callers
                // assign afterwards, so both paths end with the same ranges.
                if (!_isNewerExcel) return seriesCollection.NewSeries();

                return seriesCollection.Add(dataRange, XlType, Type.Missing, Type.Missing, Type.Missing);
            }
        }

        /// <summary>
        /// The pattern is not anchored, so a name such as "Copy of GvChart 7" also counts as 7.
        /// </summary>
        private static readonly Regex __chartNameRegex = new Regex(@"GvChart (?<number>\d+)");

        /// <summary>
        /// Line colors for moving averages, used in order and restarted after the sixth.
        /// </summary>
        private static readonly XlRgbColor[] __excelColors =
        {
            XlRgbColor.rgbRed,
            XlRgbColor.rgbGreen,
            XlRgbColor.rgbBlue,
            XlRgbColor.rgbYellow,
            XlRgbColor.rgbPurple,
            XlRgbColor.rgbOlive
        };

        /// <summary>
        /// Adds row heights one row at a time until the total exceeds the chart height. In Data
        /// mode it adds the current row and then steps down; in Chart mode it steps up first and
        /// then adds that row. With 15-point rows the loop stops at 225 points, 15 rows below or
        /// above the active cell. Hidden rows add no height, so the walk goes further.
        /// </summary>
        private static Range CalculateSheetAreaPosition(Range activeCell, SheetAreaPosition area)
        {
            double height = 0;
            var currCell = activeCell;

            while (height <= __chartHeight)
            {
                if (area == SheetAreaPosition.Data)
                {
                    height += currCell.Height;
                    currCell = currCell.Offset[1, 0];
                }
                else
                {
                    currCell = currCell.Offset[-1, 0];
                    height += currCell.Height;
                }
            }

            return currCell;
        }

        /// <summary>
        /// Rebuilds the series from scratch: one series per selected field starting at ordinal 1,
        /// followed by one series per moving-average interval. The legend is removed.
        /// </summary>
        private static void InsertStockChart(SymbolData symbol, LayoutHelper helper, Chart activeChart, ChartType chartType, IList<int> movingAverageIntervals)
        {
            var xlChartType = Charts.Convert(chartType);
            var series = GetEmptyCollection(activeChart);
            var datesRange = helper.GetRange(0);
            int col = 1;
            foreach (var field in symbol.SelectedFields)
            {
                var fieldRange = helper.GetRange(col);
                var fieldSeries = helper.MakeSeries(series, fieldRange);
                fieldSeries.Name = field;
                fieldSeries.XValues = datesRange;
                fieldSeries.Values = fieldRange;
                fieldSeries.Border.LineStyle = XlLineStyle.xlContinuous;
                col++;
            }

            if (activeChart.HasLegend)
            {
                activeChart.Legend.Delete();
            }

            // The number of value series each stock type needs; any other type maps to -1, which
            // never matches.
            int valueColsCnt = xlChartType switch
            {
                XlChartType.xlStockHLC => 3,
                XlChartType.xlStockOHLC => 4,
                XlChartType.xlStockVHLC => 4,
                XlChartType.xlStockVOHLC => 5,
                _ => -1
            };

            // The stock type is applied only when the field count fits it exactly; otherwise the
            // chart keeps its current type. Averages are added after this check, so they are not
            // counted.
            if (series.Count == valueColsCnt)
            {
                activeChart.ChartType = xlChartType;
            }

            // Needs at least one selected field; First throws on an empty list.
            var firstField = symbol.SelectedFields.First();
            var movingAveragePos = 0;
            foreach (var interval in movingAverageIntervals)
            {
                var avgRange = helper.GetRange(col);
                var avgSeries = helper.MakeSeries(series, avgRange);
                avgSeries.Name = LayoutUtils.GetFormattedMovingAverageTitle(interval, firstField);
                avgSeries.XValues = datesRange;
                avgSeries.Values = avgRange;
                avgSeries.Border.LineStyle = XlLineStyle.xlContinuous;
                avgSeries.Fill.Solid();
                // movingAveragePos wraps with the array length, so the seventh average is red
                // again.
                avgSeries.Format.Line.ForeColor.RGB = (int)__excelColors[movingAveragePos];
                col++;
                movingAveragePos = (movingAveragePos + 1) % __excelColors.Length;
            }
        }

        /// <summary>
        /// col runs across all symbols in layout order: each symbol's fields, then its moving
        /// averages, then the next symbol. With several symbols each name is prefixed, as in
        /// "X.Close"; with one symbol it is just "Close".
        /// </summary>
        private static void InsertRegularChart(IHistoryOptions historyOptions, LayoutHelper helper, Chart activeChart)
        {
            var hasMultipleSymbols = historyOptions.Symbols.Count > 1;
            var datesRange = helper.GetRange(0);
            activeChart.ChartType = XlChartType.xlLine;
            var series = GetEmptyCollection(activeChart);

            int col = 1;
            foreach (var symbol in historyOptions.Symbols)
            {
                var symStr = hasMultipleSymbols ? symbol.Symbol + ".{0}" : "{0}";
                foreach (var field in symbol.SelectedFields)
                {
                    var dataRange = helper.GetRange(col);
                    var seriesItem = helper.MakeSeries(series, dataRange);
                    // Trim('=') removes '=' characters only from the ends of the name.
                    seriesItem.Name = string.Format(symStr, field).Trim('=');
                    seriesItem.XValues = datesRange;
                    seriesItem.Values = dataRange;
                    col++;
                }

                var firstField = symbol.SelectedFields.First();
                var symField = historyOptions.Symbols.Count > 1 ? symbol.Symbol + "." + firstField : firstField;
                foreach (var interval in historyOptions.MovingAverageIntervals)
                {
                    var avgRange = helper.GetRange(col);
                    var avgSeries = helper.MakeSeries(series, avgRange);
                    avgSeries.Name = LayoutUtils.GetFormattedMovingAverageTitle(interval, symField);
                    avgSeries.XValues = datesRange;
                    avgSeries.Values = avgRange;
                    avgSeries.Border.LineStyle = XlLineStyle.xlContinuous;
                    col++;
                }
            }
        }

        /// <summary>
        /// Deletes Item(1) until none remain, because the collection is 1-based and renumbers after
        /// each delete.
        /// </summary>
        private static SeriesCollection GetEmptyCollection(Chart chart)
        {
            SeriesCollection series = chart.SeriesCollection();
            // delete all old ones
            while (series.Count > 0)
            {
                series.Item(1).Delete();
            }

            return series;
        }

        /// <summary>
        /// Rows direction means each quote is a column, so the rows helper reads series by columns;
        /// any other direction reads them by rows.
        /// </summary>
        private static LayoutHelper MakeHelper(QuotesDirection direction, Worksheet sheet, Rect rect) =>
            direction == Layout.QuotesDirection.Rows ? (LayoutHelper)new SymbolsInRowsHelper(sheet, rect) : new SymbolsInColumnsHelper(sheet, rect);

        /// <summary>
        /// NewTitle is used only when GenerateTitle is false and NewTitle is non-empty; otherwise a
        /// title is built from the symbols and the period. An empty result turns the title off.
        /// </summary>
        private static void SetChartTitle(IHistoryOptions historyOptions, Chart activeChart, InsertChartInfo chartInfo)
        {
            var newTitle = chartInfo.NewTitle;
            if (chartInfo.GenerateTitle || string.IsNullOrEmpty(newTitle))
            {
                newTitle = ChartTitleUtils.MakeTitle(historyOptions.Symbols.Select(s => s.Symbol), historyOptions.DateOptions.SelectedPeriod);
            }

            activeChart.HasTitle = !string.IsNullOrEmpty(newTitle);
            activeChart.ChartTitle.Text = newTitle;
        }
    }
}
