/*
 * Describes three Excel workbook formats by name, extension and description, gathers them into one
 * list, and checks a path's ending against that list to decide whether it names an Excel file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storm.Ui;

public record ExcelFileFormat(string Name, string Extension, string Description);

public static class ExcelFileFormats
{
  /// <summary>
  /// Returns false for null; otherwise compares the path's end to each listed extension ignoring
  /// case, so "Report.XLSB" matches.
  /// </summary>
  public static bool HasExcelExtension(string fullPath) =>
    fullPath != null && WorkbookFormats.Any(format =>
                                              fullPath.EndsWith(format.Extension,
                                                                StringComparison.OrdinalIgnoreCase));

  public static ExcelFileFormat Workbook = new(
    "Excel Workbook",
    "xlsx",
    "The default XML-based file format for Excel 2010 and Excel 2007. Cannot store Microsoft Visual Basic for Applications (VBA) macro code or Microsoft Office Excel 4.0 macro sheets (.xlm)."
  );

  public static ExcelFileFormat MacroEnabledWorkbook = new(
    "Excel Macro-Enabled Workbook (code)",
    "xlsm",
    "The XML-based and macro-enabled file format for Excel 2016, Excel 2013, Excel 2010, and Excel 2007. Stores VBA macro code or Excel 4.0 macro sheets (.xlm)."
  );

  public static ExcelFileFormat BinaryWorkbook = new(
    "Excel Binary Workbook",
    "xlsb",
    "The binary file format (BIFF12) for Excel 2010 and Excel 2007."
  );

  /// <summary>
  /// Static initializers run in text order, so this list must stay below the three fields it reads;
  /// it keeps the values they held at type initialization, and reassigning a field later does not
  /// change it.
  /// </summary>
  public static IReadOnlyList<ExcelFileFormat> WorkbookFormats { get; } = [
    Workbook,
    MacroEnabledWorkbook,
    BinaryWorkbook
  ];
}
