/*
 * Runs the update from its command-line arguments, in order: the uninstaller executable, the
 * uninstaller's argument string, and the package path. It first adds a log-file trace listener. It
 * then asks every running spreadsheet process to close, waits for each, and stops without
 * uninstalling anything if any process is still running. Otherwise it resolves the package path,
 * shows the updater window modally, and tries to delete the package once the window closes.
 * Exceptions in this sequence are logged and not rethrown, so the process ends normally either
 * way.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using Ellevo.CrashReporting;

namespace Storm
{
    public class Installer
    {
        /// <summary>
        /// The WPF window created below requires the main thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Tracing is set up first so the argument check below is already logged. If the log
            // folder cannot be created, no file listener is added.
            SetupLogFileTracing();
            Trace.TraceInformation($"Started at ${DateTime.Now:G}");
            Trace.TraceInformation($"Arguments with {string.Join(", ", args)}");
            if (args.Length < 3)
            {
                Trace.TraceError("Missing path to msi... Exiting.");
                return;
            }
            // Extra arguments beyond the third are ignored. The uninstaller argument string is
            // later passed on exactly as given.
            var msiFilePath = args[2];
            
            var uninstaller = args[0];
            var uninstallerArgs = args[1];

            try
            {
                Trace.TraceInformation("Tring to close all Excel instances.");
                var excelProcesses = Process.GetProcessesByName("EXCEL");
                foreach (var excelProc in excelProcesses)
                {
                    if (!excelProc.HasExited)
                    {
                        Trace.TraceInformation($"Trying to close process pid={excelProc.Id} main window handle = {excelProc.MainWindowHandle}");
                        // A false return is only logged and the wait below still runs, so a
                        // process with no main window uses up the full timeout.
                        if (!excelProc.CloseMainWindow())
                        {
                            Trace.TraceWarning("Failed to send close signal to excel with pid=" + excelProc.Id);
                        }
                        // Each process gets up to 30 000 ms, so three open instances can hold the
                        // update for up to 90 seconds.
                        if (!excelProc.WaitForExit(30 * 1000))
                        {
                            Trace.TraceWarning($"Process with pid={excelProc.Id} did not finish in 5 seconds.");
                        }
                    }
                }
                // The process list is queried again rather than reusing the old array, so an
                // instance started during the waits also blocks the update.
                excelProcesses = Process.GetProcessesByName("EXCEL");
                if (excelProcesses.Length > 0)
                {
                    Trace.TraceError($"{excelProcesses.Length} instances of excel still running ... Unable to run the installer.");
                    return;
                }

                // Path.Combine returns the second part unchanged when it is rooted. For example,
                // "C:\pkg\new.msi" stays as it is, while "new.msi" becomes "<executable
                // folder>\new.msi".
                var fullpath = Path.Combine(Path.GetDirectoryName(typeof(Installer).Assembly.Location), msiFilePath);
                ShowUpdaterWindow(uninstaller, uninstallerArgs, fullpath);
                // The existence check and the delete use the same resolved path that was given to
                // the window.
                if (File.Exists(fullpath))
                {
                    try
                    {
                        // A failed delete is caught here so it is logged as a delete error rather
                        // than as a failed execution.
                        File.Delete(fullpath);
                        Trace.TraceInformation("Removed msi file at " + fullpath);
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError($"Unable to delete msi at {fullpath}{Environment.NewLine}{e}");
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError($"Failed execution - {e}.");
            }
        }

        /// <summary>
        /// The window (a WPF type) is made in a method of its own, so that Main runs where WPF is absent.
        /// </summary>
        private static void ShowUpdaterWindow(string uninstaller, string uninstallerArgs, string fullpath)
        {
            var win = new UpdaterWindow(uninstaller, uninstallerArgs);
            win.MSIFilePath = fullpath;
            // ShowDialog blocks until the window closes. The window's constructor has already
            // started the uninstaller, and the installer runs while the window is open, so
            // deletion happens only after both finish.
            win.ShowDialog();
        }

        /// <summary>
        /// In lpdwSize, the caller passes the buffer size in characters, and on success it receives
        /// the number of characters written.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryFullProcessImageName(
            [In] IntPtr hProcess,
            [In] uint dwFlags,
            [Out] StringBuilder lpExeName,
            [In, Out] ref uint lpdwSize);

        /// <summary>
        /// Creates a new log file under the roaming application-data folder. The file is named from
        /// the local start time and its UTC offset.
        /// </summary>
        private static void SetupLogFileTracing()
        {
            var logsfolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraveTia", "Logs");
            try
            {
                if (!Directory.Exists(logsfolder))
                {
                    Directory.CreateDirectory(logsfolder);
                }
            }
            catch (Exception ex)
            {
                CrashReporter.TraceException("Error trying to ensure Log output directory:\n ", ex);
                return;
            }

            var now = DateTimeOffset.Now;
            var offset = now.Offset;
            // TimeSpan formatting drops the sign, so the sign is added by hand. An offset of
            // -05:00 gives "(-0500)", and +01:00 gives "(0100)".
            var timeZoneFormat = offset < TimeSpan.Zero ? $"(-{offset:hhmm})" : $"({offset:hhmm})";
            var logfilepath = Path.Combine(logsfolder, $"Storm.Updater_{now:yyyyMMdd-HHmmss-fff}_UTC{timeZoneFormat}.log");
            var logfile = new TextWriterTraceListener(new StreamWriter(logfilepath, false, Encoding.UTF8, 4096));
            // The writer is never flushed or closed explicitly, so AutoFlush writes every trace to
            // disk immediately.
            Trace.AutoFlush = true;
            Trace.Listeners.Add(logfile);
        }
        
        /// <summary>
        /// Returns a process's executable path. It first tries MainModule, which throws when the
        /// process cannot be inspected this way, then falls back to QueryFullProcessImageName. It
        /// returns null if both fail.
        /// </summary>
        private static string GetModuleName(Process process)
        {
            try
            {
                return process.MainModule.FileName;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Unable to get the path directly from process module.");
                Trace.WriteLine(ex.ToString());
            }

            // If n direct path success, try to get the image name of the process.
            try
            {
                var imageName = GetMainModuleFileName(process, 1024);
                if (imageName != null)
                {
                    return imageName;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Unable to get the path through the GetMainModuleFileName method.");
                Trace.WriteLine(ex.ToString());
            }

            Trace.TraceError("Failed to obtain module file path.");
            return null;
        }

        /// <summary>
        /// Returns the full image path, or null when the call reports failure. A dwFlags value of 0
        /// asks for a Win32-style path. Reading process.Handle can throw if the process cannot be
        /// opened.
        /// </summary>
        public static string GetMainModuleFileName(Process process, int bufferCapacity = 1024)
        {
            var fileNameBuilder = new StringBuilder(bufferCapacity);
            uint bufferLength = (uint)fileNameBuilder.Capacity + 1;
            return QueryFullProcessImageName(process.Handle, 0, fileNameBuilder, ref bufferLength) ?
                fileNameBuilder.ToString() :
                null;
        }
    }
}
