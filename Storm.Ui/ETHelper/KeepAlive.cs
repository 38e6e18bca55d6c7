using System;
using System.Diagnostics;
using System.IO;

namespace Storm.Ui
{
    /// <summary>
    /// The restart helper. The add-in starts it with <c>/RESTART &lt;pid&gt; "&lt;credentials file&gt;" "&lt;workbook&gt;"</c> after
    /// marking every workbook saved: it closes that Excel, deletes the credentials file when one is named, and starts Excel
    /// again with the workbook.
    /// </summary>
    public static class KeepAlive
    {
        private const int __closeTimeout = 30000;

        public static int Main(string[] args)
        {
            if (args.Length < 2 || !string.Equals(args[0], "/RESTART", StringComparison.OrdinalIgnoreCase) || !int.TryParse(args[1], out var processId))
            {
                Trace.TraceError("Expected: /RESTART <process id> \"<credentials file>\" \"<workbook>\"");
                return 1;
            }

            var credentialsPath = args.Length > 2 ? args[2] : null;
            var workbookPath = args.Length > 3 ? args[3] : null;
            try
            {
                using (var excel = Process.GetProcessById(processId))
                {
                    if (!excel.CloseMainWindow() || !excel.WaitForExit(__closeTimeout))
                        excel.Kill();
                    excel.WaitForExit();
                }

                if (!string.IsNullOrEmpty(credentialsPath) && File.Exists(credentialsPath))
                    File.Delete(credentialsPath);

                var arguments = string.IsNullOrEmpty(workbookPath) ? string.Empty : $"\"{workbookPath}\"";
                Process.Start(new ProcessStartInfo("excel.exe", arguments) { UseShellExecute = true });
                return 0;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Failed to restart Excel. " + ex);
                return 1;
            }
        }
    }
}
