// Stand-in for the Excel object model: the enums of Microsoft.Office.Interop.Excel that the add-in names.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlReferenceStyle { xlA1, xlR1C1 }
    public enum XlApplicationInternational { xlYearCode, xlMonthCode, xlDayCode, xlDateSeparator, xl4DigitYears, xlMonthLeadingZero, xlDayLeadingZero, xlDateOrder, xl24HourClock, xlHourCode, xlMinuteCode, xlSecondCode, xlTimeLeadingZero, xlTimeSeparator }
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }
    public enum XlCellType { xlCellTypeLastCell }
    public enum XlDirection { xlDown, xlToLeft, xlToRight, xlUp }
    public enum XlInsertShiftDirection { xlShiftDown, xlShiftToRight }
    public enum XlDeleteShiftDirection { xlShiftUp, xlShiftToLeft }
    public enum XlInsertFormatOrigin { xlFormatFromLeftOrAbove, xlFormatFromRightOrBelow }
    public enum XlPasteType { xlPasteAll, xlPasteValues, xlPasteFormats, xlPasteValuesAndNumberFormats }
    public enum XlPasteSpecialOperation { xlPasteSpecialOperationNone }
    public enum XlCutCopyMode { xlCopy = 1, xlCut = 2 }
    public enum XlLinkType { xlLinkTypeExcelLinks }
    public enum XlSaveAsAccessMode { xlNoChange }
    public enum XlSheetVisibility { xlSheetVisible, xlSheetHidden }
    public enum XlSheetType { xlWorksheet }
    public enum XlChartType { xlLine, xlStockHLC, xlStockOHLC, xlStockVHLC, xlStockVOHLC }
    public enum XlDisplayBlanksAs { xlNotPlotted, xlZero, xlInterpolated }
    public enum XlAxisType { xlCategory, xlValue }
    public enum XlAxisGroup { xlPrimary, xlSecondary }
    public enum XlCategoryType { xlCategoryScale, xlTimeScale, xlAutomaticScale }
    public enum XlRowCol { xlColumns, xlRows }
    public enum XlRgbColor { rgbRed = 0x0000FF, rgbGreen = 0x008000, rgbBlue = 0xFF0000, rgbYellow = 0x00FFFF, rgbOlive = 0x008080, rgbPurple = 0x800080 }
    public enum XlLineStyle { xlContinuous, xlLineStyleNone }
    public enum XlBorderWeight { xlThin, xlMedium }
    public enum XlHAlign { xlHAlignRight = -4152, xlHAlignCenter = -4108, xlHAlignGeneral = 1 }
    public enum XlVAlign { xlVAlignCenter = -4108, xlVAlignBottom = -4107 }
    public enum XlColorIndex { xlColorIndexNone }
    public enum XlListObjectSourceType { xlSrcRange }
    public enum XlYesNoGuess { xlGuess, xlYes, xlNo }
    public enum XlXmlImportResult { xlXmlImportSuccess }
    public enum XlXmlExportResult { xlXmlExportSuccess }
}
