/*
 * Read-only list of slides parsed from a slides XML element. FromXml sends each child by local
 * name to the image, bullets or split slide parser. It skips children with other names and any
 * that parse to null.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Windows.Controls.Data
{
    public partial class Slides
        : ReadOnlyCollection<Slide>
    {
        public const string SlidesElementTag = "slides";

        /// <summary>
        /// The sequence is copied into a new list, so the collection never sees later changes to
        /// it.
        /// </summary>
        public Slides(IEnumerable<Slide> slides) : base(slides.ToList()) { }

        /// <summary>
        /// dataReleaseId reaches only split slides, where it becomes their Id, with null turned
        /// into an empty string.
        /// </summary>
        public static Slides FromXml(XElement element, string dataReleaseId = null)
        {
            ExceptionHelpers.ThrowIfNull(element, nameof(element));
            if (Slide.NameEquals(element, SlidesElementTag))
            {
                var list = new List<Slide>();

                foreach (XElement childElement in element.Elements())
                {
                    Slide slide = null;
                    if (Slide.NameEquals(childElement, ImageSlide.ImageElementTag))
                        slide = ImageSlide.FromXml(childElement);
                    else if (Slide.NameEquals(childElement, BulletSlide.BulletsElementTag))
                        slide = BulletSlide.FromXml(childElement);
                    else if (Slide.NameEquals(childElement, SplitSlide.SplitSlideTag))
                        slide = SplitSlide.FromXml(childElement, dataReleaseId);

                    if (slide != null)
                        list.Add(slide);
                }

                return new Slides(list);
            }

            return null;
        }
    }
}
