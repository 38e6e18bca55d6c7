/*
 * Builds a forward curve table on an Excel worksheet and, when chart settings and chart info are
 * both given, a line chart of it. The base class drives the layout and calls these overrides.
 * InitChart may create the chart and moves the table's start point below it. FormatDates and
 * GetFieldFormat choose number formats. SetChartData and FinalizeChart share the _series list:
 * SetChartData only appends a symbol's value and date ranges, and FinalizeChart replaces every
 * series on the chart with that list, then sets blank handling and the title.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Office.Interop.Excel;
using Ellevo.Data;
using Storm.Layout;
using Point = Storm.Layout.Point;

namespace Storm.Ui
{
    /// <summary>
    /// The forward curve table (<see cref="InsertHelpers.InsertForwardCurveData"/>) on the sheet: its dates formatted as the
    /// sheet's or the culture's, and, when the table has a chart, the table below the chart and one line series a symbol.
    /// </summary>
    internal class ForwardCurveLayoutManager : AbstractForwardCurveLayoutManager
    {
        // Dimensions of chart by default,
        // this is set not to cover the widget
        private const double __width = 360;
        private const double __height = 216;

        private readonly Range _cell;
        private readonly ForwardCurveInsertSettings _settings;
        private readonly InsertChartInfo _chartInfo;
        private readonly List<ForwardCurveChartSeries> _series = new List<ForwardCurveChartSeries>();

        public ForwardCurveLayoutManager(
            Range cell,
            IInsertQuoteOptions preferences,
            IEnumerable<SelectedForwardCurveSymbol> symbols,
            IEnumerable<ForwardCurveDate> expirationDates,
            ForwardCurveInsertSettings settings,
            InsertChartInfo chartInfo = null)
            : base(preferences, symbols, expirationDates, settings.Description, settings.DisplayDates, settings.AlwaysShowLastSettle)
        {
            _cell = cell;
            _settings = settings;
            _chartInfo = chartInfo;
        }

        protected override IInsertQuoteOptions CreateInsertQuoteOptions()
        {
            return new InsertQuoteOptions();
        }

        protected override void FormatDates(Point cell, Point current, Column expDates)
        {
            // Points are zero-based (X row, Y column), so adding 1 gives Excel's one-based Cells
            // index; Point(0, 0) becomes A1. The first-row format is kept only when existing
            // formatting is preferred and this is not the first insert.
            Range firstRow = ((Worksheet)_cell.Parent).Cells[current.X + 1, current.Y + 1];
            object preserved = firstRow.NumberFormat;

            expDates.Format.NumberFormat = _preferences.KeepExistingFormatting && !_preferences.FirstTime
                ? (string)preserved
                : CultureSpecificFormatting.GetDateFormatPattern();
        }

        protected override string GetFieldFormat(ISelectedForwardCurveSymbol symbol)
        {
            return Utilities.GetFieldNumberFormat(Quote.GetFieldFormat(symbol.SelectedField), symbol.SelectedPrecision);
        }

        protected override void InitChart(ref Point cell, ref Point current)
        {
            // With no chart name or no chart info, cell and current stay as given and no chart is
            // made.
            if (_settings.ChartName == null || _chartInfo == null)
            {
                return;
            }

            var parent = (Worksheet)_chartInfo.DataPosition.Parent;

            ChartObject chart = _chartInfo.Chart;
            // An existing chart is reused. Otherwise one is created at the default size, and it is
            // stored back in _chartInfo so SetChartData and FinalizeChart find it.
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

            // The table starts below the chart, in its first column
            cell = new Point(chart.BottomRightCell.Row, chart.TopLeftCell.Column - 1);
            // A chart whose bottom-right cell is in row 15 and whose top-left cell is in column 3
            // gives Point(15, 2), which is cell C16, the row just under the chart. current
            // restarts at the same point.
            current = cell;
        }

        protected override void SetChartData(Column dates, Point origin, ISelectedForwardCurveSymbol symbol, Column mainColumn, bool hasDates)
        {
            // Without a chart, or with an empty column, nothing is added to _series, so
            // FinalizeChart gets no series for this symbol.
            if (_chartInfo?.Chart?.Chart == null || mainColumn.Length == 0)
            {
                return;
            }

            var parent = (Worksheet)_cell.Parent;
            Point valuesStart = mainColumn.Position;
            Point datesStart = dates.Position;
            int last = mainColumn.Length - 1;

            // The ranges are laid out with symbols in rows; they turn about the origin as the table does
            Range Block(Point start)
            {
                // last is Length - 1, so a column of 5 values spans start and the 4 cells after
                // it.
                Point end = start.Offset(last, 0);
                if (_preferences.QuotesDirection == QuotesDirection.SymbolsInColumns)
                {
                    start = start.Transpose(origin);
                    end = end.Transpose(origin);
                }
                return Charts.GetRange(parent, start.Y + 1, start.X + 1, end.Y + 1, end.X + 1);
            }

            string series = $"{SymbolDescription.GetDescriptionWithFallback(symbol.Leaf)} [{symbol.SelectedField}, {symbol.SelectedValueType}]";
            // A leading apostrophe makes Excel treat the series name as literal text instead of
            // reading it as a formula.
            if (FormulaUtilities.IsInlineFormula(symbol.Leaf.Symbol))
            {
                series = "\'" + series;
            }

            // When there are no dates the date range is null, and FinalizeChart then leaves
            // XValues unset.
            _series.Add(new ForwardCurveChartSeries(Block(valuesStart), hasDates ? Block(datesStart) : null, series));
        }

        protected override void FinalizeChart()
        {
            Chart chart = _chartInfo?.Chart?.Chart;
            if (chart == null)
            {
                return;
            }

            SeriesCollection seriesCollection = chart.SeriesCollection();
            // The collection is one-based and shrinks after each delete, so removing Item(1) until
            // Count is 0 clears every old series.
            while (seriesCollection.Count > 0)
            {
                Series old = seriesCollection.Item(1);
                old.Delete();
            }

            foreach (ForwardCurveChartSeries s in _series)
            {
                Series series = seriesCollection.NewSeries();
                if (s.DateRange != null)
                {
                    series.XValues = s.DateRange;
                }
                series.ChartType = XlChartType.xlLine;
                series.Name = s.Description;
                series.Values = s.DataRange;
            }

            // PlotAsZeros maps to xlZero and InterpolateValues to xlInterpolated; any other
            // strategy leaves blanks unplotted.
            chart.DisplayBlanksAs = _settings.EmptyValuesHandlingStrategy == ChartEmptyValuesHandlingStrategy.PlotAsZeros
                ? XlDisplayBlanksAs.xlZero
                : _settings.EmptyValuesHandlingStrategy == ChartEmptyValuesHandlingStrategy.InterpolateValues
                    ? XlDisplayBlanksAs.xlInterpolated
                    : XlDisplayBlanksAs.xlNotPlotted;

            // A null or empty title turns the chart title off.
            chart.HasTitle = !string.IsNullOrEmpty(_settings.ChartTitle);
            if (chart.HasTitle)
            {
                chart.ChartTitle[Missing.Value, Missing.Value].Text = _settings.ChartTitle;
            }
        }
    }
}
