// Stand-in for the system's browser: a page the add-in opens (Process.Start of its URL with UseShellExecute, which on Linux runs
// the first xdg-open on the PATH) is printed by the host as "browser: URL".
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ExcelHost
{
    internal static class Browser
    {
        /// <summary>Puts a folder holding an xdg-open that prints its argument first on the host's PATH (Linux only).</summary>
        [ModuleInitializer]
        internal static void Install()
        {
            if (!OperatingSystem.IsLinux())
                return;

            var folder = Path.Combine(Path.GetTempPath(), "ExcelHost-browser");
            Directory.CreateDirectory(folder);
            var script = Path.Combine(folder, "xdg-open");
            // Written beside and moved over: hosts that start together do not run a half-written file.
            var written = script + "." + Environment.ProcessId;
            File.WriteAllText(written, "#!/bin/sh\necho \"browser: $1\"\n");
            File.SetUnixFileMode(written, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.Move(written, script, overwrite: true);
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }
    }
}
