using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    /// <summary>
    /// Excel's chart type for a <see cref="ChartType"/>.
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
    }
}
