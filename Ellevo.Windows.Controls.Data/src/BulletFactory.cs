/*
 * Turns one bullet XML element into a displayable object for BulletSlide and SplitSlide. If the
 * element has child elements, its first child is loaded as a XAML object graph and wrapped in
 * FormattedBullet. Otherwise its text becomes a Bullet. In both cases an optional Style attribute
 * replaces the default style.
 */
using System.Linq;
using System.Xml.Linq;
using QuadeRex;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
    internal static class BulletFactory
    {
        public const string BulletElementTag = "bullet";

        public const string StyleAttributeTag = "Style";

        /// <summary>
        /// Returns null for any element not named bullet, ignoring case. If the XAML load throws,
        /// it returns a message string instead of a bullet, so callers can receive a Bullet, a
        /// FormattedBullet, a string or null.
        /// </summary>
        public static object CreateBulletFromXml(XElement bulletElement)
        {
            if (Slide.NameEquals(bulletElement, BulletElementTag))
            {
                var style = QuadeRex.XmlHelper.GetAttributeAsString(bulletElement, StyleAttributeTag);
                if (bulletElement.HasElements)
                    try
                    {
                        var firstChild = bulletElement.Elements().FirstOrDefault();
                        if (firstChild != null)
                        {
                            var xaml = firstChild.ToString(SaveOptions.DisableFormatting);
                            var content = XamlHelper.LoadObjectGraph(xaml);
                            return style != null ? new FormattedBullet(content, style) : new FormattedBullet(content);
                        }
                    }
                    catch
                    {
                        return "Unable to process: Malformed XAML.";
                    }

                return style != null ? new Bullet(bulletElement.Value, style) : new Bullet(bulletElement.Value);
            }

            return null;
        }
    }
}
