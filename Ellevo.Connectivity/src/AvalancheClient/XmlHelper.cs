using System;
using System.Globalization;
using System.Xml.Linq;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Extension methods for LINQ to XML.
    /// </summary>
    internal static class XmlHelper
    {
        /// <summary>
        /// Returns the attribute value as string.
        /// </summary>
        /// <param name="element">This element.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns>The attribute value or <c>null</c>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="attributeName"/> is <c>null</c>.</exception>
        public static string GetAttributeAsString(this XElement element, XName attributeName)
        {
            if (element == null)
                return null;
            if (attributeName == null)
                throw new ArgumentNullException(nameof(attributeName));
            XAttribute attribute = element.Attribute(attributeName);
            return attribute?.Value;
        }

        /// <summary>
        /// Returns the attribute value as integer.
        /// </summary>
        /// <param name="element">This element.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns>The attribute value or <c>null</c>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="attributeName"/> is <c>null</c>.</exception>
        public static int? GetAttributeAsInt(this XElement element, XName attributeName)
        {
            string stringValue = element.GetAttributeAsString(attributeName);
            return stringValue != null &&
                   int.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue)
                ? intValue
                : (int?) null;
        }
    }
}
