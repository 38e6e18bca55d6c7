using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>MARGINS (uxtheme.h), as DwmExtendFrameIntoClientArea takes it.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MARGINS
{
    public int cxLeftWidth;
    public int cxRightWidth;
    public int cyTopHeight;
    public int cyBottomHeight;

    public MARGINS(int left, int top, int right, int bottom)
    {
        cxLeftWidth = left;
        cyTopHeight = top;
        cxRightWidth = right;
        cyBottomHeight = bottom;
    }
}
