using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Ellevo.Presentation;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    public sealed class MonitorInfo
    {
        public Rect Monitor { get; private set; }
        public Rect WorkArea { get; private set; }

        public MonitorInfo(Rect monitor, Rect workArea)
        {
            Monitor = monitor;
            WorkArea = workArea;
        }
    }
    
    /// <summary>
    /// Contains methods that wrap static WPF classes to simplify usage.
    /// </summary>
    internal sealed class Win32WindowWrapper : System.Windows.Forms.IWin32Window
    {
        private readonly WindowInteropHelper _helper;

        public Win32WindowWrapper(Window window)
        {
            _helper = new WindowInteropHelper(window ?? throw new System.ArgumentNullException(nameof(window)));
        }
        
        public nint Handle => _helper.Handle;
        public nint Owner => _helper.Owner;
    }
    
    /// <summary>
    /// Contains native helper methods to interact with user32.dll etc.
    /// </summary>
    public static class NativeHelpers
    {
        
        public static Point MousePosition
        {
            get
            {
                // https://msdn.microsoft.com/en-us/library/windows/desktop/dd144938(v=vs.85).aspx
                // POINT is in device pixel units.
                POINT point = new POINT();
                if (NativeMethods.GetCursorPos(out point))
                    return point.ToPoint();
                return new Point();
            }
            set
            {
                NativeMethods.SetCursorPos((int) value.X, (int) value.Y);
            }
        }

        public static void ClipMouseCursor(UIElement boundaryElement)
        {
            if (boundaryElement == null)
                NativeMethods.UnclipCursor();
            else
            {
                var size = boundaryElement.RenderSize;
                var rect = new System.Windows.Rect(
                    boundaryElement.PointToScreen(new System.Windows.Point(0, 0)),
                    boundaryElement.PointToScreen(new System.Windows.Point(size.Width, size.Height)));
                RECT nrect = rect.ToRECT();
                NativeMethods.ClipCursor(ref nrect);
            }
        }

        /// <summary>
        /// Retrieves the monitor this HWND is currently in.
        /// </summary>
        public static MonitorInfo MonitorFromVisual(Visual visual)
        {
            var source = PresentationSource.FromVisual(visual) as HwndSource;
            if (source != null && source.Handle != System.IntPtr.Zero)
            {
                // https://msdn.microsoft.com/en-us/library/windows/desktop/dd145064(v=vs.85).aspx
                var monitor = NativeMethods.MonitorFromWindow(source.Handle, (uint) MonitorFlags.MONITOR_DEFAULTTONEAREST);
                if (monitor != System.IntPtr.Zero)
                {
                    var monitorInfo = NativeMethods.GetMonitorInfo(monitor);
                    return new MonitorInfo(monitorInfo.rcMonitor.ToRect(), monitorInfo.rcWork.ToRect());
                }
            }
            return null;
        }
        
        /// <summary>
        /// Retrieves the monitor this rectangle is currently mostly in.
        /// </summary>
        public static MonitorInfo MonitorFromRect(RECT rect)
        {
            // https://msdn.microsoft.com/en-us/library/windows/desktop/dd145062(v=vs.85).aspx
            var monitor = NativeMethods.MonitorFromRect(ref rect, (uint) MonitorFlags.MONITOR_DEFAULTTONEAREST);
            if (monitor != System.IntPtr.Zero)
            {
                var monitorInfo = NativeMethods.GetMonitorInfo(monitor);
                return new MonitorInfo(monitorInfo.rcMonitor.ToRect(), monitorInfo.rcWork.ToRect());
            }

            return null;
        }

        /// <summary>
        ///     Attempts to bring the target window, and its owner window if it exists, 
        ///     on top of the window z-order.
        /// </summary>
        /// <param name="activate">
        ///     <c>true</c> to force set the target window, and its owner window if it exists,
        ///     as foreground.
        /// </param>
        public static void BringWindowToTop(Window window, bool activate = true)
        {
            Window ownerWindow = window.Owner;
            if (ownerWindow != null)
            {
                // Prevents the newly opened window from popping behind its owner window.
                BringWindowToTop(ownerWindow, activate);
                if (activate) ownerWindow.Activate();
            }
            
            var handle = new WindowInteropHelper(window).Handle;
            if (handle != System.IntPtr.Zero)
                NativeMethods.BringWindowToTop(handle);
            if (activate) window.Activate();
        }
        
        /// <summary>
        ///     Forces the window to the top of the z-order and optionally sets it as foreground.
        ///     This does not check for owner windows to remain on top of.
        /// </summary>
        public static void BringWindowToTopForced(System.IntPtr windowHandle, bool activate = true)
        {
            uint flags = (uint) (/* do not resize or reposition */ SetWindowPosFlags.SWP_NOSIZE 
                | SetWindowPosFlags.SWP_NOMOVE | /* show the window */ SetWindowPosFlags.SWP_SHOWWINDOW 
                | (activate ? 0 : SetWindowPosFlags.SWP_NOACTIVATE) /* activate window or not*/);
            
            // Set the window to the very top of the z-order (topmost) and leave it there.
            NativeMethods.SetWindowPos(windowHandle, HWND.TOPMOST, 0, 0, 0, 0, flags);
            // Revert the window to the normal level of the z-order (notopmost) while keeping it at the top of the z-order.
            NativeMethods.SetWindowPos(windowHandle, HWND.NOTOPMOST, 0, 0, 0, 0, flags);
        }

        public static void BringWindowToTopForced(Window window, bool activate = true)
        {
            var windowHandle = new WindowInteropHelper(window).Handle;
            if (windowHandle != System.IntPtr.Zero)
                BringWindowToTopForced(windowHandle, activate);
        }

        /// <summary>
        ///     Forces the window to the bottom of the z-order without activating it.
        /// </summary>
        public static void BringWindowToBelowActive(System.IntPtr windowHandle)
        {
            uint flags = (uint) (/* do not resize or reposition */ SetWindowPosFlags.SWP_NOSIZE 
                | SetWindowPosFlags.SWP_NOMOVE | SetWindowPosFlags.SWP_NOACTIVATE | SetWindowPosFlags.SWP_SHOWWINDOW);
            
            NativeMethods.SetWindowPos(windowHandle, HWND.BOTTOM, 0, 0, 0, 0, flags);
        }
        
        public static void BringWindowToBelowActive(Window window)
        {
            var windowHandle = new WindowInteropHelper(window).Handle;
            if (windowHandle != System.IntPtr.Zero)
                BringWindowToBelowActive(windowHandle);
        }
    }
}
