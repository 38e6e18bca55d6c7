using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>MONITORINFO (winuser.h).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MONITORINFO
{
    public int cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public int dwFlags;
}
