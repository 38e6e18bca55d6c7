using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>RECT (windef.h): left, top, right and bottom edges in pixels.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;

    public RECT(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public int X => Left;

    public int Y => Top;

    public int Width => Right - Left;

    public int Height => Bottom - Top;

    public void Offset(int dx, int dy)
    {
        Left += dx;
        Right += dx;
        Top += dy;
        Bottom += dy;
    }

    public bool Contains(POINT point) => point.x >= Left && point.x < Right && point.y >= Top && point.y < Bottom;
}
