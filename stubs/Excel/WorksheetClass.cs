// Stand-in for the Excel object model: the in-memory worksheet (cells, sheet properties, charts, tables) behind Worksheet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class WorksheetClass : Worksheet
    {
        internal readonly Dictionary<(int Row, int Column), CellData> Data = new Dictionary<(int, int), CellData>();
        internal readonly HashSet<int> HiddenRows = new HashSet<int>(), HiddenColumns = new HashSet<int>();
        internal readonly SortedDictionary<int, double> RowHeights = new SortedDictionary<int, double>();
        internal readonly CustomPropertiesClass Properties = new CustomPropertiesClass();
        internal readonly ChartObjectsClass Charts;
        internal readonly ListObjectsClass Tables = new ListObjectsClass();
        internal WorkbookClass Book;
        private readonly TabClass _tab = new TabClass();

        internal WorksheetClass(WorkbookClass book, string name)
        {
            Book = book;
            Name = name;
            Charts = new ChartObjectsClass(this);
        }

        internal ApplicationClass App => Book.App;

        public Application Application => App;
        public Range Cells => At(new CellBlock(1, 1, CellBlock.MaxRow, CellBlock.MaxColumn));
        public Range Columns => Cells.Columns;
        public CustomProperties CustomProperties => Properties;
        public int Index => Book.SheetList.IndexOf(this) + 1;
        public ListObjects ListObjects => Tables;
        public string Name { get; set; }
        public dynamic Parent => Book;
        public bool ProtectContents => false;
        public Indexed<Range> Range => new Indexed<Range>(a => get_Range(a[0], a[1]));
        public Range Rows => Cells.Rows;
        public Tab Tab => _tab;
        public XlSheetType Type => XlSheetType.xlWorksheet;
        public XlSheetVisibility Visible { get; set; }

        public Range UsedRange
        {
            get
            {
                var used = Data.Where(c => !c.Value.IsEmpty).Select(c => c.Key).ToList();
                return used.Count == 0
                    ? At(new CellBlock(1, 1, 1, 1))
                    : At(new CellBlock(used.Min(c => c.Row), used.Min(c => c.Column), used.Max(c => c.Row), used.Max(c => c.Column)));
            }
        }

        /// <summary>The distance in points from the sheet's top to a row.</summary>
        internal double RowTop(int row)
            => (row - 1) * RangeClass.DefaultRowHeight + RowHeights.TakeWhile(h => h.Key < row).Sum(h => h.Value - RangeClass.DefaultRowHeight);

        internal RangeClass At(CellBlock rect) => new RangeClass(this, rect);

        internal CellData Cell(int row, int column, bool create)
        {
            if (Data.TryGetValue((row, column), out var cell) || !create)
                return cell;
            return Data[(row, column)] = new CellData();
        }

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            var first = Cell1 as RangeClass ?? App.Resolve(Convert.ToString(Cell1), this);
            if (first == null)
                throw new ArgumentException("Not a reference: " + Cell1);
            if (Indexed<Range>.IsMissing(Cell2))
                return first;
            var last = Cell2 as RangeClass ?? App.Resolve(Convert.ToString(Cell2), this);
            var a = first.Area; var b = last.Area;
            return At(new CellBlock(Math.Min(a.Top, b.Top), Math.Min(a.Left, b.Left), Math.Max(a.Bottom, b.Bottom), Math.Max(a.Right, b.Right)));
        }

        public void Activate()
        {
            Book.Activate();
            Book.Active = this;
            App.Raise(s => s.SheetActivate(this));
        }

        public void Select(object Replace = null) => Activate();

        /// <summary>A literal, a reference (its value) or an add-in call; anything else is #NAME?.</summary>
        public dynamic Evaluate(object Name) => AddInFormulas.Evaluate(Convert.ToString(Name, CultureInfo.InvariantCulture), this);

        public dynamic ChartObjects(object Index = null) => Indexed<Range>.IsMissing(Index) ? Charts : Charts.Item(Index);

        public void Copy(object Before = null, object After = null)
        {
            var anchor = Before as WorksheetClass ?? After as WorksheetClass;
            var target = anchor?.Book ?? App.Books.AddEmpty();
            var copy = new WorksheetClass(target, target.UniqueName(Name)) { Visible = Visible };
            foreach (var cell in Data)
                copy.Data[cell.Key] = cell.Value.Clone();
            foreach (CustomPropertyClass p in Properties)
                copy.Properties.Add(p.Name, p.Value);
            target.Insert(copy, Before, After);
            copy.Activate();
        }

        public void Move(object Before = null, object After = null)
        {
            Book.SheetList.Remove(this);
            Book.Insert(this, Before, After);
        }

        public void Delete()
        {
            ReleaseTopics();
            Book.SheetList.Remove(this);
            if (Book.Active == this)
                Book.Active = Book.SheetList.FirstOrDefault();
        }

        public void Paste(object Destination = null, object Link = null)
        {
            var at = Destination as RangeClass ?? App.Selection as RangeClass ?? At(new CellBlock(1, 1, 1, 1));
            if (App.Clipboard is ChartClass chart)
                Charts.Paste(chart, at);
            else
                at.PasteSpecial();
        }

        /// <summary>Recalculates the add-in formulas of this sheet's cells whose arguments refer to the changed rectangle.</summary>
        internal void Changed(CellBlock changed, bool userChange)
        {
            if (userChange)
                App.Raise(s => s.SheetChange(this, At(changed)));
            foreach (var sheet in Book.SheetList)
                foreach (var cell in sheet.Data.Where(c => c.Value.Formula != null).ToList())
                    if (AddInFormulas.RefersTo(cell.Value.Formula, sheet, this, changed) && !changed.Contains(cell.Key.Row, cell.Key.Column))
                        sheet.Calculate(cell.Key.Row, cell.Key.Column, true);
        }

        internal void ReleaseTopics()
        {
            foreach (var cell in Data.Keys.ToList())
                App.ReleaseTopics(this, cell.Row, cell.Column, new List<(ApplicationClass.RtdConnection, int)>());
        }

        /// <summary>Evaluates one cell's formula where it calls an add-in function; other formulas stay as text.</summary>
        internal void Calculate(int row, int column, bool cascade)
        {
            var cell = Cell(row, column, false);
            if (cell?.Formula == null || !AddInFormulas.TryEvaluate(cell.Formula, At(new CellBlock(row, column, row, column)), out var value))
            {
                App.ReleaseTopics(this, row, column, new List<(ApplicationClass.RtdConnection, int)>());
                return;
            }
            cell.Value = value;
            if (cascade && App.Depth < 32)
            {
                App.Depth++;
                try { Changed(new CellBlock(row, column, row, column), false); }
                finally { App.Depth--; }
            }
        }
    }

    public class TabClass : Tab
    {
        public dynamic ColorIndex { get; set; } = XlColorIndex.xlColorIndexNone;
    }

    public class CustomPropertiesClass : CustomProperties
    {
        internal readonly List<CustomPropertyClass> List = new List<CustomPropertyClass>();

        public int Count => List.Count;
        public CustomProperty this[object Index] => Index is string name ? List.First(p => p.Name == name) : List[Convert.ToInt32(Index) - 1];

        public CustomProperty Add(string Name, object Value)
        {
            var property = new CustomPropertyClass(this) { Name = Name, Value = Value };
            List.Add(property);
            return property;
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public class CustomPropertyClass : CustomProperty
    {
        private readonly CustomPropertiesClass _owner;
        internal CustomPropertyClass(CustomPropertiesClass owner) { _owner = owner; }
        public string Name { get; set; }
        public dynamic Value { get; set; }
        public void Delete() => _owner.List.Remove(this);
    }

    public class ListObjectsClass : ListObjects
    {
        private readonly List<ListObjectClass> _list = new List<ListObjectClass>();

        public int Count => _list.Count;
        public ListObject this[object Index] => Index is string name ? _list.First(t => t.Name == name) : _list[Convert.ToInt32(Index) - 1];

        public ListObject Add(XlListObjectSourceType SourceType = XlListObjectSourceType.xlSrcRange, object Source = null, object LinkSource = null, XlYesNoGuess XlListObjectHasHeaders = XlYesNoGuess.xlGuess, object Destination = null, object TableStyleName = null)
        {
            var table = new ListObjectClass { Name = "Table" + (_list.Count + 1), Range = (Range)Source };
            _list.Add(table);
            return table;
        }

        public IEnumerator GetEnumerator() => _list.GetEnumerator();
    }

    public class ListObjectClass : ListObject
    {
        public string Name { get; set; }
        public Range Range { get; internal set; }
        public dynamic TableStyle { get; set; }
    }
}
