using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>POINT (windef.h).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct POINT
{
    public int x;
    public int y;

    public POINT(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
