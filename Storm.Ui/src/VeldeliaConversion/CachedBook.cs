/*
 * Wraps an Excel workbook and caches its visible worksheets as CachedSheet objects, reporting
 * progress while they load. Load first gathers the visible worksheets, then creates and loads each
 * cached sheet in order, and assigns OriginalSheets only after every sheet is done, so
 * GetCachedSheet is meant to be called once Load has run. LoadAsync runs the same Load on a
 * thread-pool task.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Storm.Ui.VeldeliaConversion
{
    public class CachedBook : ICachedBook
    {
        public string Name { get; }
        public Workbook WorkBook { get; }

        public ICachedSheet[] OriginalSheets { get; set; }

        public ICachedSheet GetCachedSheet(string name)
        {
            // Names must match exactly and case-sensitively; the first match wins, and null comes
            // back when nothing matches.
            return OriginalSheets.FirstOrDefault(s => s.SheetName == name);
        }

        /// <summary>
        /// The cast always succeeds because the field is only ever created as a Progress.
        /// </summary>
        public Progress<(int SheetCount, int Progress, string currentSheet)> LoadingProgress => (Progress<(int SheetCount, int Progress, string currentSheet)>)_loadingProgress;
        private readonly IProgress<(int SheetCount, int Progress, string currentSheet)> _loadingProgress = new Progress<(int SheetCount, int Progress, string currentSheet)>();

        public CachedBook(Workbook workbook)
        {
            WorkBook = workbook;
            Name = workbook.Name;

        }

        public async Task LoadAsync()
        {
            await Task.Run(Load);
        }

        public void Load()
        {
            List<Worksheet> sheets = new List<Worksheet>();
            foreach (var sh in WorkBook.Sheets)
            {
                // Chart sheets and hidden sheets are skipped.
                if (sh is Worksheet sheet &&
                    sheet.Visible == XlSheetVisibility.xlSheetVisible)
                {
                    sheets.Add(sheet);

                }
            }

            List<ICachedSheet> cachedSheets = new List<ICachedSheet>();
            for (int i = 0; i < sheets.Count; i++)
            {
                var sheet = sheets[i];
                var cachedSheet = new CachedSheet(sheet, this);
                // Progress is reported before each sheet loads, with a zero-based index, so three
                // sheets report 0, 1 and 2, never 3.
                _loadingProgress.Report((sheets.Count, i, cachedSheet.SheetName));
                cachedSheet.LoadSheet();
                cachedSheets.Add(cachedSheet);
            }

            OriginalSheets = cachedSheets.ToArray();
        }

    }
}
