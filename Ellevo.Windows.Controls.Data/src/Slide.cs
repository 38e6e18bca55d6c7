/*
 * Base slide with a headline, plus XML helpers shared by the slide parsers and a no-op interest
 * hook that SplitSlide overrides.
 */
using System;
using System.Xml.Linq;
using QuadeRex.Diagnostics;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public abstract class Slide
    {
        protected Slide(string headline) => Headline = headline;

        public string Headline { get; }

        public const string HeadlineElementTag = "headline";

        /// <summary>
        /// Matches the child name exactly, so case and namespace count. Returns the first match's
        /// text, or null if there is none.
        /// </summary>
        internal static string TryGetChildValue(XElement element, string childName)
        {
            ExceptionHelpers.ThrowIfNull(element, nameof(element));

            var child = element.Element(childName);
            return child?.Value;
        }

        /// <summary>
        /// Compares only the local name, ignoring case and namespace. A null element gives false.
        /// </summary>
        internal static bool NameEquals(XElement element, string elementName) => element?.Name.LocalName.Equals(elementName, StringComparison.OrdinalIgnoreCase) ?? false;

        public virtual void SetInterest(string id, SynchronizationStatus status)
        {
        }
    }
}
