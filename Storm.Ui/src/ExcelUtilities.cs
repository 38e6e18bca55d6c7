using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    /// <summary>
    /// Helpers over the Excel object model: enumeration of books, sheets, rows and charts, search and evaluation.
    /// </summary>
    public static class ExcelUtilities
    {
        /// <summary>
        /// Largest row height Excel accepts, in points.
        /// </summary>
        public const double MaxRowHeight = 409;

        /// <summary>
        /// Parses one cell's text; false ends the aggregation.
        /// </summary>
        public delegate bool CellParser<T>(string text, out T result);

        public static Range FirstCell(this Range range)
        {
            return range.Cells[1, 1];
        }

        public static Range LastCell(this Range range)
        {
            return range.Cells[range.Rows.Count, range.Columns.Count];
        }

        public static IEnumerable<Workbook> GetWorkbooks(Application application)
        {
            return application.WorkbooksEx();
        }

        public static IEnumerable<Workbook> WorkbooksEx(this Application application)
        {
            return application.Workbooks.Cast<Workbook>().ToList();
        }

        public static IEnumerable<Worksheet> WorksheetsEx(this Workbook workbook)
        {
            return workbook.Worksheets.OfType<Worksheet>().ToList();
        }

        public static IEnumerable<Range> EnumerateRows(this Range range)
        {
            return range.Rows.Cast<Range>().ToList();
        }

        public static IEnumerable<Range> EnumerateColumns(this Range range)
        {
            return range.Columns.Cast<Range>().ToList();
        }

        public static IEnumerable<Range> EnumerateCells(this Range range)
        {
            return range.Cells.Cast<Range>().ToList();
        }

        public static IEnumerable<Range> RowsEx(this Range range)
        {
            return range.EnumerateRows();
        }

        public static IEnumerable<Range> ColumnsEx(this Range range)
        {
            return range.EnumerateColumns();
        }

        public static IEnumerable<Range> GetNonBlankCells(this Range range)
        {
            return range.Cells.Cast<Range>()
                .Where(cell => cell.Value2 != null && !(cell.Value2 is string text && text.Length == 0) || cell.HasFormula == true)
                .ToList();
        }

        public static IEnumerable<ChartObject> GetChartObjects(this Worksheet sheet)
        {
            var charts = new List<ChartObject>();
            foreach (ChartObject chart in sheet.ChartObjects())
                charts.Add(chart);
            return charts;
        }

        public static void ActivateEx(this Worksheet sheet)
        {
            ((Workbook)sheet.Parent).Activate();
            sheet.Activate();
        }

        /// <summary>
        /// Reads the zoom of the window that shows the sheet (the sheet is activated first).
        /// </summary>
        public static bool TryGetZoom(this Worksheet sheet, out double zoom)
        {
            zoom = 100;
            try
            {
                sheet.ActivateEx();
                zoom = Convert.ToDouble(sheet.Application.ActiveWindow.Zoom);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool TrySetZoom(this Worksheet sheet, double zoom)
        {
            try
            {
                sheet.ActivateEx();
                sheet.Application.ActiveWindow.Zoom = zoom;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The range moved by <paramref name="count"/> cells in the given direction.
        /// </summary>
        public static Range Next(this Range range, XlDirection direction, int count)
        {
            switch (direction)
            {
                case XlDirection.xlDown: return range.Offset[count, 0];
                case XlDirection.xlUp: return range.Offset[-count, 0];
                case XlDirection.xlToRight: return range.Offset[0, count];
                default: return range.Offset[0, -count];
            }
        }

        public static Range Next(this Range range, XlInsertShiftDirection direction, int count)
        {
            return range.Next(direction == XlInsertShiftDirection.xlShiftDown ? XlDirection.xlDown : XlDirection.xlToRight, count);
        }

        /// <summary>
        /// Deletes <paramref name="rows"/> by <paramref name="columns"/> cells from this cell on, shifting the rest.
        /// </summary>
        public static void DeleteRange(this Range firstCell, int rows, int columns, XlDeleteShiftDirection direction)
        {
            if (rows <= 0 || columns <= 0) return;
            firstCell.Resize[rows, columns].Delete(direction);
        }

        /// <summary>
        /// Adds a comment to the cell; an existing comment is replaced when <paramref name="overwrite"/> is set, else kept.
        /// </summary>
        public static void AddComment(Range cell, string text, bool overwrite)
        {
            if (cell.Comment != null)
            {
                if (!overwrite) return;
                cell.Comment.Delete();
            }
            cell.AddComment(text);
        }

        /// <summary>
        /// Evaluates an expression (a formula's argument) on the sheet.
        /// </summary>
        public static object Evaluate(string expression, Worksheet sheet)
        {
            return sheet.Evaluate(expression);
        }

        /// <summary>
        /// The cells whose formula contains the pattern (Excel wildcards: * and ?), optionally filtered.
        /// </summary>
        public static IEnumerable<Range> FindAllCells(this Worksheet sheet, string pattern, Predicate<Range> filter = null)
        {
            return sheet.UsedRange.FindAllCells(pattern, filter);
        }

        public static IEnumerable<Range> FindAllCells(this Range range, string pattern, Predicate<Range> filter = null)
        {
            var regex = new Regex(Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", "."), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return range.Cells.Cast<Range>()
                .Where(cell => cell.Formula is string formula && formula.Length > 0 && regex.IsMatch(formula))
                .Where(cell => filter == null || filter(cell))
                .ToList();
        }

        /// <summary>
        /// What <paramref name="selector"/> makes of each cell of the sheet whose formula contains <paramref name="formulaPart"/> and passes the filter.
        /// </summary>
        public static IEnumerable<T> Transform<T>(this Worksheet sheet, string formulaPart, Func<Range, T> selector, Predicate<Range> filter = null)
        {
            return sheet.FindAllCells("*" + formulaPart + "*", filter).Select(selector);
        }

        public static double EnsureValidExcelHeight(double height)
        {
            return Math.Max(0, Math.Min(MaxRowHeight, height));
        }

        /// <summary>
        /// Walks from <paramref name="start"/> down (<paramref name="vertical"/>) or right, reading each cell's value
        /// (<paramref name="values"/>) or formula, and aggregates what <paramref name="parser"/> accepts; the first cell it
        /// refuses ends the walk.
        /// </summary>
        public static TAccumulate AggregateExcelValues<TAccumulate, T>(Range start, bool vertical, bool values, TAccumulate seed,
            CellParser<T> parser, Func<TAccumulate, T, TAccumulate> aggregate)
        {
            var result = seed;
            var cell = start;
            while (true)
            {
                object content = values ? cell.Value : cell.Formula;
                var text = Convert.ToString(content, CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(text) || !parser(text, out var item))
                    return result;
                result = aggregate(result, item);
                cell = vertical ? cell.Offset[1, 0] : cell.Offset[0, 1];
            }
        }

        /// <summary>
        /// The arguments of a call to <paramref name="functionName"/> in the formula (quotes removed), or null when the
        /// formula is no such call.
        /// </summary>
        public static string[] GetParamsFromFormula(string functionName, string formula)
        {
            var match = Regex.Match(formula ?? string.Empty, @"^=\s*(?:[^(]*!)?" + Regex.Escape(functionName.TrimEnd('(')) + @"\s*\((.*)\)\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success) return null;

            var parameters = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            bool quoted = false;
            foreach (var c in match.Groups[1].Value)
            {
                if (c == '"') quoted = !quoted;
                else if (!quoted && c == '(') depth++;
                else if (!quoted && c == ')') depth--;
                else if (!quoted && depth == 0 && c == ',')
                {
                    parameters.Add(Unquote(current.ToString()));
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            parameters.Add(Unquote(current.ToString()));
            return parameters.ToArray();
        }

        private static string Unquote(string parameter)
        {
            parameter = parameter.Trim();
            return parameter.Length >= 2 && parameter[0] == '"' && parameter[parameter.Length - 1] == '"'
                ? parameter.Substring(1, parameter.Length - 2).Replace("\"\"", "\"")
                : parameter;
        }
    }
}
