namespace Ellevo.Windows.Native;

/// <summary>Window styles, monitor flags and theme attribute flags (winuser.h, uxtheme.h).</summary>
public static class NativeConstants
{
    public const int WS_MAXIMIZEBOX = 0x00010000;
    public const int WS_MINIMIZEBOX = 0x00020000;
    public const int WS_SIZEBOX = 0x00040000;
    public const int WS_SYSMENU = 0x00080000;
    public const int WS_VISIBLE = 0x10000000;

    public const uint MONITOR_DEFAULTTONULL = 0;
    public const uint MONITOR_DEFAULTTOPRIMARY = 1;
    public const uint MONITOR_DEFAULTTONEAREST = 2;

    public const uint WTNCA_NODRAWCAPTION = 0x00000001;
    public const uint WTNCA_NODRAWICON = 0x00000002;
    public const uint WTNCA_NOSYSMENU = 0x00000004;
    public const uint WTNCA_NOMIRRORHELP = 0x00000008;
}
