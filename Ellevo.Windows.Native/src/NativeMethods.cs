using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>user32/gdi32 functions, with wrappers that return the structs they fill.</summary>
public static class NativeMethods
{
    private const int SPI_GETWORKAREA = 0x0030;

    #region P/Invoke user32.dll, gdi32.dll

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, int uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ClipCursor(ref RECT lpRect);

    [DllImport("user32.dll", EntryPoint = "ClipCursor")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool _clipCursor(nint lpRect);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint hWnd, uint dwFlags);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromRect(ref RECT lprc, uint dwFlags);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool _getMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

    [DllImport("user32.dll", EntryPoint = "GetWindowPlacement", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool _getWindowPlacement(nint hWnd, ref WINDOWPLACEMENT lpwndpl);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(nint hWnd, ref RECT lpRect);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
    private static extern nint _getWindowLongPtr(nint hWnd, WindowLongParam nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
    private static extern int _getWindowLong(nint hWnd, WindowLongParam nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    private static extern nint _setWindowLongPtr(nint hWnd, WindowLongParam nIndex, nint dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    private static extern int _setWindowLong(nint hWnd, WindowLongParam nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    public static extern nint GetSystemMenu(nint hWnd, [MarshalAs(UnmanagedType.Bool)] bool bRevert);

    [DllImport("user32.dll")]
    public static extern int EnableMenuItem(nint hMenu, SC uIDEnableItem, MF uEnable);

    [DllImport("user32.dll")]
    public static extern uint TrackPopupMenuEx(nint hMenu, uint uFlags, int x, int y, nint hWnd, nint lptpm);

    [DllImport("user32.dll")]
    public static extern nint GetDCEx(nint hWnd, nint hrgnClip, DCX flags);

    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("user32.dll")]
    public static extern int FillRect(nint hDC, ref RECT lprc, nint hbr);

    [DllImport("gdi32.dll")]
    public static extern nint CreateSolidBrush(uint crColor);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(nint hObject);

    [DllImport("gdi32.dll")]
    public static extern int GetDeviceCaps(nint hdc, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool _systemParametersInfo(int uiAction, int uiParam, ref RECT pvParam, int fWinIni);

    #endregion // P/Invoke user32.dll, gdi32.dll

    public static bool UnclipCursor() => _clipCursor(IntPtr.Zero);

    public static MONITORINFO GetMonitorInfo(nint hMonitor)
    {
        var monitorInfo = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
        if (!_getMonitorInfo(hMonitor, ref monitorInfo))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return monitorInfo;
    }

    public static WINDOWPLACEMENT GetWindowPlacement(nint hWnd)
    {
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf(typeof(WINDOWPLACEMENT)) };
        if (!_getWindowPlacement(hWnd, ref placement))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return placement;
    }

    public static RECT GetWindowRect(nint hWnd)
    {
        var rect = new RECT();
        if (!GetWindowRect(hWnd, ref rect))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return rect;
    }

    /// <summary>GetWindowLongPtr is a macro over GetWindowLong in 32-bit user32.</summary>
    public static nint GetWindowLongPtr(nint hWnd, WindowLongParam nIndex)
        => IntPtr.Size == 8 ? _getWindowLongPtr(hWnd, nIndex) : _getWindowLong(hWnd, nIndex);

    public static nint SetWindowLongPtr(nint hWnd, WindowLongParam nIndex, nint dwNewLong)
        => IntPtr.Size == 8 ? _setWindowLongPtr(hWnd, nIndex, dwNewLong) : _setWindowLong(hWnd, nIndex, (int)dwNewLong);

    /// <summary>The work area of the primary monitor, in pixels.</summary>
    public static RECT GetSystemWorkArea()
    {
        var rect = new RECT();
        if (!_systemParametersInfo(SPI_GETWORKAREA, 0, ref rect, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return rect;
    }
}
