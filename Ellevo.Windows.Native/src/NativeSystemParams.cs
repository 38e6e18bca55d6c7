using System;

namespace Ellevo.Windows.Native;

/// <summary>The system DPI, read once from the screen DC.</summary>
public static class NativeSystemParams
{
    private const int LOGPIXELSX = 88;
    private const int LOGPIXELSY = 90;
    private const int BaseDpi = 96;

    static NativeSystemParams()
    {
        nint hdc = NativeMethods.GetDC(IntPtr.Zero);
        try
        {
            SystemDpiX = NativeMethods.GetDeviceCaps(hdc, LOGPIXELSX);
            SystemDpiY = NativeMethods.GetDeviceCaps(hdc, LOGPIXELSY);
        }
        finally
        {
            NativeMethods.ReleaseDC(IntPtr.Zero, hdc);
        }
    }

    public static int SystemDpiX { get; }

    public static int SystemDpiY { get; }

    public static bool IsBaseSystemDpi => SystemDpiX == BaseDpi && SystemDpiY == BaseDpi;
}
