using System;
using System.Windows;
using System.Windows.Input;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    public static class HitTestValueHelpers
    {
        public static readonly DependencyProperty NcHitTestValueProperty =
            DependencyProperty.RegisterAttached("NcHitTestValue",
                typeof(HitTestValue?), typeof(HitTestValueHelpers),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.Inherits));
        
        public static bool IsBorder(this HitTestValue value, System.Windows.Controls.Dock border)
        {
            switch (border)
            {
                case System.Windows.Controls.Dock.Left:
                    return value == HitTestValue.HTLEFT
                        || value == HitTestValue.HTTOPLEFT
                        || value == HitTestValue.HTBOTTOMLEFT;
                case System.Windows.Controls.Dock.Top:
                    return value >= HitTestValue.HTTOP 
                        && value <= HitTestValue.HTTOPRIGHT;
                case System.Windows.Controls.Dock.Right:
                    return value == HitTestValue.HTRIGHT
                        || value == HitTestValue.HTTOPRIGHT
                        || value == HitTestValue.HTBOTTOMRIGHT;
                case System.Windows.Controls.Dock.Bottom:
                    return value >= HitTestValue.HTBOTTOM 
                        && value <= HitTestValue.HTBOTTOMRIGHT;
                default:
                    return false;
            }
        }
 
        /// <summary>
        /// Determines whether the supplied point is located within the specified
        /// padded area, and if so, which area.
        /// </summary>
        /// <param name="point">The point being tested, in WPF units.</param>
        /// <param name="padding">The padding area, in WPF units.</param>
        /// <param name="size">The total size of the item being tested
        ///     (padded area + content area), in WPF units.</param>
        /// <param name="cornerSize">The size of the area reserved for resizing corners, in pixels.</param>
        /// <param name="fallbackValue">The value to return when the hit test result is HTNOWHERE.</param>
        public static HitTestValue GetBorderFromPoint(Point point,
            Thickness padding, Size size, double? cornerSize = null, HitTestValue? fallbackValue = null)
            => GetBorderFromPoint(point, padding, size.Width, size.Height, cornerSize, fallbackValue);
        
        /// <summary>
        /// Determines whether the supplied point is located within the specified
        /// padded area, and if so, which area.
        /// </summary>
        /// <param name="point">The point being tested, in WPF units.</param>
        /// <param name="padding">The padding area, in WPF units.</param>
        /// <param name="totalWidth">The total width of the item being tested
        ///     (padded area + content area), in WPF units.</param>
        /// <param name="totalHeight">The total height of the item being tested
        ///     (padded area + content area), in WPF units.</param>
        /// <param name="cornerSize">The size of the area reserved for resizing corners, in pixels.</param>
        /// <param name="fallbackValue">The value to return when the hit test result is HTNOWHERE.</param>
        public static HitTestValue GetBorderFromPoint(Point point,
            Thickness padding, double totalWidth, double totalHeight, double? cornerSize = null, HitTestValue? fallbackValue = null)
        {
            // Determine whether the point occurs in a padded area
            bool includesLeft = point.X < padding.Left;
            bool includesTop = point.Y < padding.Top;
            bool includesRight = point.X >= totalWidth - padding.Right;
            bool includesBottom = point.Y >= totalHeight - padding.Bottom;
            
            if (cornerSize is var corner && corner.HasValue)
            {
                if (corner < 0)
                    throw new ArgumentOutOfRangeException(nameof(cornerSize), "cornerSize must be greater than zero.");
                if (includesLeft || includesRight)
                {
                    includesTop = point.Y < corner.Value;
                    includesBottom = point.Y >= (totalHeight - corner.Value);
                }
                else if (includesTop || includesBottom)
                {
                    includesLeft = point.X < corner.Value;
                    includesRight = point.X >= (totalWidth - corner.Value);
                }
            }
            
            // Compute the index of the item in the borderMapping; since the array
            // is a power of two, we can use a bitmask on the booleans to compute the
            // index without resorting to a long chain of if-statements.
            var borderMappingIndex =
                (includesLeft ? 1 : 0) |
                (includesTop ? 1 : 0) << 1 |
                (includesRight ? 1 : 0) << 2 |
                (includesBottom ? 1 : 0) << 3;

            var hitTestValue = NativeHitTestValueHelpers.BorderMapping[borderMappingIndex];

            return (hitTestValue != HitTestValue.HTNOWHERE) ? hitTestValue : fallbackValue ?? hitTestValue;
        }
        
        public static Cursor TryGetResizeCursor(this HitTestValue value)
        {
            if (NativeHitTestValueHelpers.IsBorder(value))
            {
                switch (value)
                {
                    case HitTestValue.HTLEFT:
                    case HitTestValue.HTRIGHT:
                        return Cursors.SizeWE;
                    case HitTestValue.HTBOTTOM:
                    case HitTestValue.HTTOP:
                        return Cursors.SizeNS;
                    case HitTestValue.HTBOTTOMRIGHT:
                    case HitTestValue.HTTOPLEFT:
                        return Cursors.SizeNWSE;
                    case HitTestValue.HTTOPRIGHT:
                    case HitTestValue.HTBOTTOMLEFT:
                        return Cursors.SizeNESW;
                }
            }
            return null;
        }

        public static HitTestValue? GetNcHitTestValue(DependencyObject obj)
            => obj.GetValue(NcHitTestValueProperty) as HitTestValue?;
        public static void SetNcHitTestValue(DependencyObject obj, HitTestValue? value)
            => obj.SetValue(NcHitTestValueProperty, value);
    }
}
