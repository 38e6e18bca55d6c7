// Stand-in for the Excel object model: the chart interfaces of Microsoft.Office.Interop.Excel (ChartObjects, ChartObject, Chart, SeriesCollection, Series and their parts).
using System.Collections;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public interface ChartObjects : IEnumerable
    {
        int Count { get; }
        ChartObject Add(double Left, double Top, double Width, double Height);
        ChartObject Item(object Index);
    }

    public interface ChartObject
    {
        Range BottomRightCell { get; }
        Chart Chart { get; }
        double Height { get; set; }
        double Left { get; set; }
        string Name { get; set; }
        double Top { get; set; }
        Range TopLeftCell { get; }
        double Width { get; set; }
        dynamic Delete();
        dynamic Select(object Replace = null);
    }

    public interface Chart
    {
        ChartArea ChartArea { get; }
        ChartTitle ChartTitle { get; }
        XlChartType ChartType { get; set; }
        XlDisplayBlanksAs DisplayBlanksAs { get; set; }
        bool HasLegend { get; set; }
        bool HasTitle { get; set; }
        Legend Legend { get; }
        dynamic Axes(object Type = null, XlAxisGroup AxisGroup = XlAxisGroup.xlPrimary);
        dynamic SeriesCollection(object Index = null);
    }

    public interface Axis
    {
        XlCategoryType CategoryType { get; set; }
    }

    public interface ChartArea
    {
        dynamic Copy();
        dynamic Select();
    }

    public interface ChartTitle
    {
        ChartTitle this[object Start = null, object Length = null] { get; }
        string Text { get; set; }
    }

    public interface Legend
    {
        dynamic Delete();
    }

    public interface SeriesCollection : IEnumerable
    {
        int Count { get; }
        Series Add(object Source, XlRowCol Rowcol = XlRowCol.xlColumns, object SeriesLabels = null, object CategoryLabels = null, object Replace = null);
        Series Item(object Index);
        Series NewSeries();
    }

    public interface Series
    {
        Border Border { get; }
        XlChartType ChartType { get; set; }
        ChartFillFormat Fill { get; }
        ChartFormat Format { get; }
        string Formula { get; set; }
        string Name { get; set; }
        dynamic Values { get; set; }
        dynamic XValues { get; set; }
        dynamic Delete();
    }

    public interface Border
    {
        dynamic LineStyle { get; set; }
        dynamic Weight { get; set; }
    }

    public interface ChartFillFormat
    {
        void Solid();
    }

    public interface ChartFormat
    {
        LineFormat Line { get; }
    }
}
