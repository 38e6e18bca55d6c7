/*
 * Subscribes to the Excel application's AppEvents connection point and raises each incoming COM
 * event again as a .NET event that other code can subscribe to. The constructor registers the
 * instance with Excel through Advise. Dispose undoes that with Unadvise and releases the
 * connection point; until then Excel keeps calling into this object. Each handler raises its event
 * only when it has subscribers, and most workbook and window events are also suppressed when
 * IsEmbedded judges the workbook to be embedded or in place. Sheet-level events and AfterCalculate
 * are forwarded without that check, and every COM object argument is released with
 * ReleaseComObject once the handlers return.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices.ComTypes;

namespace Storm.Ui
{
    /// <summary>
    /// Note that we don't use the event args passed in since these are no longer valid (the references are released in the Invoke call, thus after the event
    /// handlers exit, accessing the event args passed in results in undefined behavior.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class EventSink : AppEvents, IDisposable
    {
        private const bool _disableEventsIfEmbedded = true;
        /// <summary>
        /// Connection point for the AppEvents interface, found in the constructor; Dispose needs it
        /// to Unadvise, then releases and clears it.
        /// </summary>
        private IConnectionPoint _connectionPoint;
        /// <summary>
        /// Cookie returned by Advise that identifies this sink's connection; it has to be passed
        /// back to Unadvise on the same connection point.
        /// </summary>
        private int _cookie;
        /// <summary>
        /// Set after teardown so a second Dispose call returns early instead of calling Unadvise on
        /// a null connection point.
        /// </summary>
        private bool _disposed;

        public event AppEvents_NewWorkbookEventHandler NewWorkbookEvent;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChangeEvent;
        public event AppEvents_SheetBeforeDoubleClickEventHandler SheetBeforeDoubleClickEvent;
        public event AppEvents_SheetBeforeRightClickEventHandler SheetBeforeRightClickEvent;
        public event AppEvents_SheetActivateEventHandler SheetActivateEvent;
        public event AppEvents_SheetDeactivateEventHandler SheetDeactivateEvent;
        public event AppEvents_SheetCalculateEventHandler SheetCalculateEvent;
        public event AppEvents_SheetChangeEventHandler SheetChangeEvent;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpenEvent;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivateEvent;
        public event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivateEvent;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeCloseEvent;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSaveEvent;
        public event AppEvents_WorkbookBeforePrintEventHandler WorkbookBeforePrintEvent;
        public event AppEvents_WorkbookNewSheetEventHandler WorkbookNewSheetEvent;
        public event AppEvents_WorkbookAddinInstallEventHandler WorkbookAddinInstallEvent;
        public event AppEvents_WorkbookAddinUninstallEventHandler WorkbookAddinUninstallEvent;
        public event AppEvents_WindowResizeEventHandler WindowResizeEvent;
        public event AppEvents_WindowActivateEventHandler WindowActivateEvent;
        public event AppEvents_WindowDeactivateEventHandler WindowDeactivateEvent;
        public event AppEvents_SheetFollowHyperlinkEventHandler SheetFollowHyperlinkEvent;
        public event AppEvents_SheetPivotTableUpdateEventHandler SheetPivotTableUpdateEvent;
        public event AppEvents_WorkbookPivotTableCloseConnectionEventHandler WorkbookPivotTableCloseConnectionEvent;
        public event AppEvents_WorkbookPivotTableOpenConnectionEventHandler WorkbookPivotTableOpenConnectionEvent;
        public event AppEvents_WorkbookSyncEventHandler WorkbookSyncEvent;
        public event AppEvents_WorkbookBeforeXmlImportEventHandler WorkbookBeforeXmlImportEvent;
        public event AppEvents_WorkbookAfterXmlImportEventHandler WorkbookAfterXmlImportEvent;
        public event AppEvents_WorkbookBeforeXmlExportEventHandler WorkbookBeforeXmlExportEvent;
        public event AppEvents_WorkbookAfterXmlExportEventHandler WorkbookAfterXmlExportEvent;
        public event AppEvents_WorkbookRowsetCompleteEventHandler WorkbookRowsetCompleteEvent;
        public event AppEvents_AfterCalculateEventHandler AfterCalculateEvent;

        /// <summary>
        /// Finds the connection point whose interface id is the GUID of AppEvents, then calls
        /// Advise with this instance so that Excel dispatches application events here. The
        /// application reference itself is not released by this class, so it stays owned by the
        /// caller.
        /// </summary>
        public EventSink(Application application)
        {
            var cpc = (IConnectionPointContainer)application;
            var iid = typeof(AppEvents).GUID;
            cpc.FindConnectionPoint(ref iid, out _connectionPoint);
            _connectionPoint.Advise(this, out _cookie);
        }

        /// <summary>
        /// Unadvise comes before the release because the cookie only has meaning to that connection
        /// point; once it has run, Excel stops delivering events to this instance.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _connectionPoint.Unadvise(_cookie);
            ComRelease(_connectionPoint);
            _connectionPoint = null;
            _disposed = true;
        }

        /// <summary>
        /// Each handler carries the dispatch id of the matching AppEvents member; keep these in
        /// step with that interface when adding or changing handlers.
        /// </summary>
        [DispId(1565)]
        public void NewWorkbook(Workbook wb)
        {
            // The embedded check runs only when someone is subscribed, so its COM property reads
            // are skipped otherwise.
            if (NewWorkbookEvent != null)
                if (!IsEmbedded(wb))
                    NewWorkbookEvent(wb);
            // Released whether or not the event was raised, so a subscriber that stored wb is left
            // holding a released wrapper afterwards.
            ComRelease(wb);
        }

        [DispId(1558)]
        public void SheetSelectionChange(object sh, Range target)
        {
            // No embedded check for sheet-level events; both the sheet and the range are passed on
            // and then released.
            if (SheetSelectionChangeEvent != null)
                SheetSelectionChangeEvent(sh, target);
            ComRelease(sh);
            ComRelease(target);
        }

        [DispId(1559)]
        public void SheetBeforeDoubleClick(object sh, Range target, ref bool cancel)
        {
            // cancel is passed by reference, so a subscriber that sets it to true sends that value
            // back to Excel, which then cancels its default double-click action.
            if (SheetBeforeDoubleClickEvent != null)
                SheetBeforeDoubleClickEvent(sh, target, ref cancel);
            ComRelease(sh);
            ComRelease(target);
        }

        [DispId(1560)]
        public void SheetBeforeRightClick(object sh, Range target, ref bool cancel)
        {
            // Same cancel pass-through as the double-click handler, applied to the right-click
            // action.
            if (SheetBeforeRightClickEvent != null)
                SheetBeforeRightClickEvent(sh, target, ref cancel);
            ComRelease(sh);
            ComRelease(target);
        }

        [DispId(1561)]
        public void SheetActivate(object sh)
        {
            if (SheetActivateEvent != null)
                SheetActivateEvent(sh);
            ComRelease(sh);
        }

        [DispId(1562)]
        public void SheetDeactivate(object sh)
        {
            if (SheetDeactivateEvent != null)
                SheetDeactivateEvent(sh);
            ComRelease(sh);
        }

        [DispId(1563)]
        public void SheetCalculate(object sh)
        {
            if (SheetCalculateEvent != null)
                SheetCalculateEvent(sh);
            ComRelease(sh);
        }

        [DispId(1564)]
        public void SheetChange(object sh, Range target)
        {
            if (SheetChangeEvent != null)
                SheetChangeEvent(sh, target);
            ComRelease(sh);
            ComRelease(target);
        }

        [DispId(1567)]
        public void WorkbookOpen(Workbook wb)
        {
            // An embedded workbook is still released here even though no event is raised for it.
            if (WorkbookOpenEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookOpenEvent(wb);
            ComRelease(wb);
        }

        [DispId(1568)]
        public void WorkbookActivate(Workbook wb)
        {
            if (WorkbookActivateEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookActivateEvent(wb);
            ComRelease(wb);
        }

        [DispId(1569)]
        public void WorkbookDeactivate(Workbook wb)
        {
            if (WorkbookDeactivateEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookDeactivateEvent(wb);
            ComRelease(wb);
        }

        [DispId(1570)]
        public void WorkbookBeforeClose(Workbook wb, ref bool cancel)
        {
            // When the workbook is judged embedded, no subscriber runs and cancel goes back to
            // Excel with the value Excel passed in.
            if (WorkbookBeforeCloseEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookBeforeCloseEvent(wb, ref cancel);
            ComRelease(wb);
        }

        [DispId(1571)]
        public void WorkbookBeforeSave(Workbook wb, bool saveAsUi, ref bool cancel)
        {
            // saveAsUi is passed by value; only cancel flows back to Excel.
            if (WorkbookBeforeSaveEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookBeforeSaveEvent(wb, saveAsUi, ref cancel);
            ComRelease(wb);
        }

        [DispId(1572)]
        public void WorkbookBeforePrint(Workbook wb, ref bool cancel)
        {
            if (WorkbookBeforePrintEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookBeforePrintEvent(wb, ref cancel);
            ComRelease(wb);
        }

        [DispId(1573)]
        public void WorkbookNewSheet(Workbook wb, object sheet)
        {
            // sheet is typed object because a new sheet can be a worksheet or a chart sheet; it is
            // released together with wb.
            if (WorkbookNewSheetEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookNewSheetEvent(wb, sheet);
            ComRelease(wb);
            ComRelease(sheet);
        }

        [DispId(1574)]
        public void WorkbookAddinInstall(Workbook wb)
        {
            if (WorkbookAddinInstallEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookAddinInstallEvent(wb);
            ComRelease(wb);
        }

        [DispId(1575)]
        public void WorkbookAddinUninstall(Workbook wb)
        {
            if (WorkbookAddinUninstallEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookAddinUninstallEvent(wb);
            ComRelease(wb);
        }

        [DispId(1554)]
        public void WindowResize(Workbook wb, Window wn)
        {
            // The embedded check looks at the workbook, not the window, and both are released
            // afterwards.
            if (WindowResizeEvent != null)
                if (!IsEmbedded(wb))
                    WindowResizeEvent(wb, wn);
            ComRelease(wb);
            ComRelease(wn);
        }

        [DispId(1556)]
        public void WindowActivate(Workbook wb, Window wn)
        {
            if (WindowActivateEvent != null)
                if (!IsEmbedded(wb))
                    WindowActivateEvent(wb, wn);
            ComRelease(wb);
            ComRelease(wn);
        }

        [DispId(1557)]
        public void WindowDeactivate(Workbook wb, Window wn)
        {
            if (WindowDeactivateEvent != null)
                if (!IsEmbedded(wb))
                    WindowDeactivateEvent(wb, wn);
            ComRelease(wb);
            ComRelease(wn);
        }

        [DispId(1854)]
        public void SheetFollowHyperlink(object sh, Hyperlink target)
        {
            if (SheetFollowHyperlinkEvent != null)
                SheetFollowHyperlinkEvent(sh, target);
            ComRelease(sh);
            ComRelease(target);
        }

        [DispId(2157)]
        public void SheetPivotTableUpdate(object sh, PivotTable target)
        {
            if (SheetPivotTableUpdateEvent != null)
                SheetPivotTableUpdateEvent(sh, target);
            ComRelease(sh);
            ComRelease(target);
        }

        [DispId(2160)]
        public void WorkbookPivotTableCloseConnection(Workbook wb, PivotTable target)
        {
            if (WorkbookPivotTableCloseConnectionEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookPivotTableCloseConnectionEvent(wb, target);
            ComRelease(wb);
            ComRelease(target);
        }

        [DispId(2161)]
        public void WorkbookPivotTableOpenConnection(Workbook wb, PivotTable target)
        {
            if (WorkbookPivotTableOpenConnectionEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookPivotTableOpenConnectionEvent(wb, target);
            ComRelease(wb);
            ComRelease(target);
        }

        [DispId(2289)]
        public void WorkbookSync(Workbook wb, MsoSyncEventType syncEventType)
        {
            // syncEventType is an enum value, so only wb needs releasing.
            if (WorkbookSyncEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookSyncEvent(wb, syncEventType);
            ComRelease(wb);
        }

        [DispId(2290)]
        public void WorkbookBeforeXmlImport(Workbook wb, XmlMap map, string url, bool isRefresh, ref bool cancel)
        {
            // url is a string and needs no release; map is released along with wb.
            if (WorkbookBeforeXmlImportEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookBeforeXmlImportEvent(wb, map, url, isRefresh, ref cancel);
            ComRelease(wb);
            ComRelease(map);
        }

        [DispId(2291)]
        public void WorkbookAfterXmlImport(Workbook wb, XmlMap map, bool isRefresh, XlXmlImportResult result)
        {
            if (WorkbookAfterXmlImportEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookAfterXmlImportEvent(wb, map, isRefresh, result);
            ComRelease(wb);
            ComRelease(map);
        }

        [DispId(2292)]
        public void WorkbookBeforeXmlExport(Workbook wb, XmlMap map, string url, ref bool cancel)
        {
            if (WorkbookBeforeXmlExportEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookBeforeXmlExportEvent(wb, map, url, ref cancel);
            ComRelease(wb);
            ComRelease(map);
        }

        [DispId(2293)]
        public void WorkbookAfterXmlExport(Workbook wb, XmlMap map, string url, XlXmlExportResult result)
        {
            if (WorkbookAfterXmlExportEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookAfterXmlExportEvent(wb, map, url, result);
            ComRelease(wb);
            ComRelease(map);
        }

        [DispId(2611)]
        public void WorkbookRowsetComplete(Workbook wb, string description, string sheet, bool success)
        {
            // description and sheet are strings, so wb is the only COM argument released.
            if (WorkbookRowsetCompleteEvent != null)
                if (!IsEmbedded(wb))
                    WorkbookRowsetCompleteEvent(wb, description, sheet, success);
            ComRelease(wb);
        }

        [DispId(2612)]
        public void AfterCalculate()
        {
            // Has no arguments, so there is nothing to release and no embedded check.
            if (AfterCalculateEvent != null)
                AfterCalculateEvent();
        }

        /// <summary>
        /// Decrements the runtime callable wrapper's reference count for obj. Any exception, for
        /// example when obj is not a COM object, is swallowed so that cleanup never throws back
        /// into Excel from an event handler.
        /// </summary>
        private void ComRelease(object obj)
        {
            try { Marshal.ReleaseComObject(obj); }
            catch { }
            finally { obj = null; }
        }

        /// <summary>
        /// Treats a workbook as embedded when it is open in place, when its lowercased name is
        /// exactly "object" or contains "workbook in" or "chart in", or when it has a non-null
        /// Container. The checks stop at the first match, so for a name such as "Chart in Report"
        /// Container is never read. Any exception while reading these properties yields false, and
        /// the event is then raised as for a normal workbook.
        /// </summary>
        private bool IsEmbedded(Workbook wb)
        {
            try
            {
                if (wb.IsInplace) return true;
                var name = wb.Name.ToLowerInvariant();
                if (name == "object") return true;
                if (name.Contains("workbook in")) return true;
                if (name.Contains("chart in")) return true;
                // Container is fetched only for the null test, so it is released before returning
                // true.
                var container = wb.Container;
                if (container != null)
                {
                    ComRelease(container);
                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
