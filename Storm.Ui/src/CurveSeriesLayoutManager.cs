/*
 * Lays forward-curve data out on an Excel worksheet and plots it as a line chart, filling in the
 * Excel-specific steps of the layout routine inherited from the base class. LayChart reuses or
 * creates the chart object, stores it in _chartInfo and returns the cell beside it where data is
 * placed. SetChartData records one date and value range pair per symbol in _series. FinalizeChart
 * then empties the chart and adds one series per recorded pair, so it only plots what earlier
 * SetChartData calls collected, and both need the chart that LayChart stored.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Office.Interop.Excel;
using Ellevo.Data;
using Storm.Layout;
using Point = Storm.Layout.Point;

namespace Storm.Ui
{
    class CurveSeriesLayoutManager : CurveSeriesLayoutManagerBase
    {
        // Dimensions of chart by default,
        // this is set not to cover the widget
        private const double __width = 360;
        private const double __height = 216;

        private readonly Range _cell;
        /// <summary>
        /// When false and KeepExistingFormatting is set, FormatDates keeps the existing format of
        /// the first date cell instead of applying a culture pattern.
        /// </summary>
        private readonly bool _firstTime;
        /// <summary>
        /// Never cleared here, so each FinalizeChart call replots every pair gathered so far.
        /// </summary>
        private readonly List<ForwardCurveChartSeries> _series;
        /// <summary>
        /// May be null; SetChartData and FinalizeChart then do nothing, but LayChart reads it
        /// whenever Settings.ChartName is set.
        /// </summary>
        private readonly InsertChartInfo _chartInfo;

        public CurveSeriesLayoutManager(
            Range cell,
            VeldeliaSymbolFrequency frequency,
            bool firstTime,
            ExpirationDatesData expirationDates,
            IEnumerable<CurveSeriesSymbolData> symbols,
            ICurveSeriesPreferences preferences,
            ForwardCurveInsertSettings settings,
            System.DateTime lastUpdateTime,
            InsertChartInfo chartInfo = null,
            ILayoutManagersConfig config = null)
            : base(frequency, expirationDates, symbols, preferences, settings, lastUpdateTime, config)
        {
            _cell = cell;
            _firstTime = firstTime;
            _chartInfo = chartInfo;
            _series = new List<ForwardCurveChartSeries>();
        }

        protected override IInsertQuoteOptions CreateCurveOptions()
        {
            return new InsertQuoteOptions();
        }

        protected override ReferenceMapper CreateMapper()
        {
            return new StormReferenceMapper();
        }

        protected override void FormatDates(Point cell, Point current, IRange expDates)
        {
            // Points are zero-based while Cells takes one-based row and column, so current (0, 0)
            // reads A1.
            Range firstRow = ((Worksheet)_cell.Parent).Cells[current.X + 1, current.Y + 1];
            object preserved = firstRow.NumberFormat;

            // The worksheet format is kept only when formatting is preserved and this is not the
            // first insert; otherwise intraday dates get the date-time pattern and others the date
            // pattern.
            expDates.Format.NumberFormat = Preferences.KeepExistingFormatting && ! _firstTime
                ? (string)preserved
                : ExpirationDates.IsIntraday
                    ? CultureSpecificFormatting.GetDateTimeFormatPattern()
                    : CultureSpecificFormatting.GetDateFormatPattern();
        }

        protected override string GetFieldFormat(ISelectedCurveSeriesSymbol symbol)
        {
            return Utilities.GetFieldNumberFormat(Quote.GetFieldFormat(symbol.SelectedFieldName), symbol.SelectedPrecision);
        }

        protected override Point LayChart(Point cell)
        {
            // Without a chart name no chart is built and layout continues from the same cell.
            if (Settings.ChartName == null)
            {
                return cell;
            }

            // Excel rows and columns are one-based, so for vertical quotes a chart with its
            // bottom-right cell in row 15 and top-left cell in column 3 yields (15, 2): the cell
            // just below the chart in its first column. Horizontally it yields the chart's top row
            // and the column just right of it.
            var parent = (Worksheet)_chartInfo.DataPosition.Parent;

            ChartObject chart = _chartInfo.Chart;
            // An existing chart is reused; a new one is placed at ChartPosition with the default
            // size and stored in _chartInfo, which SetChartData and FinalizeChart read.
            if (chart == null)
            {
                ChartObjects chartObj = parent.ChartObjects();
                chart = chartObj.Add(_chartInfo.ChartPosition.Left, _chartInfo.ChartPosition.Top, __width, __height);
                if (_chartInfo.Name != null)
                {
                    chart.Name = _chartInfo.Name;
                }
                _chartInfo.Chart = chart;
            }

            // Bottom right row, top left col
            return Preferences.QuotesDirection != QuotesDirection.Horizontal
                ? new Point(chart.BottomRightCell.Row, chart.TopLeftCell.Column - 1)
                : new Point(chart.TopLeftCell.Row - 1, chart.BottomRightCell.Column);
        }

        protected override void SetChartData(IRange dates, Point origin, ISelectedCurveSeriesSymbol symbol, ICurveDate curveDate, IRange dataColumn)
        {
            // The last cell lies in the last row for vertical quotes and in the last column for
            // horizontal ones.
            Cell GetLast(IRange range, QuotesDirection dir)
            {
                if (dir != QuotesDirection.Horizontal)
                {
                    return range[range.Height - 1, 0];
                }

                return range[0, range.Width - 1];
            }

            // With no dates both ends equal their starts, so each range covers a single cell.
            bool hasResults = dates.Width > 0 && dates.Height > 0;

            var parent = (Worksheet)_cell.Parent;
            Chart chart = _chartInfo?.Chart?.Chart;
            // A symbol whose dates or values have no position adds no series.
            if (chart != null && dates.Position is Point datesStart && dataColumn.Position is Point valuesStart)
            {
                // The last cell's position offset by the range start gives the end point; if it
                // has none, the start is used.
                Point datesEnd = hasResults
                    ? GetLast(dates, Preferences.QuotesDirection).Position?.Offset(datesStart) ?? datesStart
                    : datesStart;
                Point valuesEnd = hasResults
                    ? GetLast(dataColumn, Preferences.QuotesDirection).Position?.Offset(valuesStart) ?? valuesStart
                    : valuesStart;

                // Each point is passed as Y+1 then X+1. dateRange is built from the value corners
                // and dataRange from the date corners; FinalizeChart uses them as XValues and
                // Values.
                Range dateRange = Charts.GetRange(
                    parent,
                    valuesStart.Y + 1,
                    valuesStart.X + 1,
                    valuesEnd.Y + 1,
                    valuesEnd.X + 1);

                Range dataRange = Charts.GetRange(
                    parent,
                    datesStart.Y + 1,
                    datesStart.X + 1,
                    datesEnd.Y + 1,
                    datesEnd.X + 1);

                // A name reads like "Brent from today [Close, Settle]" when the curve date is
                // empty.
                string dateStr = string.IsNullOrEmpty(curveDate.DateString) ? "today" : curveDate.DateString;
                // Description
                string desc = SymbolDescription.GetDescriptionWithFallback(symbol.Leaf);
                string series = $"{desc} from {dateStr} [{symbol.SelectedFieldName}, {symbol.SelectedValueType}]";

                if (Ellevo.Data.FormulaUtilities.IsInlineFormula(symbol.Leaf.Symbol))
                {
                    series = "\'" + series;
                }

                _series.Add(new ForwardCurveChartSeries(dateRange, dataRange, series));
            }
        }

        protected override void FinalizeChart()
        {
            Chart chart = _chartInfo?.Chart?.Chart;
            if (chart == null)
            {
                return;
            }
            var parent = (Worksheet)_cell.Parent;

            // Deleting item 1 until Count is zero empties the one-based collection even as the
            // remaining items shift down.
            SeriesCollection seriesCollection = chart.SeriesCollection();
            if (seriesCollection != null)
            {
                while (seriesCollection.Count > 0)
                {
                    Series series = seriesCollection.Item(1);
                    series.Delete();
                }
            }

            var type = XlChartType.xlLine;
            // Only the major part is compared, so "16.0" becomes "16".
            string version = parent.Application.Version.Split('.')[0];

            foreach (ForwardCurveChartSeries s in _series)
            {
                Series series;
                if (version == "11")
                {
                    series = seriesCollection.NewSeries();
                }
                else if (ExpirationDates.Count > 0 && version != "12" && version != "14") // Not Excel 2007 or 2010
                {
                    if (s.DataRange.Column == 1)
                    {
                        s.DataRange.Value = 10;
                    }
                    series = seriesCollection.Add(s.DataRange, (Preferences.QuotesDirection == QuotesDirection.Horizontal) ? XlRowCol.xlRows
                        : XlRowCol.xlColumns);
                }
                else
                {
                    series = seriesCollection.NewSeries();
                }
                // Whichever way the series was created, its x values, name and values are set
                // explicitly here.
                series.XValues = s.DateRange;
                series.ChartType = type;
                series.Name = s.Description;
                series.Values = s.DataRange;
            }

            // Any strategy other than zeros or interpolation leaves blank cells unplotted.
            chart.DisplayBlanksAs = Settings.EmptyValuesHandlingStrategy == ChartEmptyValuesHandlingStrategy.PlotAsZeros
                ? XlDisplayBlanksAs.xlZero
                : Settings.EmptyValuesHandlingStrategy == ChartEmptyValuesHandlingStrategy.InterpolateValues
                    ? XlDisplayBlanksAs.xlInterpolated
                    : XlDisplayBlanksAs.xlNotPlotted;

            // An empty title turns the title off, so a title from an earlier run does not remain.
            if (!string.IsNullOrEmpty(Settings.ChartTitle))
            {
                chart.HasTitle = true;
                chart.ChartTitle[Missing.Value, Missing.Value].Text = Settings.ChartTitle;
            }
            else
            {
                chart.HasTitle = false;
            }
        }
    }
}
