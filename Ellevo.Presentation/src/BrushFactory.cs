using System.Windows.Media;

namespace Ellevo.Presentation
{
    public static class BrushFactory
    {
        /// <summary>
        /// Creates a frozen solid brush of the given color.
        /// </summary>
        public static SolidColorBrush Solid(this Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
