using System;
using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>Desktop Window Manager functions (dwmapi.dll).</summary>
public static class Dwm
{
    /// <summary>DWMWINDOWATTRIBUTE.</summary>
    public enum WA
    {
        NCRENDERING_ENABLED = 1,
        NCRENDERING_POLICY = 2,
        TRANSITIONS_FORCEDISABLED = 3,
        ALLOW_NCPAINT = 4,
        CAPTION_BUTTON_BOUNDS = 5,
        NONCLIENT_RTL_LAYOUT = 6,
        FORCE_ICONIC_REPRESENTATION = 7,
        FLIP3D_POLICY = 8,
        EXTENDED_FRAME_BOUNDS = 9,
    }

    /// <summary>DWMNCRENDERINGPOLICY.</summary>
    public enum DwmNCRP
    {
        USEWINDOWSTYLE = 0,
        DISABLED = 1,
        ENABLED = 2,
    }

    /// <summary>UNSIGNED_RATIO.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UNSIGNED_RATIO
    {
        public uint uiNumerator;
        public uint uiDenominator;
    }

    /// <summary>DWM_TIMING_INFO (dwmapi.h packs it to 1 byte).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DWM_TIMING_INFO
    {
        public int cbSize;
        public UNSIGNED_RATIO rateRefresh;
        public ulong qpcRefreshPeriod;
        public UNSIGNED_RATIO rateCompose;
        public ulong qpcVBlank;
        public ulong cRefresh;
        public uint cDXRefresh;
        public ulong qpcCompose;
        public ulong cFrame;
        public uint cDXPresent;
        public ulong cRefreshFrame;
        public ulong cFrameSubmitted;
        public uint cDXPresentSubmitted;
        public ulong cFrameConfirmed;
        public uint cDXPresentConfirmed;
        public ulong cRefreshConfirmed;
        public uint cDXRefreshConfirmed;
        public ulong cFramesLate;
        public uint cFramesOutstanding;
        public ulong cFrameDisplayed;
        public ulong qpcFrameDisplayed;
        public ulong cRefreshFrameDisplayed;
        public ulong cFrameComplete;
        public ulong qpcFrameComplete;
        public ulong cFramePending;
        public ulong qpcFramePending;
        public ulong cFramesDisplayed;
        public ulong cFramesComplete;
        public ulong cFramesPending;
        public ulong cFramesAvailable;
        public ulong cFramesDropped;
        public ulong cFramesMissed;
        public ulong cRefreshNextDisplayed;
        public ulong cRefreshNextPresented;
        public ulong cRefreshesDisplayed;
        public ulong cRefreshesPresented;
        public ulong cRefreshStarted;
        public ulong cPixelsReceived;
        public ulong cPixelsDrawn;
        public ulong cBuffersEmpty;
    }

    #region P/Invoke dwmapi.dll

    [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled", PreserveSig = false)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool _isCompositionEnabled();

    [DllImport("dwmapi.dll", EntryPoint = "DwmDefWindowProc")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool _defWindowProc(nint hWnd, int msg, nint wParam, nint lParam, out nint plResult);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int _setWindowAttribute(nint hWnd, WA dwAttribute, ref int pvAttribute, int cbAttribute);

    [DllImport("dwmapi.dll", EntryPoint = "DwmGetCompositionTimingInfo")]
    private static extern int _getCompositionTimingInfo(nint hWnd, ref DWM_TIMING_INFO pTimingInfo);

    [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea")]
    private static extern int _extendFrameIntoClientArea(nint hWnd, ref MARGINS pMarInset);

    #endregion // P/Invoke dwmapi.dll

    public static bool IsCompositionSupported => WinVersion.IsVistaOrNewer;

    public static bool IsCompositionEnabled
    {
        get
        {
            if (!IsCompositionSupported)
                return false;
            try
            {
                return _isCompositionEnabled();
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool DefWindowProc(nint hWnd, int msg, nint wParam, nint lParam, out nint result)
        => _defWindowProc(hWnd, msg, wParam, lParam, out result);

    /// <returns>The HRESULT: 0 on success.</returns>
    public static int SetWindowAttribute(nint hWnd, WA attribute, ref int value, int size)
        => _setWindowAttribute(hWnd, attribute, ref value, size);

    /// <returns>The HRESULT: 0 on success.</returns>
    public static int ExtendFrameIntoClientArea(nint hWnd, ref MARGINS margins)
        => _extendFrameIntoClientArea(hWnd, ref margins);

    /// <returns>The timing information, or null while the window is not composed yet.</returns>
    public static DWM_TIMING_INFO? GetCompositionTimingInfo(nint hWnd)
    {
        var info = new DWM_TIMING_INFO { cbSize = Marshal.SizeOf(typeof(DWM_TIMING_INFO)) };
        return _getCompositionTimingInfo(hWnd, ref info) == 0 ? info : null;
    }
}
