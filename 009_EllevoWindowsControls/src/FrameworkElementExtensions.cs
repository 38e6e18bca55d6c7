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
    }
}
