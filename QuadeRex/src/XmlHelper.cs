using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using QuadeRex.Text;

namespace QuadeRex
{
    /// <summary>
    /// Polymorphic helper class, adding various functionality to XML elements.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// The default length cutoff for attribute values.
        /// </summary>
        public const int DefaultMaxAttributeLength = 4096;

        /// <summary>
        /// Attempts to get an attribute from the element.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <exception cref="ArgumentNullException"><paramref name="attributeName"/> is <c>null</c>.</exception>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static XAttribute TryGetAttribute(this XElement element, XName attributeName, bool ignoreAttributeNameCase)
        {
            if (attributeName == null)
            {
                throw new ArgumentNullException(nameof(attributeName));
            }

            if (element == null)
            {
                return null;
            }

            if (ignoreAttributeNameCase)
            {
                foreach (var existingAttribute in element.Attributes())
                {
                    if (Equals(existingAttribute?.Name, attributeName, true))
                    {
                        return existingAttribute;
                    }
                }

                return null;
            }
            else
            {
                // No special handling, so simply fallback
                return element.Attribute(attributeName);
            }
        }

        /// <summary>
        /// Gets an attribute from the element, of type 'string'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static string GetAttributeAsString(this XElement element, XName attributeName, bool ignoreAttributeNameCase = false)
        {
            if (element == null)
            {
                return null;
            }

            return (element.TryGetAttribute(attributeName, ignoreAttributeNameCase))?.Value;
        }

        /// <summary>
        /// Gets an attribute from the element, of type 'int?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static int? GetAttributeAsInt(this XElement element, XName attributeName, bool ignoreAttributeNameCase = false) =>
            GetAttributeAsString(element, attributeName, ignoreAttributeNameCase).TryParseInvariantIntString();

        /// <summary>
        /// Gets an attribute from the element, of type 'long?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static long? GetAttributeAsLong(this XElement element, XName attributeName, bool ignoreAttributeNameCase = false) =>
            GetAttributeAsString(element, attributeName, ignoreAttributeNameCase).TryParseInvariantLongString();

        /// <summary>
        /// Gets an attribute from the element, of type 'double?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static double? GetAttributeAsDouble(this XElement element, XName attributeName, bool ignoreAttributeNameCase = false) =>
            GetAttributeAsString(element, attributeName, ignoreAttributeNameCase).TryParseInvariantDoubleString();

        /// <summary>
        /// Gets an attribute from the element, of type 'Guid?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="guidFormatString">The format to use when parsing the <see cref="Guid"/> string.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        /// <remarks>
        /// The supported format strings for <paramref name="guidFormatString"/> are 'N', 'D', 'B', 'P', 'X'.
        /// If <paramref name="guidFormatString"/> is 'null' or empty, parsing will be tried with each supported format in order.
        /// </remarks>
        public static Guid? GetAttributeAsGuid(
            this XElement element,
            XName attributeName,
            string guidFormatString = "D",
            bool ignoreAttributeNameCase = false) =>
            GetAttributeAsString(element, attributeName, ignoreAttributeNameCase).TryParseExactGuidString(guidFormatString);

        /// <summary>
        /// Gets an attribute from the element, of type 'Suid?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static Suid? GetAttributeAsSuid(this XElement element, XName attributeName, bool ignoreAttributeNameCase = false) =>
            Suid.FromString((element.TryGetAttribute(attributeName, ignoreAttributeNameCase))?.Value);

        /// <summary>
        /// Gets an attribute from the element, of type 'bool?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static bool? TryGetAttributeAsBool(this XElement element, XName attributeName, bool ignoreAttributeNameCase = false) =>
            GetAttributeAsString(element, attributeName, ignoreAttributeNameCase).TryParseInvariantBoolString();

        /// <summary>
        /// Gets an attribute from the element, of type 'bool', with a fallback value.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="fallbackValue">The fallback value in case the attribute was not found or could not be parsed.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or the fallback value if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static bool GetAttributeAsBool(this XElement element, XName attributeName, bool fallbackValue = false, bool ignoreAttributeNameCase = false) =>
            element.TryGetAttributeAsBool(attributeName, ignoreAttributeNameCase).GetValueOrDefault(fallbackValue);

        /// <summary>
        /// Gets an attribute from the element, of type 'DateTime?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static DateTime? GetAttributeAsDateTime(this XElement element, XName attributeName, bool ignoreAttributeNameCase = false) =>
            GetAttributeAsString(element, attributeName, ignoreAttributeNameCase).TryParseInvariantDateTimeString();

        /// <summary>
        /// Gets an attribute from the element, of type 'DateTime?' in UTC, i.e. use the "s" invariant format string.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static DateTime? GetAttributeAsDateTimeUtc(this XElement element, XName attributeName, bool ignoreAttributeNameCase = false) =>
            GetAttributeAsString(element, attributeName, ignoreAttributeNameCase).TryParseInvariantDateTimeUtcString();

        /// <summary>
        /// Gets an attribute from the element, of type 'enum T?'.
        /// </summary>
        /// <typeparam name="T">The enum type to return.</typeparam>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="ignoreCase">If true, the enum parsing will be case-insensitive when matching an enum value.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static T? GetAttributeAsEnum<T>(this XElement element, XName attributeName, bool ignoreCase = false, bool ignoreAttributeNameCase = false) where T : struct =>
            GetAttributeAsString(element, attributeName, ignoreAttributeNameCase).TryParseEnumString<T>(ignoreCase);

        /// <summary>
        /// Gets an attribute from the element, of type <see cref="Version"/>, i.e. using <see cref="Version.Parse(string)"/>.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="attributeName">The name of the attribute to retrieve.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The retrieved attribute, or <c>null</c> if the element is <c>null</c> or the attribute is not found or not set.</returns>
        public static Version GetAttributeAsVersion(this XElement element, XName attributeName, bool ignoreAttributeNameCase = false) =>
            GetAttributeAsString(element, attributeName, ignoreAttributeNameCase).TryParseVersionString();

        /// <summary>
        /// Gets a value indicating if there is an attribute with the specified <paramref name="attributeName"/>.
        /// </summary>
        /// <param name="element">The XML element in which to look for the attribute.</param>
        /// <param name="attributeName">The name of the attribute to find.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>true if there was an attribute in the element with the given <paramref name="attributeName"/>; false otherwise.</returns>
        public static bool HasAttribute(this XElement element, XName attributeName, bool ignoreAttributeNameCase = false) =>
            (element?.TryGetAttribute(attributeName, ignoreAttributeNameCase)) != null;

        /// <summary>
        /// Tries to remove an attribute and return its value, tolerating that it was <c>null</c> or did not exist.
        /// </summary>
        /// <param name="element">The XML element from which to remove the attribute.</param>
        /// <param name="attributeName">The name of the attribute to remove.</param>
        /// <param name="ignoreAttributeNameCase">If true, the attribute name comparison will ignore case.</param>
        /// <returns>The value if the attribute was found and set (and is now removed), otherwise <c>null</c>.</returns>
        public static string TryRemoveAttribute(this XElement element, XName attributeName, bool ignoreAttributeNameCase = false)
        {
            var attribute = (element?.TryGetAttribute(attributeName, ignoreAttributeNameCase));
            try
            {
                return attribute?.Value;
            }
            finally
            {
                attribute?.Remove();
            }
        }

        /// <summary>
        /// Gets the combined text content of an XML element.
        /// </summary>
        /// <param name="element">The XML element to retrieve the text value from.</param>
        /// <returns>The combined string of all <see cref="XText"/> nodes contained in the element.</returns>
        public static string GetElementText(this XElement element)
        {
            if (element == null)
                return null;

            string text = null;
            foreach (var childNode in element.Nodes())
            {
                var textValue = (childNode as XText)?.Value?.Trim();
                if (!string.IsNullOrEmpty(textValue))
                {
                    text += textValue;
                }
            }
            return text;
        }

        /// <summary>
        /// Gets the text contents of an element, of type 'int?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the contents.</param>
        /// <returns>The retrieved contents, or <c>null</c> if the element is <c>null</c> or the contents are not set.</returns>
        public static int? GetElementTextAsInt(this XElement element) => (element?.GetElementText()).TryParseInvariantIntString();

        /// <summary>
        /// Gets the text contents of an element, of type 'long?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the contents.</param>
        /// <returns>The retrieved contents, or <c>null</c> if the element is <c>null</c> or the contents are not set.</returns>
        public static long? GetElementTextAsLong(this XElement element) => (element?.GetElementText()).TryParseInvariantLongString();

        /// <summary>
        /// Gets the text contents of an element, of type 'double?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the contents.</param>
        /// <returns>The retrieved contents, or <c>null</c> if the element is <c>null</c> or the contents are not set.</returns>
        public static double? GetElementTextAsDouble(this XElement element) => (element?.GetElementText()).TryParseInvariantDoubleString();

        /// <summary>
        /// Gets the text contents of an element, of type 'Guid?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the contents.</param>
        /// <param name="guidFormatString">The format to use when parsing the <see cref="Guid"/> string.</param>
        /// <returns>The retrieved contents, or <c>null</c> if the element is <c>null</c> or the contents are not set.</returns>
        /// <remarks>
        /// The supported format strings for <paramref name="guidFormatString"/> are 'N', 'D', 'B', 'P', 'X'.
        /// If <paramref name="guidFormatString"/> is 'null' or empty, parsing will be tried with each supported format in order.
        /// </remarks>
        public static Guid? GetElementTextAsGuid(this XElement element, string guidFormatString = "D") => (element?.GetElementText()).TryParseExactGuidString(guidFormatString);

        /// <summary>
        /// Gets the text contents of an element, of type 'Suid?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the contents.</param>
        /// <returns>The retrieved contents, or <c>null</c> if the element is <c>null</c> or the contents are not set.</returns>
        public static Suid? GetElementTextAsSuid(this XElement element) => Suid.FromString(element?.GetElementText());

        /// <summary>
        /// Gets the text contents of an element, of type 'bool?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the contents.</param>
        /// <returns>The retrieved contents, or <c>null</c> if the element is <c>null</c> or the contents are not set.</returns>
        public static bool? GetElementTextAsBool(this XElement element) => (element?.GetElementText()).TryParseInvariantBoolString();

        /// <summary>
        /// Gets the text contents of an element, of type 'DateTime?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the contents.</param>
        /// <returns>The retrieved contents, or <c>null</c> if the element is <c>null</c> or the contents are not set.</returns>
        public static DateTime? GetElementTextAsDateTime(this XElement element) => (element?.GetElementText()).TryParseInvariantDateTimeString();

        /// <summary>
        /// Gets the text contents of an element, of type 'enum T?'.
        /// </summary>
        /// <typeparam name="T">The enum type to return.</typeparam>
        /// <param name="element">The XML element from which to retrieve the contents.</param>
        /// <param name="ignoreEnumCase">If true, the enum parsing will be case-insensitive when matching an enum value.</param>
        /// <returns>The retrieved contents, or <c>null</c> if the element is <c>null</c> or the contents are not set.</returns>
        public static T? GetElementTextAsEnum<T>(this XElement element, bool ignoreEnumCase = false) where T : struct =>
            (element?.GetElementText()).TryParseEnumString<T>(ignoreEnumCase);

        /// <summary>
        /// Attempts to get a unique child element by name.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the child.</param>
        /// <param name="elementName">The name of the child to retrieve.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <exception cref="ArgumentNullException"><paramref name="elementName"/> is <c>null</c>.</exception>
        /// <returns>The retrieved element, or <c>null</c> if no unqiue element by the given name was found.</returns>
        public static XElement TryGetElement(this XElement element, XName elementName, bool ignoreElementNameCase)
        {
            if (elementName == null)
            {
                throw new ArgumentNullException(nameof(elementName));
            }

            if (element == null)
            {
                return null;
            }

            if (ignoreElementNameCase)
            {
                foreach (var existingElement in element.Elements())
                {
                    if (Equals(existingElement?.Name, elementName, true))
                    {
                        return existingElement;
                    }
                }

                return null;
            }
            else
            {
                // No special handling, so simply fallback
                return element.Element(elementName);
            }
        }

        /// <summary>
        /// Gets all child elements with the given name.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the child.</param>
        /// <param name="elementName">The name of the child to retrieve.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <returns>Likely zero or more elements with the specified elemement name.</returns>
        public static IEnumerable<XElement> GetElements(this XElement element, XName elementName, bool ignoreElementNameCase)
        {
            if (elementName == null)
            {
                throw new ArgumentNullException(nameof(elementName));
            }

            if (element != null)
            {
                foreach (var existingElement in element.Elements())
                {
                    if (Equals(existingElement?.Name, elementName, ignoreElementNameCase))
                    {
                        yield return existingElement;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a child element by name, of type 'string'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the child.</param>
        /// <param name="elementName">The name of the child to retrieve.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <returns>The retrieved element, or <c>null</c> if the element is <c>null</c> or the child element is not found or not set.</returns>
        public static string GetElementAsString(this XElement element, XName elementName, bool ignoreElementNameCase = false)
        {
            if (element == null)
                return null;

            var childElement = (element.TryGetElement(elementName, ignoreElementNameCase));
            return childElement?.GetElementText();
        }

        /// <summary>
        /// Gets an element from the element, of type 'int?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the child.</param>
        /// <param name="elementName">The name of the child to retrieve.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <returns>The retrieved child, or <c>null</c> if the element is <c>null</c> or the child element is not found or not set.</returns>
        public static int? GetElementAsInt(this XElement element, XName elementName, bool ignoreElementNameCase = false) => (element != null ? element.GetElementAsString(elementName, ignoreElementNameCase) : null).TryParseInvariantIntString();

        /// <summary>
        /// Gets an element from the element, of type 'long?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the child.</param>
        /// <param name="elementName">The name of the child to retrieve.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <returns>The retrieved child, or <c>null</c> if the element is <c>null</c> or the child element is not found or not set.</returns>
        public static long? GetElementAsLong(this XElement element, XName elementName, bool ignoreElementNameCase = false) => (element != null ? element.GetElementAsString(elementName, ignoreElementNameCase) : null).TryParseInvariantLongString();

        /// <summary>
        /// Gets an element from the element, of type 'double?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the child.</param>
        /// <param name="elementName">The name of the child to retrieve.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <returns>The retrieved child, or <c>null</c> if the element is <c>null</c> or the child element is not found or not set.</returns>
        public static double? GetElementAsDouble(this XElement element, XName elementName, bool ignoreElementNameCase = false) => (element != null ? element.GetElementAsString(elementName, ignoreElementNameCase) : null).TryParseInvariantDoubleString();

        /// <summary>
        /// Gets an element from the element, of type 'Guid?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the child.</param>
        /// <param name="elementName">The name of the child to retrieve.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <param name="guidFormatString">The format to use when parsing the <see cref="Guid"/> string.</param>
        /// <returns>The retrieved child, or <c>null</c> if the element is <c>null</c> or the child element is not found or not set.</returns>
        /// <remarks>
        /// The supported format strings for <paramref name="guidFormatString"/> are 'N', 'D', 'B', 'P', 'X'.
        /// If <paramref name="guidFormatString"/> is 'null' or empty, parsing will be tried with each supported format in order.
        /// </remarks>
        public static Guid? GetElementAsGuid(
            this XElement element,
            XName elementName,
            bool ignoreElementNameCase = false,
            string guidFormatString = "D") => (element != null ? element.GetElementAsString(elementName, ignoreElementNameCase) : null).TryParseExactGuidString(guidFormatString);
        /// <summary>
        /// Gets an element from the element, of type 'Suid?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the attribute.</param>
        /// <param name="elementName">The name of the child to retrieve.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <returns>The retrieved child, or <c>null</c> if the element is <c>null</c> or the child element is not found or not set.</returns>
        public static Suid? GetElementAsSuid(this XElement element, XName elementName, bool ignoreElementNameCase = false) => Suid.FromString((element != null ? element.GetElementAsString(elementName, ignoreElementNameCase) : null));

        /// <summary>
        /// Gets an element from the element, of type 'bool?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the child.</param>
        /// <param name="elementName">The name of the child to retrieve.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <returns>The retrieved child, or <c>null</c> if the element is <c>null</c> or the child element is not found or not set.</returns>
        public static bool? GetElementAsBool(this XElement element, XName elementName, bool ignoreElementNameCase = false) => (element != null ? element.GetElementAsString(elementName, ignoreElementNameCase) : null).TryParseInvariantBoolString();

        /// <summary>
        /// Gets an element from the element, of type 'DateTime?'.
        /// </summary>
        /// <param name="element">The XML element from which to retrieve the child.</param>
        /// <param name="elementName">The name of the child to retrieve.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <returns>The retrieved child, or <c>null</c> if the element is <c>null</c> or the child element is not found or not set.</returns>
        public static DateTime? GetElementAsDateTime(this XElement element, XName elementName, bool ignoreElementNameCase = false) => (element != null ? element.GetElementAsString(elementName, ignoreElementNameCase) : null).TryParseInvariantDateTimeString();

        /// <summary>
        /// Gets an element from the element, of type 'enum T?'.
        /// </summary>
        /// <typeparam name="T">The enum type to return.</typeparam>
        /// <param name="element">The XML element from which to retrieve the child.</param>
        /// <param name="elementName">The name of the child to retrieve.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <param name="ignoreEnumCase">If true, the enum parsing will be case-insensitive when matching an enum value.</param>
        /// <returns>The retrieved child, or <c>null</c> if the element is <c>null</c> or the child element is not found or not set.</returns>
        public static T? GetElementAsEnum<T>(
            this XElement element,
            XName elementName,
            bool ignoreElementNameCase = false,
            bool ignoreEnumCase = false) where T : struct => (element != null ? element.GetElementAsString(elementName, ignoreElementNameCase) : null).TryParseEnumString<T>(ignoreEnumCase);

        /// <summary>
        /// Gets the value indicating if there is a child element with the specified <paramref name="elementName"/>.
        /// </summary>
        /// <param name="element">The XML element in which to look for the child.</param>
        /// <param name="elementName">The name of the child element to find.</param>
        /// <param name="ignoreElementNameCase">If true, the element name comparison will ignore case.</param>
        /// <returns>true if there was a child element in the element with the given <paramref name="elementName"/>; false otherwise.</returns>
        public static bool HasElement(this XElement element, XName elementName, bool ignoreElementNameCase = false) => (element != null ? element.TryGetElement(elementName, ignoreElementNameCase) : null) != null;

        #region Size estimates
        private static int GetNameSize(XName name)
        {
            if (name != null)
            {
                return name.LocalName.Length + (name.NamespaceName != null ? (name.NamespaceName.Length + 1) : 0);
            }
            return 0;
        }

        private static void AccumulateElementSizeRecursive(XContainer container, ref int cumulativeSize, int? breakLimit)
        {
            if (container != null)
            {
                int elementNestingDepth = 0;

                if (container is XElement element)
                {
                    // Name size + marker overhead
                    elementNestingDepth = GetNameSize(element.Name) + 2;
                    cumulativeSize += elementNestingDepth;

                    foreach (var attribute in element.Attributes())
                    {
                        if (cumulativeSize >= breakLimit)
                            return;

                        cumulativeSize += (GetNameSize(attribute.Name)) + (attribute.Value?.Length ?? 0);
                    }
                }

                foreach (var node in container.Nodes())
                {
                    if (cumulativeSize >= breakLimit)
                        return;

                    if (elementNestingDepth > 0)
                    {
                        cumulativeSize += elementNestingDepth + 1;
                        elementNestingDepth = 0;
                    }

                    if (node is XText)
                    {
                        cumulativeSize += ((XText)node).Value.Length;
                    }
                    else if (node is XContainer)
                    {
                        AccumulateElementSizeRecursive((XContainer)node, ref cumulativeSize, breakLimit);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a rough estimate of the content size of the element.
        /// </summary>
        /// <param name="container">The container element to estimate for.</param>
        /// <returns>The count of approximate bytes if written out as string.</returns>
        public static int GetElementSizeEstimate(XContainer container)
        {
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            int res = 0;
            AccumulateElementSizeRecursive(container, ref res, null);
            return res;
        }

        /// <summary>
        /// Fast check if the size of the element exceeds the threshold, to act on bigger content accordingly.
        /// Will bail out as soon as the estimate reaches the threshold.
        /// </summary>
        /// <param name="container">The container element to estimate for.</param>
        /// <param name="thresholdSize">The resonable threshold size at which to signal that the content is large.</param>
        /// <returns>true if the size estimation indicates the element containing large content; false otherwise.</returns>
        public static bool IsElementRoughlyLargerThan(XContainer container, int thresholdSize)
        {
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            if (thresholdSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(thresholdSize), $"Threshold size must be a non-negative value.");
            }

            int res = 0;
            AccumulateElementSizeRecursive(container, ref res, thresholdSize);
            return res >= thresholdSize;
        }
        #endregion Size estimates

        #region Binary serialization
        /// <summary>
        /// Serializes an XElement into a binary form, optionally GZip compressed.
        /// </summary>
        /// <param name="element">The <see cref="XElement"/> to serialize.</param>
        /// <param name="isCompressed">Will indicate if the binary data has been compressed or not.</param>
        /// <returns>The generated binary serialization, optionally compressed.</returns>
        public static byte[] ToBinary(this XElement element, out bool isCompressed)
        {
            isCompressed = false;
            if (element == null)
            {
                return null;
            }

            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings()
                {
                    Encoding = Encoding.UTF8,
                    ConformanceLevel = ConformanceLevel.Fragment,
                };
                if (IsElementRoughlyLargerThan(element, 1024))
                {
                    // Compress large contents
                    isCompressed = true;
                    using (GZipStream gzStream = new GZipStream(memoryStream, CompressionMode.Compress))
                    {
                        using (XmlWriter writer = XmlWriter.Create(gzStream, settings))
                        {
                            element.WriteTo(writer);
                        }
                    }
                }
                else
                {
                    using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
                    {
                        element.WriteTo(writer);
                    }
                }

                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Deserializes an <see cref="XElement"/>, as binary form, optionally GZip compressed, back into structured content.
        /// </summary>
        /// <param name="data">The binary serialization of the XML element.</param>
        /// <param name="isCompressed">true if the binary data has been compressed; false if not.</param>
        /// <returns>The deserialized <see cref="XElement"/>.</returns>
        public static XElement XElementFromBinary(byte[] data, bool isCompressed)
        {
            if (data == null)
            {
                return null;
            }

            using (MemoryStream memoryStream = new MemoryStream(data, false))
            {
                if (isCompressed)
                {
                    using (GZipStream gzStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                    {
                        return XElement.Load(gzStream);
                    }
                }
                else
                {
                    return XElement.Load(memoryStream);
                }
            }
        }
        #endregion Binary serialization

        #region Add elements and attributes

        /// <summary>
        /// Adds sub-content if the condition is true, and the sub-content is not <c>null</c>.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for content to be added.</param>
        /// <param name="content">The content to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddIf(this XElement element, bool condition, object content)
        {
            if (condition && (content != null))
            {
                element.Add(content);
            }
            return element;
        }

        /// <summary>
        /// Adds sub-contents if the condition is true.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for contents to be added.</param>
        /// <param name="content">The contents to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddIf(this XElement element, bool condition, params object[] content)
        {
            if (condition)
            {
                element.Add(content);
            }
            return element;
        }

        /// <summary>
        /// Fluent method to add the next child element, safe to use when child elements are null.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="childElement">The sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XElement childElement)
        {
            if (childElement != null)
            {
                element.Add(childElement);
            }
            return element;
        }

        /// <summary>
        /// Fluent method to add the next child element, safe to use when child elements are null, with condition.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="childElement">The sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XElement childElement)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, childElement);
        }

        /// <summary>
        /// Fluent method to add multiple child elements, safe to use when child elements are null.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="childElements">The child elements to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElements(this XElement element, params XElement[] childElements)
        {
            element.Add(childElements);
            return element;
        }

        /// <summary>
        /// Fluent method to add multiple child elements, safe to use when child elements are null.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="childElements">The child elements to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElements(this XElement element, IEnumerable<XElement> childElements)
        {
            element.Add(childElements ?? Collections.EmptyEnumerable<XElement>.Instance);
            return element;
        }

        /// <summary>
        /// Fluent method to add the next text content containing child element, safe to use when child values are null.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, string content)
        {
            if (content != null)
            {
                element.Add(new XElement(elementName, content));
            }
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with condition.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, string content)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content);
        }

        /// <summary>
        /// Fluent method variant of the above, with boolean content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, bool content)
        {
            element.Add(new XElement(elementName, content));
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable boolean content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, bool? content)
        {
            if (!content.HasValue)
            {
                return element;
            }

            return AddElement(element, elementName, content.Value);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and boolean content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, bool content)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable boolean content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, bool? content)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content);
        }

        /// <summary>
        /// Fluent method variant of the above, with enum content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, Enum content)
        {
            if (content != null)
            {
                element.Add(new XElement(elementName, content));
            }
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and enum content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, Enum content)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content);
        }

        /// <summary>
        /// Fluent method variant of the above, with integer content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, e.g. to hexdec.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, int content, string format = null)
        {
            element.Add(new XElement(elementName, content.ToString(format ?? "D", CultureInfo.InvariantCulture)));
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable integer content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, e.g. to hexdec.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, int? content, string format = null)
        {
            if (!content.HasValue)
            {
                return element;
            }

            return AddElement(element, elementName, content.Value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and integer content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, e.g. to hexdec.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, int content, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable integer content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, e.g. to hexdec.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, int? content, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with double content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, double content, string format = null)
        {
            element.Add(new XElement(elementName, content.ToString(format ?? "G", CultureInfo.InvariantCulture)));
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable double content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, double? content, string format = null)
        {
            if (!content.HasValue)
            {
                return element;
            }

            return AddElement(element, elementName, content.Value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and double content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, double content, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable double content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, double? content, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with <see cref="Guid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, see <see cref="Guid"/> constructor for supported format strings; 'D' is default.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, Guid content, string format = null)
        {
            element.Add(new XElement(elementName, content.ToString(format ?? "D", CultureInfo.InvariantCulture)));
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with <see cref="Suid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, Suid content)
        {
            element.Add(new XElement(elementName, content.ToString()));
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable <see cref="Guid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, see <see cref="Guid"/> constructor for supported format strings; 'D' is default.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, Guid? content, string format = null)
        {
            if (!content.HasValue)
            {
                return element;
            }

            return AddElement(element, elementName, content.Value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable <see cref="Suid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, Suid? content)
        {
            if (!content.HasValue)
            {
                return element;
            }

            return AddElement(element, elementName, content.Value);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and <see cref="Guid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, see <see cref="Guid"/> constructor for supported format strings; 'D' is default.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, Guid content, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and <see cref="Suid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, Suid content)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable <see cref="Guid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, see <see cref="Guid"/> constructor for supported format strings; 'D' is default.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, Guid? content, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable <see cref="Suid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, Suid? content)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content);
        }

        /// <summary>
        /// Fluent method variant of the above, with <see cref="DateTime"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, see <see cref="DateTime.ToString(string, IFormatProvider)"/> for supported format strings.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, DateTime content, string format = null)
        {
            if (format == null)
            {
                element.Add(new XElement(elementName, content.ToString(CultureInfo.InvariantCulture)));
            }
            else
            {
                element.Add(new XElement(elementName, content.ToString(format, CultureInfo.InvariantCulture)));
            }

            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable <see cref="DateTime"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, see <see cref="DateTime.ToString(string, IFormatProvider)"/> for supported format strings.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElement(this XElement element, XName elementName, DateTime? content, string format = null)
        {
            if (!content.HasValue)
            {
                return element;
            }

            return AddElement(element, elementName, content.Value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and <see cref="DateTime"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, see <see cref="DateTime.ToString(string, IFormatProvider)"/> for supported format strings.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, DateTime content, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable <see cref="DateTime"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the element to be added.</param>
        /// <param name="elementName">The name of the element to be added.</param>
        /// <param name="content">The contents of the sub-element to add.</param>
        /// <param name="format">The format code to use for converting the <paramref name="content"/>, see <see cref="DateTime.ToString(string, IFormatProvider)"/> for supported format strings.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, DateTime? content, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return AddElement(element, elementName, content, format);
        }

        /// <summary>
        /// Fluent method to add the next attribute.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        /// <remarks>This method will use the basic <see cref="object.ToString()"/> method of the object passed in.</remarks>
        public static XElement AddAttribute(this XElement element, XName attributeName, object value)
        {
            if (value != null)
            {
                return element.AddAttribute(attributeName, value.ToString());
            }
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with condition.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, object value)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value);
        }

        /// <summary>
        /// Fluent method variant of the above, with string content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, string value)
        {
            if (value != null)
            {
                // Make sure we're not just blindly coping an attribute from elsewhere which is too big
                if (value.Length > DefaultMaxAttributeLength)
                {
                    value = EnsurePlainText(value, DefaultMaxAttributeLength);
                }

                element.Add(new XAttribute(attributeName, value));
            }

            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and string content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, string value)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value);
        }

        /// <summary>
        /// Fluent method variant of the above, with boolean content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, bool value)
        {
            element.Add(new XAttribute(attributeName, value));
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable boolean content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, bool? value)
        {
            if (!value.HasValue)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value.Value);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and boolean content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, bool value)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable boolean content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, bool? value)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value);
        }

        /// <summary>
        /// Fluent method variant of the above, with enum content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, Enum value)
        {
            if (value != null)
            {
                element.Add(new XAttribute(attributeName, value));
            }

            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and enum content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, Enum value)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value);
        }

        /// <summary>
        /// Fluent method variant of the above, with integer content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, e.g. to hexdec.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, int value, string format = null)
        {
            element.Add(new XAttribute(attributeName, value.ToString(format ?? "D", CultureInfo.InvariantCulture)));
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable integer content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, e.g. to hexdec.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, int? value, string format = null)
        {
            if (!value.HasValue)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value.Value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and integer content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, e.g. to hexdec.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, int value, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable integer content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, e.g. to hexdec.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, int? value, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with double content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, double value, string format = null)
        {
            element.Add(new XAttribute(attributeName, value.ToString(format ?? "G", CultureInfo.InvariantCulture)));
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable double content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, double? value, string format = null)
        {
            if (!value.HasValue)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value.Value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and double content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, double value, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable double content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, double? value, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with <see cref="Guid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, see <see cref="Guid"/> constructor for supported format strings; 'D' is default.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, Guid value, string format = null)
        {
            element.Add(new XAttribute(attributeName, value.ToString(format ?? "D", CultureInfo.InvariantCulture)));
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with <see cref="Suid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, Suid value)
        {
            element.Add(new XAttribute(attributeName, value.ToString()));
            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable <see cref="Guid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, see <see cref="Guid"/> constructor for supported format strings; 'D' is default.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, Guid? value, string format = null)
        {
            if (!value.HasValue)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value.Value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable <see cref="Suid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, Suid? value)
        {
            if (!value.HasValue)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value.Value);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and <see cref="Guid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, see <see cref="Guid"/> constructor for supported format strings; 'D' is default.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, Guid value, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and <see cref="Suid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, Suid value)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable <see cref="Guid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, see <see cref="Guid"/> constructor for supported format strings; 'D' is default.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, Guid? value, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable <see cref="Suid"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, Suid? value)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value);
        }

        /// <summary>
        /// Fluent method variant of the above, with <see cref="DateTime"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, see <see cref="DateTime.ToString(string, IFormatProvider)"/> for supported format strings.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, DateTime value, string format = null)
        {
            if (format == null)
            {
                element.Add(new XAttribute(attributeName, value.ToString(CultureInfo.InvariantCulture)));
            }
            else
            {
                element.Add(new XAttribute(attributeName, value.ToString(format, CultureInfo.InvariantCulture)));
            }

            return element;
        }

        /// <summary>
        /// Fluent method variant of the above, with nullable <see cref="DateTime"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, see <see cref="DateTime.ToString(string, IFormatProvider)"/> for supported format strings.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, DateTime? value, string format = null)
        {
            if (!value.HasValue)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value.Value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and <see cref="DateTime"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, see <see cref="DateTime.ToString(string, IFormatProvider)"/> for supported format strings.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, DateTime value, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value, format);
        }

        /// <summary>
        /// Fluent method variant of the above, with condition and nullable <see cref="DateTime"/> content.
        /// </summary>
        /// <param name="element">The element to add to.</param>
        /// <param name="condition">The condition, which must be fulfilled in order for the attribute to be added.</param>
        /// <param name="attributeName">The name of the attribute value to be added.</param>
        /// <param name="value">The content of the attribute to be added.</param>
        /// <param name="format">The format code to use for converting the <paramref name="value"/>, see <see cref="DateTime.ToString(string, IFormatProvider)"/> for supported format strings.</param>
        /// <returns>The element passed in.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, DateTime? value, string format = null)
        {
            if (!condition)
            {
                return element;
            }

            return element.AddAttribute(attributeName, value, format);
        }
        #endregion Add elements and attributes

        #region Utility extensions
        /// <summary>
        /// Gets the first element that matches a given <see cref="XName"/>, if any.
        /// </summary>
        /// <param name="elements">The input elements to traverse.</param>
        /// <param name="name">The <see cref="XName"/> to look for.</param>
        /// <returns>The first item matching the name, or <c>null</c> if the sequence is empty or no item matches.</returns>
        public static XElement Element(this IEnumerable<XElement> elements, XName name)
        {
            if (name == null)
            {
                return null;
            }

            if (elements != null)
            {
                foreach (var element in elements)
                {
                    if (name == element.Name)
                    {
                        return element;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the element with the specified name, if it exists.
        /// </summary>
        /// <param name="parent">The parent element to remove a child from.</param>
        /// <param name="name">The name of the child which to remove.</param>
        /// <exception cref="ArgumentNullException"><c>null</c> was passed in <paramref name="parent"/> or <paramref name="name"/>.</exception>
        public static void RemoveElement(this XElement parent, XName name)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Setting a null value removes the child element
            parent.SetElementValue(name, null);
        }

        /// <summary>
        /// Gets an existing XML Element, or create it directly after an existing element and return it.
        /// </summary>
        /// <param name="root">The root element in which we find an existing element, or create the new element in.</param>
        /// <param name="name">The name of the element to create.</param>
        /// <param name="previousSibling">The preceeding element/sibling after which we insert a new element.</param>
        /// <returns>The XElement; either found by searching the root by name, or the if no existing element was found one will be created with the specified name.</returns>
        /// <exception cref="ArgumentNullException"><c>null</c> was passed in <paramref name="root"/> or <paramref name="previousSibling"/>.</exception>
        /// <exception cref="ArgumentException">The element which comes befor must be a child of the given root.</exception>
        public static XElement GetOrAddAfter(this XElement root, XName name, XElement previousSibling)
        {
            if (root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }

            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (previousSibling == null)
            {
                throw new ArgumentNullException(nameof(previousSibling));
            }

            if (!ReferenceEquals(previousSibling.Parent, root))
            {
                throw new ArgumentException($"{nameof(previousSibling)} must be a child of {nameof(root)}");
            }

            // Find existing
            var element = root.Elements(name)?.FirstOrDefault();
            if (element == null)
            {
                // Not found, create
                element = new XElement(name);
                previousSibling.AddAfterSelf(element);
            }
            else if (!element.IsAfter(previousSibling))
            {
                // We found it, but first relocate it
                element.Remove();
                previousSibling.AddAfterSelf(element);
            }

            return element;
        }

        /// <summary>
        /// Gets an existing XML Element, or create it under given parent and return it.
        /// </summary>
        /// <param name="parent">The parent element in which we find an existing element, or create the new element in.</param>
        /// <param name="name">The name of the element to create.</param>
        /// <returns>The XElement; either found by searching the parent by name, or the if no existing element was found one will be created with the specified name.</returns>
        /// <exception cref="ArgumentNullException"><c>null</c> was passed in <paramref name="parent"/>.</exception>
        public static XElement GetOrAdd(this XContainer parent, XName name)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            var element = parent.Element(name);
            if (element == null)
            {
                element = new XElement(name);
                parent.Add(element);
            }

            return element;
        }

        private static StringBuilder RecurseElements(XElement element, StringBuilder sb)
        {
            if (element == null)
            {
                return sb;
            }

            return RecurseElements(element.Parent, sb)
                .AppendIfNonEmpty("/")
                .Append(element.Name);
        }

        /// <summary>
        /// Builds a single slash-separated string of the element names from the root down to the given element.
        /// </summary>
        /// <param name="element">The element from which to get a path representation.</param>
        /// <param name="stringBuilder">An optional string builder to re-use.</param>
        /// <returns>The XML element path for the given element, e.g. Event/Parameter/Data.</returns>
        public static string GetElementPath(XElement element, StringBuilder stringBuilder = null)
        {
            var sb = stringBuilder?.Clear() ?? new StringBuilder();
            return RecurseElements(element, sb).ToString();
        }

        /// <summary>
        /// Checks if two XML names are the same, informing of the case sensitivity preference to use.
        /// </summary>
        /// <param name="x">First name to compare.</param>
        /// <param name="y">Second name to compare.</param>
        /// <param name="ignoreNameCase">If true, the names' local parts and namespace names (if specified) are compared case-insensitively.</param>
        /// <returns>True if they are deemed equal, otherwise false.</returns>
        public static bool Equals(XName x, XName y, bool ignoreNameCase)
        {
            if (ignoreNameCase && x != null && y != null)
            {
                return string.Equals(x.LocalName, y.LocalName, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(x.NamespaceName, y.NamespaceName, StringComparison.OrdinalIgnoreCase);
            }
            return x == y;
        }

        /// <summary>
        /// Checks if the element's name matches the given name, fluently.
        /// </summary>
        /// <param name="element">The element to check.</param>
        /// <param name="name">The name to compare to.</param>
        /// <param name="ignoreNameCase">If true, the names' local parts and namespace names (if specified) are compared case-insensitively.</param>
        /// <returns>True if they are deemed equal, otherwise false.</returns>
        public static bool CheckName(this XElement element, XName name, bool ignoreNameCase = false) => Equals(element?.Name, name, ignoreNameCase);

        /// <summary>
        /// Checks if the attribute's name matches the given name, fluently.
        /// </summary>
        /// <param name="attribute">The attribute to check.</param>
        /// <param name="name">The name to compare to.</param>
        /// <param name="ignoreNameCase">If true, the names' local parts and namespace names (if specified) are compared case-insensitively.</param>
        /// <returns>True if they are deemed equal, otherwise false.</returns>
        public static bool CheckName(this XAttribute attribute, XName name, bool ignoreNameCase = false) => Equals(attribute?.Name, name, ignoreNameCase);

        /// <summary>
        /// A shorthand method for <see cref="CheckName(XElement, XName, bool)"/> with "ignore case = true".
        /// </summary>
        /// <param name="element">The element to check.</param>
        /// <param name="name">The name to compare to.</param>
        /// <returns>True if they are deemed equal, otherwise false.</returns>
        public static bool CheckNameIgnoreCase(this XElement element, XName name) => element.CheckName(name, true);

        /// <summary>
        /// A shorthand method for <see cref="CheckName(XAttribute, XName, bool)"/> with "ignore case = true".
        /// </summary>
        /// <param name="attribute">The attribute to check.</param>
        /// <param name="name">The name to compare to.</param>
        /// <returns>True if they are deemed equal, otherwise false.</returns>
        public static bool CheckNameIgnoreCase(this XAttribute attribute, XName name) => attribute.CheckName(name, true);

        /// <summary>
        /// Simple pre-check to avoid the syntax exception right away on the most common character encoding issues.
        /// </summary>
        /// <param name="attributeValue">The attribute value to check.</param>
        /// <param name="maxLength">The maximum allowable length of the string.</param>
        /// <returns>The ASCII string safe to include as attribute value.</returns>
        public static string EnsurePlainText(string attributeValue, int? maxLength = null)
        {
            if (attributeValue != null)
            {
                StringBuilder sb = new StringBuilder();
                int actualMaxLength = maxLength ?? DefaultMaxAttributeLength;
                foreach (char c in attributeValue)
                {
                    if (sb.Length >= actualMaxLength)
                    {
                        // Important to safeguard against e.g. a binary attribute being mis-assigned
                        break;
                    }

                    // Arbitrary, just avoid the most blatant mistakes
                    if ((c >= 0x20 && c <= 0x7F) || c == '\t' || c == '\r' || c == '\n')
                    {
                        sb.Append(c);
                    }
                }

                return sb.ToString();
            }

            return attributeValue;
        }
        #endregion Utility extensions
    }
}
