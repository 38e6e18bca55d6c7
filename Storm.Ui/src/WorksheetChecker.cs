using System;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    public class WorksheetChecker
    {
        // The Excel instance.
        private readonly Microsoft.Office.Interop.Excel.Application _application;

        public WorksheetChecker(Microsoft.Office.Interop.Excel.Application application)
        {
            this._application = application;
        }

        /// <summary>
        /// Determines whether this instance is editable.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is editable; otherwise, <c>false</c>.
        /// </returns>
        public bool IsEditable()
        {
            return this._application != null
                && !this.IsExcelInEditMode()
                && this.IsWorksheetWritable()
                && this.ActiveCellExists();
        }

        /// <summary>
        /// Determines whether Excel is in cell edit mode.
        /// </summary>
        /// <returns>
        /// True if Excel is in edit mode, False otherwise.
        /// </returns>
        private bool IsExcelInEditMode()
        {
            try
            {
                var cell = this._application.CommandBars["Worksheet Menu Bar"].FindControl(1, 18, Type.Missing, Type.Missing, true);
                if (cell != null && !cell.Enabled)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Determines whether this worksheet is writable.
        /// </summary>
        /// <returns>
        /// True if writable, False if not writable.
        /// </returns>
        private bool IsWorksheetWritable()
        {
            try
            {
                Worksheet activeSheet = this._application.ActiveSheet;
                if (activeSheet != null
                    && activeSheet.Type == XlSheetType.xlWorksheet)
                {
                    bool result = true; // writable if "check" is impossible
                    try
                    {
                        result = !activeSheet.ProtectContents;
                    }
                    catch
                    {
                    }

                    return result;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Determines whether this an active cell exists.
        /// </summary>
        /// <returns>
        /// True if an active cell exists, False if not.
        /// </returns>
        private bool ActiveCellExists()
        {
            try
            {
                if (this._application.ActiveCell != null)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
