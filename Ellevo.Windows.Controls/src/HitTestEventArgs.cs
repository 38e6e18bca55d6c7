using System.Windows;
using System.Windows.Media;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// A non-client hit test of a <see cref="WindowEx"/>, routed to the element under the mouse.
    /// A handler that sets Handled decides the result.
    /// </summary>
    public abstract class HitTestEventArgs : RoutedEventArgs
    {
        protected HitTestEventArgs(RoutedEvent routedEvent, object source, Point screenCoordinate, HitTestValue hitTestResult)
            : base(routedEvent, source)
        {
            ScreenCoordinate = screenCoordinate;
            HitTestResult = hitTestResult;
        }

        /// <summary>The tested point, in screen pixels.</summary>
        public Point ScreenCoordinate { get; }

        public HitTestValue HitTestResult { get; set; }

        /// <summary>The tested point relative to <paramref name="relativeTo"/>.</summary>
        public Point GetPosition(Visual relativeTo) => relativeTo.PointFromScreen(ScreenCoordinate);
    }
}
