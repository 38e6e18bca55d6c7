/*
 * Adds a "Reference Dates" worksheet to the workbook and writes pairs of labelled start and end
 * date formulas into it, returning references to those cells that include the sheet name. The
 * sheet is created on the first insert, placed after the last original sheet, and reused after
 * that. Each call appends a block below the previous one by advancing a shared row counter.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Linq;

namespace Storm.Ui.VeldeliaConversion
{
    internal class DatesSheetManager
    {
        private readonly ICachedBook _cachedBook;
        private Worksheet _worksheet;
        /// <summary>
        /// The counter is incremented before each write, so the first heading lands in row 3 and
        /// each call takes three more rows.
        /// </summary>
        private int _currentRow = 2;

        public DatesSheetManager(ICachedBook cachedBook)
        {
            _cachedBook = cachedBook;
        }

        private void InitDatesSheet()
        {
            Worksheet next = _cachedBook.WorkBook.Sheets.Add(After: _cachedBook.OriginalSheets.Last().Worksheet);
            _worksheet = next;
            _worksheet.Name = "Reference Dates";
        }

        private Worksheet GetWorksheet()
        {
            if (_worksheet == null)
            {
                InitDatesSheet();
            }

            return _worksheet;
        }

        public (string fromCell, string toCell) InsertHistoryReferences(CellPointer gdmTable, string fromFormula, string toFormula)
        {
            Worksheet sheet = GetWorksheet();
            sheet.Cells[++_currentRow, 1].Value = $"History ({gdmTable.Sheet.Worksheet.Name} - {gdmTable.ExcelPosition})";
            sheet.Cells[_currentRow, 1].Font.Bold = true;
            sheet.Cells[++_currentRow, 1].Value = "From Range:";
            sheet.Cells[_currentRow, 1].HorizontalAlignment = XlHAlign.xlHAlignRight;
            sheet.Cells[_currentRow, 2].Formula = fromFormula;
            sheet.Cells[_currentRow, 2].NumberFormat = System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortDatePattern;
            var fromCell = $"{AuxTools.GetExcelColumnName(2)}{_currentRow}";
            // The sheet name is quoted because "Reference Dates" contains a space, which an
            // unquoted reference would not accept.
            var fromRef = "'" + sheet.Name + "'!" + fromCell;
            sheet.Cells[++_currentRow, 1].Value = "To Range:";
            sheet.Cells[_currentRow, 1].HorizontalAlignment = XlHAlign.xlHAlignRight;
            // The "#&FROM&#" placeholder becomes the plain from-cell address, such as B4, which
            // resolves because both cells are on this sheet.
            sheet.Cells[_currentRow, 2].Formula = toFormula.Replace("#&FROM&#", fromCell);
            sheet.Cells[_currentRow, 2].NumberFormat = System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortDatePattern;
            var toCell = $"{AuxTools.GetExcelColumnName(2)}{_currentRow}";
            var toRef = $"'{sheet.Name}'!{toCell}";

            sheet.Columns[1].AutoFit();
            sheet.Columns[2].AutoFit();

            return (fromRef, toRef);
        }
    }
}
