using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    /// <summary>
    /// Excel's chart type for a <see cref="ChartType"/>, and the ranges charts are drawn from.
    /// </summary>
    public static class Charts
    {
        public static XlChartType Convert(ChartType chartType)
        {
            switch (chartType)
            {
                case ChartType.HLC: return XlChartType.xlStockHLC;
                case ChartType.OHLC: return XlChartType.xlStockOHLC;
                case ChartType.VHLC: return XlChartType.xlStockVHLC;
                case ChartType.VOHLC: return XlChartType.xlStockVOHLC;
                default: return XlChartType.xlLine;
            }
        }

        /// <summary>
        /// The cells from column <paramref name="left"/>, row <paramref name="top"/> to column <paramref name="right"/>, row
        /// <paramref name="bottom"/> (1-based), as a chart's series source.
        /// </summary>
        public static Range GetRange(Worksheet sheet, int left, int top, int right, int bottom)
        {
            return sheet.Range[sheet.Cells[top, left], sheet.Cells[bottom, right]];
        }
    }
}
