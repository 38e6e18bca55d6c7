/*
 * Plain data holder grouping an Excel chart object, its chart and data ranges, a layout block,
 * chart type, name and title settings.
 */
using Microsoft.Office.Interop.Excel;
using Storm.Layout;

namespace Storm.Ui
{
    public sealed class InsertChartInfo
    {
        public ChartObject Chart;
        public Range ChartPosition;
        public Range DataPosition;
        public Rect Block;
        public ChartType Type;
        public string Name;
        public string OldTitle;
        public string NewTitle;
        public bool GenerateTitle;
    }
}
