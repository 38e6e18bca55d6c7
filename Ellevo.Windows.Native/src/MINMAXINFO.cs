using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>MINMAXINFO (winuser.h), the lParam of WM_GETMINMAXINFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MINMAXINFO
{
    public POINT ptReserved;
    public POINT ptMaxSize;
    public POINT ptMaxPosition;
    public POINT ptMinTrackSize;
    public POINT ptMaxTrackSize;
}
