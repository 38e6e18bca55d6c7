/*
 * Converts between WPF geometry types and the native integer structs; conversions to native
 * truncate toward zero, so 1.9 becomes 1 and -1.9 becomes -1.
 */
using System;
using System.Windows;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    public static class NativeConversions
    {
        public static MARGINS ToMARGINS(Thickness thickness) => new MARGINS((int) thickness.Left, (int) thickness.Top, (int) thickness.Right, (int) thickness.Bottom);
        /// <summary>
        /// Negative native widths or heights are clamped to zero because a WPF Rect throws on a
        /// negative size.
        /// </summary>
        public static Rect ToRect(this RECT rect) => new System.Windows.Rect(rect.X, rect.Y, Math.Max(0, rect.Width), Math.Max(0, rect.Height));
        /// <summary>
        /// The native struct receives the right and bottom edges, not the width and height.
        /// </summary>
        public static RECT ToRECT(this System.Windows.Rect rect) => new RECT((int)rect.X, (int)rect.Y, (int)rect.Right, (int)rect.Bottom);
        public static POINT ToPOINT(this System.Windows.Point point) => new POINT((int) point.X, (int) point.Y);
        public static System.Windows.Point ToPoint(this POINT point) => new System.Windows.Point(point.x, point.y);
        public static POINT ToPOINT(this System.Windows.Size point) => new POINT((int) point.Width, (int) point.Height);
        public static System.Windows.Size ToSize(this POINT point) => new System.Windows.Size(point.x, point.y);
    }
}
