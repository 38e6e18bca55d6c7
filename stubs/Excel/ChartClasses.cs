// Stand-in for the Excel object model: in-memory charts (chart objects placed on a sheet, holding their series) behind ChartObjects, ChartObject, Chart and Series.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class ChartObjectsClass : ChartObjects
    {
        internal readonly WorksheetClass Sheet;
        internal readonly List<ChartObjectClass> List = new List<ChartObjectClass>();
        private int _created;

        internal ChartObjectsClass(WorksheetClass sheet) { Sheet = sheet; }

        public int Count => List.Count;

        public ChartObject Add(double Left, double Top, double Width, double Height)
        {
            var chart = new ChartObjectClass(this) { Name = "Chart " + ++_created, Left = Left, Top = Top, Width = Width, Height = Height };
            List.Add(chart);
            return chart;
        }

        public ChartObject Item(object Index) => Index is string name ? List.First(c => c.Name == name) : List[Convert.ToInt32(Index) - 1];

        /// <summary>Pastes a copied chart at a cell; its series keep referring to the cells they showed.</summary>
        internal void Paste(ChartClass source, RangeClass at)
        {
            var copy = (ChartObjectClass)Add((double)at.Left, (double)at.Top, source.Owner.Width, source.Owner.Height);
            var chart = copy.ChartData;
            chart.ChartType = source.ChartType;
            chart.DisplayBlanksAs = source.DisplayBlanksAs;
            chart.HasLegend = source.HasLegend;
            chart.HasTitle = source.HasTitle;
            chart.ChartTitle.Text = source.ChartTitle.Text;
            foreach (var s in source.SeriesList.List)
            {
                var series = (SeriesClass)chart.SeriesList.NewSeries();
                series.Name = s.Name;
                series.XValues = s.XValues;
                series.Values = s.Values;
                series.ChartType = s.ChartType;
            }
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public class ChartObjectClass : ChartObject
    {
        private readonly ChartObjectsClass _owner;
        internal readonly ChartClass ChartData;

        internal ChartObjectClass(ChartObjectsClass owner)
        {
            _owner = owner;
            ChartData = new ChartClass(this);
        }

        internal WorksheetClass Sheet => _owner.Sheet;
        public Range BottomRightCell => RangeClass.AtPoint(Sheet, Left + Width, Top + Height);
        public Chart Chart => ChartData;
        public double Height { get; set; }
        public double Left { get; set; }
        public string Name { get; set; }
        public double Top { get; set; }
        public Range TopLeftCell => RangeClass.AtPoint(Sheet, Left, Top);
        public double Width { get; set; }

        public dynamic Delete() => _owner.List.Remove(this);

        public dynamic Select(object Replace = null)
        {
            Sheet.App.Selected = this;
            return true;
        }
    }

    public class ChartClass : Chart, ChartArea, ChartTitle, Legend, Axis
    {
        internal readonly ChartObjectClass Owner;
        internal readonly SeriesCollectionClass SeriesList;
        private string _title;

        internal ChartClass(ChartObjectClass owner)
        {
            Owner = owner;
            SeriesList = new SeriesCollectionClass(this);
        }

        public ChartArea ChartArea => this;
        public ChartTitle ChartTitle => this;
        public XlChartType ChartType { get; set; }
        public XlDisplayBlanksAs DisplayBlanksAs { get; set; }
        public bool HasLegend { get; set; } = true;
        public bool HasTitle { get; set; }
        public Legend Legend => this;
        public dynamic Axes(object Type = null, XlAxisGroup AxisGroup = XlAxisGroup.xlPrimary) => this;
        public dynamic SeriesCollection(object Index = null) => Indexed<string>.IsMissing(Index) ? SeriesList : SeriesList.Item(Index);

        // The category axis, the chart area, the title and the legend are parts of the one chart.
        public XlCategoryType CategoryType { get; set; } = XlCategoryType.xlAutomaticScale;
        ChartTitle ChartTitle.this[object Start, object Length] => this;
        string ChartTitle.Text { get => _title; set => _title = value; }

        public dynamic Copy()
        {
            Owner.Sheet.App.Clipboard = this;
            return true;
        }

        public dynamic Select() => Owner.Select();

        dynamic Legend.Delete()
        {
            HasLegend = false;
            return true;
        }
    }

    public class SeriesCollectionClass : SeriesCollection
    {
        internal readonly ChartClass Chart;
        internal readonly List<SeriesClass> List = new List<SeriesClass>();

        internal SeriesCollectionClass(ChartClass chart) { Chart = chart; }

        public int Count => List.Count;

        /// <summary>One series per column (or row) of the source.</summary>
        public Series Add(object Source, XlRowCol Rowcol = XlRowCol.xlColumns, object SeriesLabels = null, object CategoryLabels = null, object Replace = null)
        {
            var source = (RangeClass)Source;
            var parts = Rowcol == XlRowCol.xlColumns ? source.Columns : source.Rows;
            Series first = null;
            foreach (Range part in parts)
            {
                var series = NewSeries();
                series.Values = part;
                first ??= series;
            }
            return first;
        }

        public Series Item(object Index) => Index is string name ? List.First(s => s.Name == name) : List[Convert.ToInt32(Index) - 1];

        public Series NewSeries()
        {
            var series = new SeriesClass(this) { Name = "Series" + (List.Count + 1), ChartType = Chart.ChartType };
            List.Add(series);
            return series;
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public class SeriesClass : Series, Border, ChartFillFormat, ChartFormat, LineFormat, ColorFormat
    {
        private readonly SeriesCollectionClass _owner;

        internal SeriesClass(SeriesCollectionClass owner) { _owner = owner; }

        public XlChartType ChartType { get; set; }
        public string Name { get; set; }
        public dynamic Values { get; set; }
        public dynamic XValues { get; set; }
        public dynamic Delete() => _owner.List.Remove(this);

        // The line, its colour and the fill are parts of the one series.
        public Border Border => this;
        public ChartFillFormat Fill => this;
        public ChartFormat Format => this;
        public LineFormat Line => this;
        public ColorFormat ForeColor => this;
        public dynamic LineStyle { get; set; }
        public dynamic Weight { get; set; }
        public int RGB { get; set; }
        public void Solid() { }

        /// <summary>=SERIES(name, categories, values, order); a reference into another workbook carries that workbook's [name].</summary>
        public string Formula
        {
            get => $"=SERIES({(Name == null ? "" : "\"" + Name.Replace("\"", "\"\"") + "\"")},{Reference(XValues)},{Reference(Values)},{_owner.List.IndexOf(this) + 1})";
            set
            {
                var match = System.Text.RegularExpressions.Regex.Match(value ?? "", @"^=SERIES\((.*)\)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (!match.Success)
                    throw new ArgumentException("Not a series formula: " + value);
                var args = AddInFormulas.Split(match.Groups[1].Value).Select(a => a.Trim()).ToList();
                var sheet = _owner.Chart.Owner.Sheet;
                Name = args[0].Trim('"');
                XValues = args.Count > 1 && args[1].Length > 0 ? sheet.App.Resolve(args[1], sheet) : null;
                Values = args.Count > 2 && args[2].Length > 0 ? sheet.App.Resolve(args[2], sheet) : null;
            }
        }

        private string Reference(object value)
        {
            if (value is not RangeClass range)
                return "";
            var book = range.Sheet.Book == _owner.Chart.Owner.Sheet.Book ? null : range.Sheet.Book.Name;
            return CellRefs.SheetPrefix(book, range.Sheet.Name) + range.get_Address();
        }
    }
}
