/*
 * Computes two version flags once at type initialization: major version 6 or higher counts as
 * Vista, and version 6.1 or higher as Windows 7.
 */
using System;

namespace Ellevo.Windows.Native;

public static class WinVersion
{
    static WinVersion() {
        Version ver = Environment.OSVersion.Version;

        IsVistaOrNewer = (ver.Major >= 6);
        IsWindows7OrNewer = (ver >= new Version(6, 1));
    }

    public static bool IsVistaOrNewer
    {
        get;
        private set;
    }

    public static bool IsWindows7OrNewer
    {
        get;
        private set;
    }
}
