namespace Ellevo.Windows.Native;

/// <summary>Special window handles for the hWndInsertAfter of SetWindowPos (winuser.h).</summary>
public static class HWND
{
    public static readonly nint TOP = 0;
    public static readonly nint BOTTOM = 1;
    public static readonly nint TOPMOST = -1;
    public static readonly nint NOTOPMOST = -2;
}
