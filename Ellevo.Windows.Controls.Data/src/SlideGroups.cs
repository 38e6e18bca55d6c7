/*
 * Parses a groups XML element into a read-only list of slide groups, returning null when the
 * element name does not match.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Windows.Controls.Data
{
    public partial class SlideGroups : ReadOnlyCollection<SlideGroup>
    {
        public const string GroupsElementTag = "groups";

        /// <summary>
        /// ToList copies the sequence, so the source is enumerated once here.
        /// </summary>
        public SlideGroups(IEnumerable<SlideGroup> groups) : base(groups.ToList()) { }

        public static SlideGroups FromXml(XElement element)
        {
            ExceptionHelpers.ThrowIfNull(element, nameof(element));
            // A non-matching root gives null, not an empty collection.
            if (Slide.NameEquals(element, GroupsElementTag))
            {
                var list = new List<SlideGroup>();

                foreach (var childElement in element.Elements()
                    .Where(e => Slide.NameEquals(e, SlideGroup.GroupElementTag)))
                {
                    var slideGroup = SlideGroup.FromXml(childElement);
                    // Null results are dropped, so the count can be below the number of group
                    // children.
                    if (slideGroup != null)
                        list.Add(slideGroup);
                }

                return new SlideGroups(list);
            }

            return null;
        }
    }
}
