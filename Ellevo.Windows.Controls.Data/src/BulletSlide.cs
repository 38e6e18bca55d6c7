/*
 * A slide holding a headline and an ordered list of bullet objects. It is built directly or from a
 * bullets XML element whose children go through BulletFactory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Windows.Controls.Data
{
    public class BulletSlide
        : Slide
    {
        internal const string BulletsElementTag = "bullets";

        /// <summary>
        /// The bullets are copied into an array, so later changes to the source sequence are not
        /// seen. A null sequence yields an empty list.
        /// </summary>
        public BulletSlide(string headline, IEnumerable<object> bullets)
            : base(headline) => Bullets = (bullets != null ? bullets.ToArray() : null) ?? EmptyArray<object>.Instance;

        public BulletSlide(IEnumerable<object> bullets)
            : this(null, bullets)
        {
        }

        public IEnumerable<object> Bullets { get; }

        public static BulletSlide FromXml(XElement element)
        {
            ExceptionHelpers.ThrowIfNull(element, nameof(element));
            if (NameEquals(element, BulletsElementTag))
            {
                var headline = TryGetChildValue(element, HeadlineElementTag);
                var list = new List<object>();

                // Children that are not bullets, such as the headline element, come back null from
                // the factory and are dropped.
                foreach (XElement childElement in element.Elements())
                {
                    var bullet = BulletFactory.CreateBulletFromXml(childElement);
                    if (bullet != null)
                        list.Add(bullet);
                }

                return new BulletSlide(headline, list);
            }

            return null;
        }
    }
}
