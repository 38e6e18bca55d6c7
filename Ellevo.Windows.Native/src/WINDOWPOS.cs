using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>WINDOWPOS (winuser.h), the lParam of WM_WINDOWPOSCHANGING/CHANGED.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct WINDOWPOS
{
    public nint hwnd;
    public nint hwndInsertAfter;
    public int x;
    public int y;
    public int cx;
    public int cy;
    public int flags;
}
