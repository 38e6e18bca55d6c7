/*
 * A named group of slides read from a group XML element. FromXml takes the group's name attribute
 * and its first slides child. IsBugsOrSmallerEnhancementsGroup classifies a group element by its
 * name.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class SlideGroup
    {
        public const string GroupElementTag = "group";

        public const string NameAttribute = "name";

        public SlideGroup(
            string name,
            Slides slides)
        {
            ExceptionHelpers.ThrowIfNull(name, NameAttribute);
            ExceptionHelpers.ThrowIfNull(slides, nameof(slides));
            Name = name;
            Slides = slides;
        }

        public string Name { get; }

        public Slides Slides { get; }

        public static SlideGroup FromXml(XElement element)
        {
            ExceptionHelpers.ThrowIfNull(element, nameof(element));
            if (Slide.NameEquals(element, GroupElementTag))
            {
                // A missing name becomes an empty string, since the constructor rejects null.
                var name = XmlHelper.GetAttributeAsString(element, NameAttribute)
                    ?? string.Empty;

                var slidesElement = element.Elements().FirstOrDefault(e => Slide.NameEquals(e, Slides.SlidesElementTag));
                if (slidesElement != null)
                {
                    var slides = Windows.Controls.Data.Slides.FromXml(slidesElement);
                    if (slides != null)
                        return new SlideGroup(name, slides);
                }

                // A group without a slides child still yields a group, just with no slides.
                return new SlideGroup(name, new Slides(EmptyEnumerable<Slide>.Instance));
            }

            return null;
        }

        /// <summary>
        /// True only for an element named group whose name attribute contains fixes or smaller in
        /// any case. For example, name="Bug Fixes" gives true and name="Features" gives false.
        /// </summary>
        public static bool IsBugsOrSmallerEnhancementsGroup(
            XElement element)
        {
            if (!XmlHelper.HasAttribute(element, NameAttribute)
                || !Slide.NameEquals(element, GroupElementTag))
            {
                return false;
            }

            var attrValue = element.Attribute(NameAttribute).Value;
            return attrValue.IndexOf("fixes", StringComparison.OrdinalIgnoreCase) >= 0
                || attrValue.IndexOf("smaller", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
