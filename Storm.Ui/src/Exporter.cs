/*
 * Exposes a workbook export entry point to COM callers. It turns its flags into ExportSettings and
 * hands the copying to WorkbookCloningMachine.
 */
using System;
using System.Runtime.InteropServices;
using Application = Microsoft.Office.Interop.Excel.Application;
using System.Collections.Immutable;
using Storm.Ui.Export;
using Excel = Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    /// <summary>
    /// AutoDual with a fixed Guid gives COM clients a dual interface under a stable class identity.
    /// </summary>
    [ComVisible(true)]
    [Guid("BAC54401-FD2F-498E-8391-60F87CED4E2B")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Exporter
    {
        public void Export(Excel.Workbook originalWorkbook, string destinationPath, bool openAfterExport = true, bool entireWorkbook = true, bool removeStormFormulasOnly = false)
        {
            // BreakLinks is set to true for every export, and callers have no parameter to change
            // it.
            var settings = new ExportSettings
            {
                SavePath = destinationPath,
                OpenAfterExport = openAfterExport,
                BreakLinks = true,
                RemoveStormFormulasOnly = removeStormFormulasOnly
            };
            // When false, only the sheet active at call time is cloned.
            if (entireWorkbook)
            {
                WorkbookCloningMachine.Clone(originalWorkbook, settings);
            }
            else
            {
                WorkbookCloningMachine.Clone(originalWorkbook.ActiveSheet, settings);
                return;
            }
        }
    }
}
