/*
 * Writes missing mappings into a separate worksheet that sits after the book's last original
 * sheet, and creates that sheet the first time it is needed. InsertMissingMappings gets the sheet
 * through GetWorksheet and writes a header row while no data row exists yet. It then appends one
 * row per mapping, grouped in the order of the book's original sheets, and formats the written
 * block as a named table. The row cursor persists between calls, so each call appends below the
 * rows of earlier calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui.VeldeliaConversion;

internal class MissingMappingsSheetManager
{
    private readonly ICachedBook _cachedBook;
    /// <summary>
    /// Assigned only in InitMissingMappingsSheet; the null check in GetWorksheet relies on it
    /// starting out null.
    /// </summary>
    private Worksheet _worksheet = null!;

    private const int StartRow = 2;
    private const string TableName = "Missing Mappings";

    /// <summary>
    /// Last row written so far: the header sits at StartRow, so data rows begin one below it.
    /// </summary>
    private int _currentRow = StartRow;

    public MissingMappingsSheetManager(ICachedBook cachedBook)
    {
        _cachedBook = cachedBook;
    }

    private void InitMissingMappingsSheet()
    {
        try
        {
            // Inserts the new sheet directly after the last original sheet.
            _worksheet = _cachedBook.WorkBook.Sheets
                .Add(Missing.Value, _cachedBook.OriginalSheets.Last().Worksheet);
        }
        catch (Exception)
        {
            // If that insert throws, the sheet is added at the default position and then moved
            // after the last original sheet.
            _worksheet = _cachedBook.WorkBook.Sheets
                .Add();
            _worksheet.Move(Missing.Value, _cachedBook.OriginalSheets.Last().Worksheet);

        }
        _worksheet.Tab.ColorIndex = XlColorIndex.xlColorIndexNone;
        _worksheet.Name = TableName;
    }

    private Worksheet GetWorksheet()
    {
        if (_worksheet == null)
        {
            InitMissingMappingsSheet();
        }

        return _worksheet;
    }

    public void InsertMissingMappings(List<MissingMapping> missingMappings)
    {
        var worksheet = GetWorksheet();
        // The header is written while the cursor is still at StartRow, which holds on the first
        // call and after any earlier call that wrote no data rows.
        if (_currentRow == StartRow)
        {
            worksheet.Cells[_currentRow, 1].Value = "Sheet";
            worksheet.Cells[_currentRow, 2].Value = "Cell";
            worksheet.Cells[_currentRow, 3].Value = "Model";
        }

        foreach (var originalSheet in _cachedBook.OriginalSheets)
        {
            // Mappings are matched by sheet name, so a mapping whose sheet matches no original
            // sheet is never written.
            var currSheetMappings = missingMappings.Where(m => m.Cell.Sheet.SheetName == originalSheet.SheetName).ToList();
            if (currSheetMappings.Count == 0)
            {
                continue;
            }

            foreach (var missingMapping in currSheetMappings)
            {
                // The pre-increment moves the cursor before writing, so the first data row lands
                // on row 3, just below the header.
                worksheet.Cells[++_currentRow, 1].Value = originalSheet.Worksheet.Name;
                worksheet.Cells[_currentRow, 2].Value = missingMapping.Cell.ExcelPosition;
                worksheet.Cells[_currentRow, 3].Value = missingMapping.UriModel;
            }
        }

        var lastRow = _currentRow;
        // The range covers the header and every row written so far; for example, two mappings give
        // rows 2 to 4 in columns A to C.
        var tableRange = worksheet.Range[worksheet.Cells[StartRow, 1], worksheet.Cells[lastRow, 3]];
        worksheet.ListObjects.Add(XlListObjectSourceType.xlSrcRange, tableRange, Type.Missing,
            XlYesNoGuess.xlYes, Type.Missing).Name = TableName;

        var listObject = worksheet.ListObjects[TableName];
        try
        {
            listObject.TableStyle = "TableStyleMedium7";
        }
        catch (Exception)
        {
            // company template so that's not the table style we all want 
            // this avoids getting an error when the template is active 
        }

        worksheet.Columns[1].AutoFit();
        worksheet.Columns[2].AutoFit();
        worksheet.Columns[3].AutoFit();

        // Select the first visible worksheet
        foreach (Worksheet workSheet in _cachedBook.WorkBook.Sheets.Cast<Worksheet>().Where(workSheet => workSheet.Visible == XlSheetVisibility.xlSheetVisible))
        {
            // Selects only the first visible sheet in book order, then stops.
            workSheet.Select(Missing.Value);
            break;
        }
    }
}
