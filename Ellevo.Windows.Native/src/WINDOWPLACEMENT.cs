using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>WINDOWPLACEMENT (winuser.h).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct WINDOWPLACEMENT
{
    public int length;
    public int flags;
    public SW showCmd;
    public POINT ptMinPosition;
    public POINT ptMaxPosition;
    public RECT rcNormalPosition;
}
