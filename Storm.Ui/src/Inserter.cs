using System.Collections.Generic;
using System.Windows.Interop;
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    /// <summary>
    /// Runs the writes of an <see cref="InsertResult"/> with Excel's calculation held, behind a progress dialog when asked.
    /// </summary>
    internal static class Inserter
    {
        public static void Insert(Application application, InsertResult result, bool showProgress, string title, string message)
        {
            using (new CalculationDisabler(application, extraCaution: false, caller: title))
            {
                if (!showProgress)
                {
                    result.Execute();
                    return;
                }

                ShowProgress(application, result, title, message);
            }
        }

        /// <summary>
        /// The progress dialog, in a method of its own: the writes without it don't load WPF.
        /// </summary>
        private static void ShowProgress(Application application, InsertResult result, string title, string message)
        {
            var dialog = new OfficeInteropProgressDialog
            {
                Title = title,
                Text = message,
                Enumerator = Progress(result).GetEnumerator()
            };
            var owner = new WindowInteropHelper(dialog);
            owner.Owner = new System.IntPtr(application.Hwnd);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Runs the actions one by one, yielding the share done in percent.
        /// </summary>
        private static IEnumerable<double> Progress(InsertResult result)
        {
            int done = 0;
            foreach (var action in result.Actions)
            {
                done += action();
                yield return result.NumberOfCells == 0 ? 100 : 100.0 * done / result.NumberOfCells;
            }
        }
    }
}
