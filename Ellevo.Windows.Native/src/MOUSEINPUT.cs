using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>MOUSEINPUT (winuser.h).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MOUSEINPUT
{
    public int dx;
    public int dy;
    public uint mouseData;
    public MOUSEEVENTF dwFlags;
    public uint time;
    public nint dwExtraInfo;
}
