// Stand-in for the Excel object model: the in-memory Range over one or more rectangles of a worksheet's cells.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class RangeClass : Range
    {
        private enum Kind { Cells, Rows, Columns }

        internal readonly WorksheetClass Sheet;
        internal readonly IReadOnlyList<CellBlock> Rects;
        private readonly Kind _kind;

        internal RangeClass(WorksheetClass sheet, CellBlock rect) : this(sheet, new[] { rect }, Kind.Cells) { }

        internal RangeClass(WorksheetClass sheet, IReadOnlyList<CellBlock> rects) : this(sheet, rects, Kind.Cells) { }

        private RangeClass(WorksheetClass sheet, IReadOnlyList<CellBlock> rects, Kind kind)
        {
            Sheet = sheet;
            Rects = rects;
            _kind = kind;
        }

        internal CellBlock Area => Rects[0];
        private ApplicationClass App => Sheet.App;
        private RangeClass At(CellBlock rect) => Sheet.At(rect);
        // Over whole rows or columns only the cells that hold something count.
        private IEnumerable<(int Row, int Column)> Positions =>
            Rects.Sum(r => (long)r.Rows * r.Columns) > 100000
                ? Sheet.Data.Keys.Where(k => Rects.Any(r => r.Contains(k.Row, k.Column))).OrderBy(k => k.Row).ThenBy(k => k.Column).ToList()
                : Rects.SelectMany(r => Enumerable.Range(r.Top, r.Rows).SelectMany(row => Enumerable.Range(r.Left, r.Columns).Select(col => (row, col))));
        private IEnumerable<CellData> Existing => Positions.Select(p => Sheet.Cell(p.Row, p.Column, false)).Where(c => c != null);

        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get => Cell(RowIndex, ColumnIndex);
            set => Cell(RowIndex, ColumnIndex).Value = value;
        }

        private RangeClass Cell(object rowIndex, object columnIndex)
        {
            int i = Convert.ToInt32(rowIndex);
            if (!Indexed<Range>.IsMissing(columnIndex))
                return At(new CellBlock(Area.Top + i - 1, Area.Left + Convert.ToInt32(columnIndex) - 1, Area.Top + i - 1, Area.Left + Convert.ToInt32(columnIndex) - 1));
            switch (_kind)
            {
                case Kind.Rows: return At(new CellBlock(Area.Top + i - 1, Area.Left, Area.Top + i - 1, Area.Right));
                case Kind.Columns: return At(new CellBlock(Area.Top, Area.Left + i - 1, Area.Bottom, Area.Left + i - 1));
                default:
                    int row = Area.Top + (i - 1) / Area.Columns, column = Area.Left + (i - 1) % Area.Columns;
                    return At(new CellBlock(row, column, row, column));
            }
        }

        public Indexed<string> Address => new Indexed<string>(a => get_Address(a[0], a[1], a[2] is XlReferenceStyle s ? s : XlReferenceStyle.xlA1, a[3], a[4]));

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            bool rowAbs = Indexed<string>.IsMissing(RowAbsolute) || Convert.ToBoolean(RowAbsolute);
            bool colAbs = Indexed<string>.IsMissing(ColumnAbsolute) || Convert.ToBoolean(ColumnAbsolute);
            var address = string.Join(",", Rects.Select(r => CellRefs.Format(r, rowAbs, colAbs)));
            return !Indexed<string>.IsMissing(External) && Convert.ToBoolean(External) ? CellRefs.SheetPrefix(Sheet.Book.Name, Sheet.Name) + address : address;
        }

        public Application Application => App;
        public Areas Areas => new AreasClass(Rects.Select(At).ToList());
        public Range Cells => new RangeClass(Sheet, Rects, Kind.Cells);
        public int Column => Area.Left;
        public Range Columns => new RangeClass(Sheet, Rects, Kind.Columns);
        public Comment Comment => Sheet.Cell(Area.Top, Area.Left, false)?.Comment is string text ? new CommentClass(this) : null;
        public int Count => Rects.Sum(r => _kind == Kind.Rows ? r.Rows : _kind == Kind.Columns ? r.Columns : r.Rows * r.Columns);
        public Range EntireColumn => At(new CellBlock(1, Area.Left, CellBlock.MaxRow, Area.Right));
        public Range EntireRow => At(new CellBlock(Area.Top, 1, Area.Bottom, CellBlock.MaxColumn));
        public Font Font => new FontClass(this);
        public Indexed<Range> Offset => new Indexed<Range>(a => get_Offset(a[0], a[1]));
        public dynamic Parent => Sheet;
        public Indexed<Range> Resize => new Indexed<Range>(a => get_Resize(a[0], a[1]));
        public int Row => Area.Top;
        public Range Rows => new RangeClass(Sheet, Rects, Kind.Rows);
        public Worksheet Worksheet => Sheet;

        public Range get_Offset(object RowOffset = null, object ColumnOffset = null)
        {
            int r = Indexed<Range>.IsMissing(RowOffset) ? 0 : Convert.ToInt32(RowOffset), c = Indexed<Range>.IsMissing(ColumnOffset) ? 0 : Convert.ToInt32(ColumnOffset);
            return At(new CellBlock(Area.Top + r, Area.Left + c, Area.Bottom + r, Area.Right + c));
        }

        public Range get_Resize(object RowSize = null, object ColumnSize = null)
        {
            int rows = Indexed<Range>.IsMissing(RowSize) ? Area.Rows : Convert.ToInt32(RowSize), columns = Indexed<Range>.IsMissing(ColumnSize) ? Area.Columns : Convert.ToInt32(ColumnSize);
            return At(new CellBlock(Area.Top, Area.Left, Area.Top + rows - 1, Area.Left + columns - 1));
        }

        // Sizes in points, from Excel's default row height and column width.
        internal const double DefaultRowHeight = 15, ColumnWidth = 48;
        public dynamic Left => (Area.Left - 1) * ColumnWidth;
        public dynamic Top => Sheet.RowTop(Area.Top);
        public dynamic Width => Area.Columns * ColumnWidth;
        public dynamic Height => Sheet.RowTop(Area.Bottom + 1) - Sheet.RowTop(Area.Top);

        public dynamic RowHeight
        {
            get => Sheet.RowHeights.TryGetValue(Area.Top, out var height) ? height : DefaultRowHeight;
            set
            {
                foreach (var row in Enumerable.Range(Area.Top, Area.Rows))
                    Sheet.RowHeights[row] = (double)value;
            }
        }

        public dynamic WrapText { get => Same(c => c.WrapText); set => Set((object)value, (c, v) => c.WrapText = (bool)v, false); }

        /// <summary>Removes the cells; those below move up (or those to the right move left). Formulas are not rewritten.</summary>
        public dynamic Delete(object Shift = null)
        {
            var r = Area;
            bool up = Indexed<Range>.IsMissing(Shift) ? r.Columns >= r.Rows : (XlDeleteShiftDirection)Convert.ToInt32(Shift) == XlDeleteShiftDirection.xlShiftUp;
            var moved = Sheet.Data.Keys.Where(k => up ? k.Column >= r.Left && k.Column <= r.Right && k.Row >= r.Top : k.Row >= r.Top && k.Row <= r.Bottom && k.Column >= r.Left)
                .OrderBy(k => up ? k.Row : k.Column).ToList();
            foreach (var key in moved)
            {
                var cell = Sheet.Data[key];
                Sheet.Data.Remove(key);
                if (r.Contains(key.Row, key.Column))
                    App.ReleaseTopics(Sheet, key.Row, key.Column, new List<(ApplicationClass.RtdConnection, int)>());
                else
                    Sheet.Data[up ? (key.Row - r.Rows, key.Column) : (key.Row, key.Column - r.Columns)] = cell;
            }
            return true;
        }

        /// <summary>Moves the cells from here on down (or right) to make room; the new cells are empty. Formulas are not rewritten.</summary>
        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            var r = Area;
            bool down = Indexed<Range>.IsMissing(Shift) ? r.Columns >= r.Rows : (XlInsertShiftDirection)Convert.ToInt32(Shift) == XlInsertShiftDirection.xlShiftDown;
            var moved = Sheet.Data.Keys.Where(k => down ? k.Column >= r.Left && k.Column <= r.Right && k.Row >= r.Top : k.Row >= r.Top && k.Row <= r.Bottom && k.Column >= r.Left)
                .OrderByDescending(k => down ? k.Row : k.Column).ToList();
            foreach (var key in moved)
            {
                var cell = Sheet.Data[key];
                Sheet.Data.Remove(key);
                Sheet.Data[down ? (key.Row + r.Rows, key.Column) : (key.Row, key.Column + r.Columns)] = cell;
            }
            return true;
        }

        internal static RangeClass AtPoint(WorksheetClass sheet, double left, double top)
        {
            int row = 1, column = (int)(left / ColumnWidth) + 1;
            while (sheet.RowTop(row + 1) <= top)
                row++;
            return sheet.At(new CellBlock(row, column, row, column));
        }

        /// <summary>One value for one cell, a 1-based 2-D array for a rectangle (as Excel hands them out).</summary>
        private object Get(Func<CellData, object> read)
        {
            var r = Area;
            if (r.Rows == 1 && r.Columns == 1)
                return read(Sheet.Cell(r.Top, r.Left, false) ?? new CellData());
            var values = Array.CreateInstance(typeof(object), new[] { r.Rows, r.Columns }, new[] { 1, 1 });
            foreach (var (row, column) in Positions.Where(p => r.Contains(p.Row, p.Column)))
                values.SetValue(read(Sheet.Cell(row, column, false) ?? new CellData()), row - r.Top + 1, column - r.Left + 1);
            return values;
        }

        /// <summary>Writes one value to every cell, or an array cell by cell; recalculates what refers to the cells.</summary>
        private void Set(object value, Action<CellData, object> write, bool contents = true)
        {
            var r = Area;
            foreach (var (row, column) in Positions)
            {
                object item = value;
                if (value is Array array && array.Rank == 2)
                {
                    int i = row - r.Top + array.GetLowerBound(0), j = column - r.Left + array.GetLowerBound(1);
                    if (i > array.GetUpperBound(0) || j > array.GetUpperBound(1)) continue;
                    item = array.GetValue(i, j);
                }
                else if (value is Array row1 && row1.Rank == 1)
                {
                    int j = column - r.Left + row1.GetLowerBound(0);
                    if (j > row1.GetUpperBound(0)) continue;
                    item = row1.GetValue(j);
                }
                write(Sheet.Cell(row, column, true), item);
                if (contents)
                    Sheet.Calculate(row, column, false);
            }
            if (contents)
                foreach (var rect in Rects)
                    Sheet.Changed(rect, true);
        }

        private static void Enter(CellData cell, object value)
        {
            if (value is string text && text.StartsWith("="))
            {
                cell.Formula = text;
                cell.Value = null;
                return;
            }
            cell.Formula = null;
            cell.Value = value is string s && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number
                : value == Type.Missing || value is string { Length: 0 } ? null
                : value is int or float or decimal or long or short ? Convert.ToDouble(value) : value;
        }

        public dynamic Value { get => Get(c => c.Value); set => Set((object)value, Enter); }
        public dynamic Value2 { get => Get(c => c.Value is DateTime d ? d.ToOADate() : c.Value); set => Set((object)value, Enter); }
        public dynamic Formula { get => Get(c => c.Formula ?? Convert.ToString(c.Value is DateTime d ? d.ToOADate() : c.Value, System.Globalization.CultureInfo.InvariantCulture) ?? ""); set => Set((object)value, Enter); }
        public dynamic Text => Get(c => c) is CellData cell ? CellRefs.Text(cell.Value, cell.NumberFormat) : null;
        public dynamic NumberFormat { get => Same(c => c.NumberFormat); set => Set((object)value, (c, v) => c.NumberFormat = Convert.ToString(v), false); }
        public dynamic NumberFormatLocal { get => NumberFormat; set => NumberFormat = value; }
        public dynamic HorizontalAlignment { get => Same(c => c.HorizontalAlignment ?? XlHAlign.xlHAlignGeneral); set => Set((object)value, (c, v) => c.HorizontalAlignment = v, false); }

        public dynamic HasFormula
        {
            get
            {
                var all = Positions.Select(p => Sheet.Cell(p.Row, p.Column, false)?.Formula != null).Distinct().ToList();
                return all.Count == 1 ? all[0] : null;
            }
        }

        /// <summary>The setting all cells share, else null (as Excel answers for mixed ranges).</summary>
        private object Same(Func<CellData, object> read)
        {
            var all = Positions.Select(p => read(Sheet.Cell(p.Row, p.Column, false) ?? new CellData())).Distinct().ToList();
            return all.Count == 1 ? all[0] : null;
        }

        public dynamic Hidden
        {
            get => _kind == Kind.Columns || Area.Rows == CellBlock.MaxRow
                ? Enumerable.Range(Area.Left, Area.Columns).All(Sheet.HiddenColumns.Contains)
                : Enumerable.Range(Area.Top, Area.Rows).All(Sheet.HiddenRows.Contains);
            set
            {
                bool whole = Area.Rows == CellBlock.MaxRow;
                var set = whole ? Sheet.HiddenColumns : Sheet.HiddenRows;
                foreach (var i in whole ? Enumerable.Range(Area.Left, Area.Columns) : Enumerable.Range(Area.Top, Area.Rows))
                    if ((bool)value) set.Add(i); else set.Remove(i);
            }
        }

        public dynamic Activate()
        {
            Sheet.Activate();
            App.Selected = this;
            return true;
        }

        public dynamic Select() => Activate();

        public Comment AddComment(object Text = null)
        {
            Sheet.Cell(Area.Top, Area.Left, true).Comment = Convert.ToString(Text) ?? "";
            return new CommentClass(this);
        }

        /// <summary>Rows fit their text at the default height (the stand-in draws no text).</summary>
        public dynamic AutoFit()
        {
            if (_kind != Kind.Columns && Area.Rows < CellBlock.MaxRow)
                foreach (var row in Enumerable.Range(Area.Top, Area.Rows))
                    Sheet.RowHeights.Remove(row);
            return true;
        }

        public dynamic ClearContents()
        {
            Set(null, (c, v) => { c.Value = null; c.Formula = null; });
            return true;
        }

        public dynamic ClearNotes()
        {
            Set(null, (c, v) => c.Comment = null, false);
            return true;
        }

        public dynamic ClearFormats()
        {
            Set(null, (c, v) => { c.NumberFormat = "General"; c.Bold = false; c.HorizontalAlignment = null; }, false);
            return true;
        }

        public dynamic Copy(object Destination = null)
        {
            if (Destination is RangeClass target)
                target.Paste(this, XlPasteType.xlPasteAll);
            else
            {
                App.Clipboard = this;
                App.CutCopyMode = XlCutCopyMode.xlCopy;
            }
            return true;
        }

        public dynamic PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, XlPasteSpecialOperation Operation = XlPasteSpecialOperation.xlPasteSpecialOperationNone, object SkipBlanks = null, object Transpose = null)
        {
            if (App.Clipboard is RangeClass source)
                this.Paste(source, Paste);
            return true;
        }

        /// <summary>Copies the source's cells to this range's top left corner: all, values (formulas as their values) and number formats, or formats.</summary>
        private void Paste(RangeClass source, XlPasteType what)
        {
            var from = source.Area;
            var copies = source.Sheet.Data.Where(c => from.Contains(c.Key.Row, c.Key.Column))
                .Select(c => (Row: c.Key.Row - from.Top + Area.Top, Column: c.Key.Column - from.Left + Area.Left, Cell: c.Value.Clone())).ToList();
            foreach (var (row, column, cell) in copies)
            {
                var target = Sheet.Cell(row, column, true);
                if (what != XlPasteType.xlPasteFormats)
                {
                    target.Value = cell.Value;
                    target.Formula = what == XlPasteType.xlPasteAll ? cell.Formula : null;
                }
                if (what != XlPasteType.xlPasteValues)
                    target.NumberFormat = cell.NumberFormat;
                if (what == XlPasteType.xlPasteAll || what == XlPasteType.xlPasteFormats)
                {
                    target.Bold = cell.Bold;
                    target.HorizontalAlignment = cell.HorizontalAlignment;
                }
            }
            if (what != XlPasteType.xlPasteFormats)
                Sheet.Changed(new CellBlock(Area.Top, Area.Left, Area.Top + from.Rows - 1, Area.Left + from.Columns - 1), true);
        }

        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            var used = Sheet.UsedRange;
            return used[used.Rows.Count, used.Columns.Count];
        }

        public IEnumerator GetEnumerator()
        {
            switch (_kind)
            {
                case Kind.Rows: return Rects.SelectMany(r => Enumerable.Range(r.Top, r.Rows).Select(i => At(new CellBlock(i, r.Left, i, r.Right)))).GetEnumerator();
                case Kind.Columns: return Rects.SelectMany(r => Enumerable.Range(r.Left, r.Columns).Select(i => At(new CellBlock(r.Top, i, r.Bottom, i)))).GetEnumerator();
                default: return Positions.Select(p => At(new CellBlock(p.Row, p.Column, p.Row, p.Column))).GetEnumerator();
            }
        }

        internal bool Bold { get => Existing.Any() && Positions.All(p => Sheet.Cell(p.Row, p.Column, false)?.Bold == true); set => Set((object)value, (c, v) => c.Bold = (bool)v, false); }
    }

    public class AreasClass : Areas
    {
        private readonly List<RangeClass> _areas;
        internal AreasClass(List<RangeClass> areas) { _areas = areas; }
        public int Count => _areas.Count;
        public Range this[int Index] => _areas[Index - 1];
        public IEnumerator GetEnumerator() => _areas.GetEnumerator();
    }

    public class FontClass : Font
    {
        private readonly RangeClass _range;
        internal FontClass(RangeClass range) { _range = range; }
        public dynamic Bold { get => _range.Bold; set => _range.Bold = (bool)value; }
    }

    public class CommentClass : Comment
    {
        private readonly RangeClass _cell;
        internal CommentClass(RangeClass cell) { _cell = cell; }

        public string Text(object Text = null, object Start = null, object Overwrite = null)
        {
            var cell = _cell.Sheet.Cell(_cell.Row, _cell.Column, true);
            if (!Indexed<string>.IsMissing(Text))
                cell.Comment = Convert.ToString(Text);
            return cell.Comment;
        }

        public void Delete() => _cell.Sheet.Cell(_cell.Row, _cell.Column, true).Comment = null;
    }
}
