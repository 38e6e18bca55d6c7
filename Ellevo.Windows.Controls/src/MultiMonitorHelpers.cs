using System;
using System.Windows;
using System.Windows.Interop;
using Ellevo.Presentation;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    public static class MultiMonitorHelpers
    {
        static Rect ToRect(this System.Drawing.Rectangle rect) => new Rect(rect.X, rect.Y, rect.Width, rect.Height);

        /// <summary>
        /// Ensures that the given <paramref name="rect"/> is visible in any of the available screens.
        /// If not, moves the rect to the nearest screen.
        /// </summary>
        /// <seealso cref="EnsureWorkAreaVisibleRect"/>
        public static Rect EnsureWorkAreaVisibleRect(Rect rect, double? minWidthIntersect = null, double? minHeightIntersect = null)
        {
            var screens = System.Windows.Forms.Screen.AllScreens;
            Rect? closerRect = null;

            foreach (var screen in screens)
            {
                var wa = screen.WorkingArea.ToRect();

                var intersect = RectHelpers.IntersectWith(wa, rect);

                var defaultIntersect = PixelConverter.SerializedToPhysical(40, 40);

                if (intersect.Width >= ( minWidthIntersect ?? defaultIntersect.Width) 
                    && intersect.Height >= ( minHeightIntersect ?? defaultIntersect.Height))
                    return rect;
                
                if (!closerRect.HasValue)
                    closerRect = wa;
                else
                    closerRect = RectHelpers.GetCloserRect(rect, closerRect.Value, wa);
            }

            // if there's no closest screen, pick the first one (unlikely to happen)
            return RectHelpers.FitWithin(rect, closerRect ?? System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.ToRect(), false);
        }

        /// <summary>
        /// Translate coordinates from control space to screen space, then move the rect if the screen
        /// edge passes over a taskbar or monitor boundary.
        /// </summary>
        public static Rect GetWorkAreaAdjustedPositionInPhysicalUnits(Rect rect)
        {
            var offset = NativeMethods.GetSystemWorkArea();
            rect.Offset(offset.X, offset.Y);
            return EnsureWorkAreaVisibleRect(rect);
        }

        public static void SetWindowState(this Window window, WindowState state)
        {
            // Maximize will be performed after the window position has been fixed
            if (state == WindowState.Maximized)
                window.Dispatcher.BeginInvoke(new Action(() => window.WindowState = WindowState.Maximized)); 
            else
            {
                window.WindowState = state;
            }
        }
    }
}
