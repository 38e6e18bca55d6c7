/*
 * Set operations on rectangular Excel ranges that lie on one worksheet, done through the Excel
 * Application object. Intersect and Union hand the work straight to Excel. Difference splits the
 * first range into up to four rectangular strips around the overlap, then joins them back with
 * Union. Each public method first passes its arguments through VerifyArgs. AreaRange holds
 * inclusive, 1-based cell bounds and turns them into a Range on a given sheet.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;

namespace Storm.Ui
{
    /// <summary>
    /// Provides useful methods for performing common Excel range operations.
    /// </summary>
    internal static class ExcelRangeOperations
    {
        /// <summary>
        /// Calculates the intersection of two Excel ranges.
        /// </summary>
        /// <returns><code>true</code> if the ranges intersect, otherwise <code>false</code>.</returns>
        public static bool Intersect(Application app, Microsoft.Office.Interop.Excel.Range first, Microsoft.Office.Interop.Excel.Range second, out Microsoft.Office.Interop.Excel.Range intersection)
        {
            VerifyArgs(app, first, second);
            // Excel returns null for ranges with no common cell, so the null test below is how
            // overlap is detected.
            intersection = app.Intersect(first, second);
            return (intersection != null);
        }

        /// <summary>
        /// Returns the union of two Excel ranges.
        /// </summary>
        public static Microsoft.Office.Interop.Excel.Range Union(Application app, Microsoft.Office.Interop.Excel.Range first, Microsoft.Office.Interop.Excel.Range second)
        {
            VerifyArgs(app, first, second);
            return app.Union(first, second);
        }

        /// <summary>
        /// Returns the difference (logical exculsion) between two Excel ranges.
        /// </summary>
        /// <returns>The difference between the ranges, or null if nothing of the first range remains.</returns>
        public static Microsoft.Office.Interop.Excel.Range Difference(Application app, Microsoft.Office.Interop.Excel.Range first, Microsoft.Office.Interop.Excel.Range second)
        {
            VerifyArgs(app, first, second);

            // Ranges with multiple areas are not supported.
            if (first.Areas.Count != second.Areas.Count || first.Areas.Count != 1)
            {
                ExceptionHelpers.ThrowArgument("Ranges with multiple areas not supported.");
            }

            // Now we compute the set of ranges that should:
            // (1) lie wholly within the first range, and
            // (2) exclude all cells of the second range.

            // Verify that the ranges overlap at all.
            if (app.Intersect(first, second) == null)
            {
                // No overlap. Easy, use the entire first range.
                return first;
            }

            // Ok define the ranges that should remain then.
            int currentRow = first.Row;
            // Bounds are inclusive. For example, a first range of A1:D4 gives rows 1 to 4 and
            // columns 1 to 4.
            int currentRowTo = currentRow + first.Rows.Count - 1;
            int currentColumn = first.Column;
            int currentColumnTo = currentColumn + first.Columns.Count - 1;

            int targetRow = second.Row;
            int targetRowTo = targetRow + second.Rows.Count - 1;
            int targetColumn = second.Column;
            int targetColumnTo = targetColumn + second.Columns.Count - 1;

            // Four strips may be needed. For first A1:D4 and second B2:C3 they are A1:A4 on the
            // left, B1:C1 on top, B4:C4 below and D1:D4 on the right, which together form the ring
            // around the hole.
            var ranges = new List<AreaRange>(4);

            if (currentColumn < targetColumn)
            {
                ranges.Add(new AreaRange(
                    currentRow, currentRowTo, currentColumn, targetColumn - 1));
            }

            // The top and bottom strips use only the columns shared by both ranges, so they don't
            // overlap the full-height left and right strips.
            if (currentRow < targetRow)
            {
                ranges.Add(new AreaRange(
                    currentRow, targetRow - 1, Math.Max(targetColumn, currentColumn), Math.Min(targetColumnTo, currentColumnTo)));
            }

            if (currentRowTo > targetRowTo)
            {
                ranges.Add(new AreaRange(
                    targetRowTo + 1, currentRowTo, Math.Max(targetColumn, currentColumn), Math.Min(targetColumnTo, currentColumnTo)));
            }

            if (currentColumnTo > targetColumnTo)
            {
                ranges.Add(new AreaRange(
                    currentRow, currentRowTo, targetColumnTo + 1, currentColumnTo));
            }

            // No strips means the second range covers all of the first, so the result is null.
            using (var enumerator = ranges.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    return null;
                }

                var ws = first.Worksheet;
                Microsoft.Office.Interop.Excel.Range result = enumerator.Current.ToRange(ws);

                while (enumerator.MoveNext())
                {
                    Microsoft.Office.Interop.Excel.Range area = enumerator.Current.ToRange(ws);
                    // Strips are joined one at a time because Union takes two ranges per call.
                    result = app.Union(result, area);
                }

                return result;
            }
        }

        private static void VerifyArgs(Application app, Microsoft.Office.Interop.Excel.Range first, Microsoft.Office.Interop.Excel.Range second)
        {
            ExceptionHelpers.ThrowIfNull(app, nameof(app));
            ExceptionHelpers.ThrowIfNull(first, nameof(first));
            ExceptionHelpers.ThrowIfNull(second, nameof(second));

            // Worksheets are matched by Name, and a mismatch raises an argument exception.
            if (first.Worksheet.Name != second.Worksheet.Name)
            {
                ExceptionHelpers.ThrowArgument("This operation does not make sense for ranges that are not on the same sheet.");
            }
        }

        /// <summary>
        /// An inclusive block of cells with 1-based row and column bounds, checked when it is
        /// created.
        /// </summary>
        readonly struct AreaRange
        {
            readonly int RowFrom;
            readonly int RowTo;
            readonly int ColumnFrom;
            readonly int ColumnTo;

            public AreaRange(int rowFrom, int rowTo, int columnFrom, int columnTo)
            {
                // The checks reject a start below 1 and an end before its start, so a built strip
                // always covers at least one cell.
                if (rowFrom < 1)
                {
                    ExceptionHelpers.ThrowArgumentOutOfRange(nameof(rowFrom), "Invalid row value, must be > 0.");
                }
                if (columnFrom < 1)
                {
                    ExceptionHelpers.ThrowArgumentOutOfRange(nameof(columnFrom), "Invalid column value, must be > 0.");
                }
                if (rowTo < rowFrom)
                {
                    ExceptionHelpers.ThrowArgumentOutOfRange(nameof(rowTo));
                }
                if (columnTo < columnFrom)
                {
                    ExceptionHelpers.ThrowArgumentOutOfRange(nameof(columnTo));
                }

                RowFrom = rowFrom;
                RowTo = rowTo;
                ColumnFrom = columnFrom;
                ColumnTo = columnTo;
            }

            public Microsoft.Office.Interop.Excel.Range ToRange(Worksheet ws)
            {
                // The range is built from its top-left and bottom-right cells on the given sheet.
                return ws.Range[ws.Cells[RowFrom, ColumnFrom], ws.Cells[RowTo, ColumnTo]];
            }
        }
    }
}
