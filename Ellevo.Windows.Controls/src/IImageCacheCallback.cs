using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ellevo.Windows.Controls
{
    /// <summary>Receives an image that <see cref="ImageCache"/> rendered on request.</summary>
    public interface IImageCacheCallback
    {
        void ImageRequestCallback(string imageName, Color color, BitmapSource bitmap);
    }
}
