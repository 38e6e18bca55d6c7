using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Text;
using Storm.Layout;
using Point = Storm.Layout.Point;

namespace Storm.Ui
{
    /// <summary>
    /// Writes the ranges a <see cref="LayoutManager"/> lays out from a cell into the cell's worksheet: values, formulas
    /// (a value cell's literal is written unquoted; any other cell is a formula, written after '='), number formats, bold, alignment and wrapping.
    /// </summary>
    internal sealed class ExcelInserter
    {
        private const string DescriptionFormula = "GvDescription";

        private readonly Range _cell;
        private readonly LayoutManager _layoutManager;
        private readonly bool _replaceDescriptionsOnly;

        /// <param name="cell">Top left cell of the table.</param>
        /// <param name="layoutManager">Lays the table out.</param>
        /// <param name="replaceDescriptionsOnly">Writes only the description formulas (GvDescription) of the layout.</param>
        /// <param name="interactive">False where no one is asked anything; the inserter itself asks nothing.</param>
        public ExcelInserter(Range cell, LayoutManager layoutManager, bool replaceDescriptionsOnly = false, bool interactive = true)
        {
            _cell = cell ?? throw new ArgumentNullException(nameof(cell));
            _layoutManager = layoutManager ?? throw new ArgumentNullException(nameof(layoutManager));
            _replaceDescriptionsOnly = replaceDescriptionsOnly;
        }

        public InsertResult Insert(bool keepFormatting)
        {
            return Insert(keepFormatting, false, null);
        }

        /// <summary>
        /// Lays the table out and returns the writes to do, one action a range (each returns the cells it wrote).
        /// </summary>
        /// <param name="keepFormatting">Keeps the sheet's formats; only contents are written.</param>
        /// <param name="clearContents">Clears the table's rectangle before writing.</param>
        /// <param name="options">When given, cells are first inserted for the table, shifting the existing ones.</param>
        public InsertResult Insert(bool keepFormatting, bool clearContents, InsertOptions options)
        {
            var ranges = _layoutManager.RangesFor(new Point(_cell.Row - 1, _cell.Column - 1)).ToList();
            var sheet = _cell.Worksheet;
            var total = ranges.Count > 0 ? LayoutUtils.GetTotalRange(ranges) : new Rect { Left = _cell.Column, Top = _cell.Row, Right = _cell.Column, Bottom = _cell.Row };

            var actions = new List<Func<int>>();
            if (options != null && ranges.Count > 0)
                actions.Add(() =>
                {
                    RangeOf(sheet, total).Insert(options.InsertShiftDirection, options.InsertFormatOrigin);
                    return 0;
                });
            if (clearContents && ranges.Count > 0)
                actions.Add(() =>
                {
                    RangeOf(sheet, total).ClearContents();
                    return 0;
                });
            actions.AddRange(ranges.Select(range => (Func<int>)(() => Write(sheet, range, keepFormatting))));

            return new InsertResult
            {
                NumberOfCells = ranges.Sum(range => range.Width * range.Height),
                Range = total,
                Actions = actions
            };
        }

        private static Range RangeOf(Worksheet sheet, Rect rect)
        {
            return sheet.Range[sheet.Cells[rect.Top, rect.Left], sheet.Cells[rect.Bottom, rect.Right]];
        }

        private int Write(Worksheet sheet, IRange range, bool keepFormatting)
        {
            var origin = range.Position ?? new Point(_cell.Row - 1, _cell.Column - 1);
            var target = sheet.Range[sheet.Cells[origin.Row, origin.Col], sheet.Cells[origin.Row + range.Height - 1, origin.Col + range.Width - 1]];

            if (!keepFormatting && !_replaceDescriptionsOnly)
                ApplyFormat(target, range.Format);

            int written = 0;
            for (int x = 0; x < range.Height; x++)
            {
                for (int y = 0; y < range.Width; y++)
                {
                    var cell = range[x, y];
                    if (cell == null || cell.IsEmpty || cell.Value == null)
                        continue;
                    var isFormula = cell.IsFormula || !cell.IsValue;
                    if (_replaceDescriptionsOnly && !(isFormula && cell.Value.StartsWith(DescriptionFormula, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    target.Cells[x + 1, y + 1].Formula = isFormula ? "=" + cell.Value : cell.Value.Unquote();
                    written++;
                }
            }
            return written;
        }

        private static void ApplyFormat(Range target, RangeFormat format)
        {
            if (format == null)
                return;
            target.NumberFormat = format.NumberFormat ?? RangeFormat.GeneralNumberFormat;
            target.Font.Bold = format.Bold;
            target.HorizontalAlignment = (int)format.HorizontalAlignment;
            target.WrapText = format.WrapText;
            if (format.AutoFit)
                target.Columns.AutoFit();
        }
    }
}
