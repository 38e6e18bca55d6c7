/*
 * Fluent helpers on IRange. The With methods set or edit a property and return the same instance
 * so calls can be chained, and Swap exchanges two cells through the range's indexer.
 */
using System;

namespace Storm.Layout
{
    public static class RangeExtensions
    {
        public static void Swap(this IRange range, Point p1, Point p2)
        {
            var cell = range[p1.X, p1.Y];
            range[p1.X, p1.Y] = range[p2.X, p2.Y];
            range[p2.X, p2.Y] = cell;
        }

        public static T WithPosition<T>(this T range, Point position) where T : IRange
        {
            range.Position = position;
            return range;
        }

        public static T WithFormat<T>(this T range, RangeFormat format) where T : IRange
        {
            range.Format = format;
            return range;
        }

        /// <summary>
        /// Edits the existing Format object in place rather than replacing it.
        /// </summary>
        public static T WithFormat<T>(this T range, Action<RangeFormat> format) where T : IRange
        {
            format(range.Format);
            return range;
        }
    }
}
