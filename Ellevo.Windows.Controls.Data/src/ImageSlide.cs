/*
 * An image slide with headline and detail text, read from an image XML element. The picture itself
 * is fetched in the background by ImageSlideBase.
 */
using System;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Windows.Controls.Data
{
    public class ImageSlide : ImageSlideBase
    {
        public const string ImageElementTag = "image";

        public const string DetailElementTag = "detail";

        public const string SourceAttribute = "source";

        public ImageSlide(BitmapImage image, string headline, string detail)
            : base(image, headline) => Detail = detail;

        public ImageSlide(Uri imageUri, string headline, string detail)
            : base(imageUri, headline) => Detail = detail;

        public string Detail { get; }

        public static ImageSlide FromXml(XElement element)
        {
            ExceptionHelpers.ThrowIfNull(element, nameof(element));
            if (NameEquals(element, ImageElementTag))
            {
                var source = XmlHelper.GetAttributeAsString(element, SourceAttribute);

                var headline = TryGetChildValue(element, HeadlineElementTag);

                var detail = TryGetChildValue(element, DetailElementTag);

                // The source attribute must be an absolute URI string, because Uri(string) throws
                // on a relative one. A missing source passes null, which marks the slide Failed
                // without any download.
                return new ImageSlide(source != null ? new Uri(source) : null, headline, detail);
            }

            return null;
        }
    }
}
