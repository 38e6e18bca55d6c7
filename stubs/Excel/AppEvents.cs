// Stand-in for the Excel object model: the application event interface AppEvents (as the add-in's EventSink implements it) and its delegates.
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public interface AppEvents
    {
        [DispId(1565)] void NewWorkbook(Workbook wb);
        [DispId(1558)] void SheetSelectionChange(object sh, Range target);
        [DispId(1559)] void SheetBeforeDoubleClick(object sh, Range target, ref bool cancel);
        [DispId(1560)] void SheetBeforeRightClick(object sh, Range target, ref bool cancel);
        [DispId(1561)] void SheetActivate(object sh);
        [DispId(1562)] void SheetDeactivate(object sh);
        [DispId(1563)] void SheetCalculate(object sh);
        [DispId(1564)] void SheetChange(object sh, Range target);
        [DispId(1567)] void WorkbookOpen(Workbook wb);
        [DispId(1568)] void WorkbookActivate(Workbook wb);
        [DispId(1569)] void WorkbookDeactivate(Workbook wb);
        [DispId(1570)] void WorkbookBeforeClose(Workbook wb, ref bool cancel);
        [DispId(1571)] void WorkbookBeforeSave(Workbook wb, bool saveAsUi, ref bool cancel);
        [DispId(1572)] void WorkbookBeforePrint(Workbook wb, ref bool cancel);
        [DispId(1573)] void WorkbookNewSheet(Workbook wb, object sheet);
        [DispId(1574)] void WorkbookAddinInstall(Workbook wb);
        [DispId(1575)] void WorkbookAddinUninstall(Workbook wb);
        [DispId(1554)] void WindowResize(Workbook wb, Window wn);
        [DispId(1556)] void WindowActivate(Workbook wb, Window wn);
        [DispId(1557)] void WindowDeactivate(Workbook wb, Window wn);
        [DispId(1854)] void SheetFollowHyperlink(object sh, Hyperlink target);
        [DispId(2157)] void SheetPivotTableUpdate(object sh, PivotTable target);
        [DispId(2160)] void WorkbookPivotTableCloseConnection(Workbook wb, PivotTable target);
        [DispId(2161)] void WorkbookPivotTableOpenConnection(Workbook wb, PivotTable target);
        [DispId(2289)] void WorkbookSync(Workbook wb, MsoSyncEventType syncEventType);
        [DispId(2290)] void WorkbookBeforeXmlImport(Workbook wb, XmlMap map, string url, bool isRefresh, ref bool cancel);
        [DispId(2291)] void WorkbookAfterXmlImport(Workbook wb, XmlMap map, bool isRefresh, XlXmlImportResult result);
        [DispId(2292)] void WorkbookBeforeXmlExport(Workbook wb, XmlMap map, string url, ref bool cancel);
        [DispId(2293)] void WorkbookAfterXmlExport(Workbook wb, XmlMap map, string url, XlXmlExportResult result);
        [DispId(2611)] void WorkbookRowsetComplete(Workbook wb, string description, string sheet, bool success);
        [DispId(2612)] void AfterCalculate();
    }

    public delegate void AppEvents_NewWorkbookEventHandler(Workbook wb);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object sh, Range target);
    public delegate void AppEvents_SheetBeforeDoubleClickEventHandler(object sh, Range target, ref bool cancel);
    public delegate void AppEvents_SheetBeforeRightClickEventHandler(object sh, Range target, ref bool cancel);
    public delegate void AppEvents_SheetActivateEventHandler(object sh);
    public delegate void AppEvents_SheetDeactivateEventHandler(object sh);
    public delegate void AppEvents_SheetCalculateEventHandler(object sh);
    public delegate void AppEvents_SheetChangeEventHandler(object sh, Range target);
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook wb);
    public delegate void AppEvents_WorkbookDeactivateEventHandler(Workbook wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook wb, ref bool cancel);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook wb, bool saveAsUi, ref bool cancel);
    public delegate void AppEvents_WorkbookBeforePrintEventHandler(Workbook wb, ref bool cancel);
    public delegate void AppEvents_WorkbookNewSheetEventHandler(Workbook wb, object sheet);
    public delegate void AppEvents_WorkbookAddinInstallEventHandler(Workbook wb);
    public delegate void AppEvents_WorkbookAddinUninstallEventHandler(Workbook wb);
    public delegate void AppEvents_WindowResizeEventHandler(Workbook wb, Window wn);
    public delegate void AppEvents_WindowActivateEventHandler(Workbook wb, Window wn);
    public delegate void AppEvents_WindowDeactivateEventHandler(Workbook wb, Window wn);
    public delegate void AppEvents_SheetFollowHyperlinkEventHandler(object sh, Hyperlink target);
    public delegate void AppEvents_SheetPivotTableUpdateEventHandler(object sh, PivotTable target);
    public delegate void AppEvents_WorkbookPivotTableCloseConnectionEventHandler(Workbook wb, PivotTable target);
    public delegate void AppEvents_WorkbookPivotTableOpenConnectionEventHandler(Workbook wb, PivotTable target);
    public delegate void AppEvents_WorkbookSyncEventHandler(Workbook wb, MsoSyncEventType syncEventType);
    public delegate void AppEvents_WorkbookBeforeXmlImportEventHandler(Workbook wb, XmlMap map, string url, bool isRefresh, ref bool cancel);
    public delegate void AppEvents_WorkbookAfterXmlImportEventHandler(Workbook wb, XmlMap map, bool isRefresh, XlXmlImportResult result);
    public delegate void AppEvents_WorkbookBeforeXmlExportEventHandler(Workbook wb, XmlMap map, string url, ref bool cancel);
    public delegate void AppEvents_WorkbookAfterXmlExportEventHandler(Workbook wb, XmlMap map, string url, XlXmlExportResult result);
    public delegate void AppEvents_WorkbookRowsetCompleteEventHandler(Workbook wb, string description, string sheet, bool success);
    public delegate void AppEvents_AfterCalculateEventHandler();
}
