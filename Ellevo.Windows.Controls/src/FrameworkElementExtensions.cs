using System.Windows;

using QuadeRex;
using Ellevo.Presentation;


namespace Ellevo.Windows.Controls
{
    public static class FrameworkElementExtensions
    {
        public static Rect GetScreenRect(this FrameworkElement element)
        {
            var sizePix = element.GetSize();
            var posScrPix = element.PointToScreen(default(Point));

            return new Rect(posScrPix, PixelConverter.ToDevice(sizePix));
        }

        public static Size GetSize(this FrameworkElement element) => element.GetActualSize();

        public static Size GetActualSize(this FrameworkElement element) => new Size(element.ActualWidth, element.ActualHeight);

        public static void SetSize(this FrameworkElement element, Size size)
        {
            element.Width = size.Width;
            element.Height = size.Height;
        }

        /// <summary>The element's area at its own origin, at its actual size.</summary>
        public static Rect GetRect(this FrameworkElement element) => new Rect(element.GetActualSize());

        public static Rect GetRenderRect(this FrameworkElement element) => new Rect(element.RenderSize);

        /// <summary>Whether a point, relative to the element, lies within its actual size.</summary>
        public static bool ContainsPoint(this FrameworkElement element, Point point) => element.GetRect().Contains(point);

        /// <summary>The window's bounds in WPF units.</summary>
        public static Rect GetWindowActualRect(this Window window) => new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);

        /// <summary>Makes the element the focused element of its focus scope, without taking keyboard focus.</summary>
        public static void FocusInScope(this UIElement element)
            => System.Windows.Input.FocusManager.SetFocusedElement(System.Windows.Input.FocusManager.GetFocusScope(element), element);

        /// <returns>Whether a handler handled the event.</returns>
        public static bool RaiseRoutedEvent(this UIElement element, RoutedEventArgs args)
        {
            element.RaiseEvent(args);
            return args.Handled;
        }
    }
}
