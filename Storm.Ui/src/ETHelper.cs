/*
 * Runs the file at the location of the assembly that defines KeepAlive as a separate process, with
 * or without arguments, and logs each attempt. Both public Start overloads build a
 * ProcessStartInfo and pass it to StartHelper, which reports the outcome as a bool instead of
 * throwing.
 */
using QuadeRex.Diagnostics;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Storm.Ui
{
    public static class ETHelper
    {
        private static readonly string __helperPath;

        private const string LogCategory = "ETHelper";

        static ETHelper()
        {
            var assembly = typeof(KeepAlive).Assembly;
            // Path.Combine with a single element returns it unchanged, so the helper path is
            // exactly the assembly's Location.
            __helperPath = Path.Combine(new[] { assembly.Location });
        }

        public static Boolean Start()
        {
            TraceExt.TraceInfo(LogCategory, "Trying to start...");
            return StartHelper(new ProcessStartInfo(__helperPath));
        }

        public static Boolean Start(String arguments)
        {
            TraceExt.TraceInfo(LogCategory, $"Trying to start with following arguments: {arguments}");
            return StartHelper(new ProcessStartInfo(__helperPath, arguments));
        }

        private static Boolean StartHelper(ProcessStartInfo psi)
        {
            try
            {
                // Checked on every call, so a missing file gives false with an error log rather
                // than an exception.
                if(!File.Exists(__helperPath))
                {
                    TraceExt.TraceError(LogCategory, $"Helper not found at {__helperPath}");
                    return false;

                }
                // Disposing the Process releases only this object's handle; the started process
                // keeps running.
                using (var process = new Process { StartInfo = psi })
                {
                    return process.Start();
                }
            }
            catch (Exception ex)
            {
                // Any failure from Start is logged and falls through to the false result.
                TraceExt.TraceError(LogCategory, "Failed to restart Excel. " + ex);
            }

            return false;
        }

    }
}
