using QuadeRex;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace Ellevo.Presentation
{
    /// <summary>Provides helper methods for handling and parsing WPF-related data from Xml documents.</summary>
    public static class XmlHelper
    {
        /// <summary>Gets the size value from attribute values or <c>null</c> if the width or height attributes are missing.</summary>
        /// <param name="element">The element.</param>
        /// <param name="widthAttributeName">Name of the width attribute.</param>
        /// <param name="heightAttributeName">Name of the height attribute.</param>
        /// <returns>The size or <c>null</c>.</returns>
        public static Size? GetSizeFromAttributes(this XElement? element, XName? widthAttributeName, XName? heightAttributeName)
        {
            if (element is { })
            {
                var w = element.GetAttributeAsDouble(widthAttributeName);
                if (w.HasValue)
                {
                    var h = element.GetAttributeAsDouble(heightAttributeName);
                    if (h.HasValue) return new Size(w.Value, h.Value);
                }
            }

            return null;
        }

        /// <summary>Gets the point data from attribute values or <c>null</c> if x or y values are missing.</summary>
        /// <param name="element">The element.</param>
        /// <param name="xAttributeName">Name of the left attribute.</param>
        /// <param name="yAttributeName">Name of the top attribute.</param>
        /// <returns>The point or <c>null</c>.</returns>
        public static Point? GetPointFromAttributes(this XElement? element, XName? xAttributeName, XName? yAttributeName)
        {
            if (element is { })
            {
                var x = element.GetAttributeAsDouble(xAttributeName);
                if (x.HasValue)
                {
                    var y = element.GetAttributeAsDouble(yAttributeName);
                    if (y.HasValue) return new Point(x.Value, y.Value);
                }
            }

            return null;
        }

        /// <summary>Gets the rectangle from the attribute values normally named Left, Top, Width, and Height.</summary>
        /// <param name="element">The element.</param>
        /// <param name="leftAttributeName">Name of the left attribute.</param>
        /// <param name="topAttributeName">Name of the top attribute.</param>
        /// <param name="widthAttributeName">Name of the width attribute.</param>
        /// <param name="heightAttributeName">Name of the height attribute.</param>
        /// <returns>The rectangle created from the attributes, or <c>null</c> if any of the attributes is not given or the element is <c>null</c>.</returns>
        public static Rect? GetRectFromAttributes(this XElement? element, XName? leftAttributeName, XName? topAttributeName, XName? widthAttributeName, XName? heightAttributeName)
        {
            if (element is { })
            {
                var left = element.GetAttributeAsDouble(leftAttributeName);
                if (left.HasValue)
                {
                    var top = element.GetAttributeAsDouble(topAttributeName);
                    if (top.HasValue)
                    {
                        var width = element.GetAttributeAsDouble(widthAttributeName);
                        if (width.HasValue)
                        {
                            var height = element.GetAttributeAsDouble(heightAttributeName);
                            if (height.HasValue) return new Rect(left.Value, top.Value, width.Value, height.Value);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>Gets the point data from Left and Top attribute values or <c>null</c> if left or top values are missing.</summary>
        /// <param name="element">The element.</param>
        /// <returns>The point or <c>null</c>.</returns>
        public static Point? GetPointFromAttributes(this XElement? element)
          => GetPointFromAttributes(element, LeftAttributeName, TopAttributeName);

        /// <summary>Gets the size value from Width and Height attribute values or <c>null</c> if the width or height attributes are missing.</summary>
        /// <param name="element">The element.</param>
        /// <returns>The size or <c>null</c>.</returns>
        public static Size? GetSizeFromAttributes(this XElement? element)
          => GetSizeFromAttributes(element, WidthAttributeName, HeightAttributeName);

        /// <summary>Gets the rectangle from the attribute values normally named Left, Top, Width, and Height.</summary>
        /// <param name="element">The element.</param>
        /// <returns>The rectangle created from the attributes, or <c>null</c> if any of the attributes is not given or the element is <c>null</c>.</returns>
        public static Rect? GetRectFromAttributes(this XElement? element)
          => GetRectFromAttributes(element, LeftAttributeName, TopAttributeName, WidthAttributeName, HeightAttributeName);

        /// <summary>Tries to parse a color from single string attribute.</summary>
        /// <param name="element">The element.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns>A value if parsing succeeded, <c>null</c> otherwise.</returns>
        public static Color? GetAttributeAsColor(this XElement? element, XName? attributeName)
          => element is null ? null : ColorHelpers.TryParseInvariant(element.GetAttributeAsString(attributeName));

        /// <summary>Tries to parse a color from element as string.</summary>
        /// <param name="element">The element.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <returns>A value if parsing succeeded, <c>null</c> otherwise.</returns>
        public static Color? GetElementAsColor(this XElement? element, XName? elementName)
          => element is null ? null : element.Element(elementName) is { } colorElem ? ColorHelpers.TryParseInvariant(colorElem.Value) : (Color?)null;

        /// <summary>Tries to parse a brush from single string attribute.</summary>
        /// <typeparam name="TBrush">The type of the brush.</typeparam>
        /// <param name="element">The element.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns>A value if parsing succeeded, <c>null</c> otherwise.</returns>
        public static TBrush? GetAttributeAsBrush<TBrush>(this XElement? element, XName attributeName) where TBrush : Brush
          => element is null ? null : BrushHelpers.ParseInvariant<TBrush>(element.GetAttributeAsString(attributeName), true);

        /// <summary>Tries to parse a brush from single element and its child text node.</summary>
        /// <typeparam name="TBrush">The type of the brush.</typeparam>
        /// <param name="element">The element.</param>
        /// <param name="elementName">Name of the element containing the brush definition as string</param>
        /// <returns>A value if parsing succeeded, <c>null</c> otherwise.</returns>
        public static TBrush? GetElementAsBrush<TBrush>(this XElement? element, XName elementName) where TBrush : Brush
          => element is null ? null : element.Element(elementName) is { } brushElem ? BrushHelpers.ParseInvariant<TBrush>(brushElem.Value, true) : default;

        /// <summary>Adds a child element for the given element name with a color value to the given parent element.</summary>
        /// <param name="element">The parent element.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="content">The content.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddElement(this XElement element, XName elementName, Color content)
        {
            element.AddElement(new XElement(elementName, content.ToStringInvariant()));
            return element;
        }

        /// <summary>Adds a child element for the given element name with a color value to the given parent element.</summary>
        /// <param name="element">The parent element.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="content">The content.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddElement(this XElement element, XName elementName, Color? content)
          => content is null ? element : element.AddElement(elementName, content.Value);

        /// <summary>Adds a child element for the given element name with a color value to the given parent element.</summary>
        /// <param name="element">The parent element.</param>
        /// <param name="condition">The condition for adding the element; if <c>true</c>, the element is added to the parent.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="content">The content.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, Color content)
          => condition ? element.AddElement(elementName, content) : element;

        /// <summary>Adds a child element for the given element name with a color value to the given parent element.</summary>
        /// <param name="element">The parent element.</param>
        /// <param name="condition">The condition for adding the element; if <c>true</c>, the element is added to the parent.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="content">The content.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddElementIf(this XElement element, bool condition, XName elementName, Color? content)
          => condition ? element.AddElement(elementName, content) : element;

        /// <summary>Adds the width and height attributes to the given element.</summary>
        /// <param name="element">The element to add the attributes to.</param>
        /// <param name="widthAttributeName">Name of the width attribute.</param>
        /// <param name="heightAttributeName">Name of the height attribute.</param>
        /// <param name="size">The size value to set.</param>
        /// <param name="format">Optional format string for the values. Default format string is "G", which can be signicantly slower than e.g. "F3". If the value '0' is meant to represent "UnsetValue" it may be safe to remove these attributes beforehand.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        /// <seealso cref="F:Ellevo.Presentation.XmlHelper.WidthAttributeName"/>
        /// <seealso cref="F:Ellevo.Presentation.XmlHelper.HeightAttributeName"/>
        public static XElement AddSizeAttributes(this XElement element, XName widthAttributeName, XName heightAttributeName, Size size, string? format = null)
        {
            element.Add(new XAttribute(widthAttributeName, size.Width.ToString(format ?? "G", System.Globalization.CultureInfo.InvariantCulture)));
            element.Add(new XAttribute(heightAttributeName, size.Height.ToString(format ?? "G", System.Globalization.CultureInfo.InvariantCulture)));
            return element;
        }

        /// <summary>Adds the left and top attributes to the given element.</summary>
        /// <param name="element">The element to add the attributes to.</param>
        /// <param name="leftAttributeName">Name of the left attribute.</param>
        /// <param name="topAttributeName">Name of the top attribute.</param>
        /// <param name="point">The point value to set.</param>
        /// <param name="format">Optional format string for the values. Default format string is "G", which can be signicantly slower than e.g. "F3". If the value '0' is meant to represent "UnsetValue" it may be safe to remove these attributes beforehand.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddPointAttributes(this XElement element, XName leftAttributeName, XName topAttributeName, Point point, string? format = null)
        {
            element.Add(new XAttribute(leftAttributeName, point.X.ToString(format ?? "G", System.Globalization.CultureInfo.InvariantCulture)));
            element.Add(new XAttribute(topAttributeName, point.Y.ToString(format ?? "G", System.Globalization.CultureInfo.InvariantCulture)));
            return element;
        }

        /// <summary>Adds the left, top, width, and height attributes to the given element.</summary>
        /// <param name="element">The element to add the attributes to.</param>
        /// <param name="leftAttributeName">Name of the left attribute.</param>
        /// <param name="topAttributeName">Name of the top attribute.</param>
        /// <param name="widthAttributeName">Name of the width attribute.</param>
        /// <param name="heightAttributeName">Name of the height attribute.</param>
        /// <param name="rect">The rect value to set.</param>
        /// <param name="format">Optional format string for the values. Default format string is "G", which can be signicantly slower than e.g. "F3". If the value '0' is meant to represent "UnsetValue" it may be safe to remove these attributes beforehand.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddRectAttributes(this XElement element, XName leftAttributeName, XName topAttributeName, XName widthAttributeName, XName heightAttributeName, Rect rect, string? format = null)
        {
            AddPointAttributes(element, leftAttributeName, topAttributeName, rect.Location, format);
            AddSizeAttributes(element, widthAttributeName, heightAttributeName, rect.Size, format);
            return element;
        }

        /// <summary>Adds the width and height attributes to the given element.</summary>
        /// <param name="element">The element to add the attributes to.</param>
        /// <param name="size">The size value to set.</param>
        /// <param name="format">Optional format string for the values. Default format string is "G", which can be signicantly slower than e.g. "F3". If the value '0' is meant to represent "UnsetValue" it may be safe to remove these attributes beforehand.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddSizeAttributes(this XElement element, Size size, string? format = null)
        {
            AddSizeAttributes(element, WidthAttributeName, HeightAttributeName, size, format);
            return element;
        }

        /// <summary>Adds the left and top attributes to the given element.</summary>
        /// <param name="element">The element to add the attributes to.</param>
        /// <param name="point">The point value to set.</param>
        /// <param name="format">Optional format string for the values. Default format string is "G", which can be signicantly slower than e.g. "F3". If the value '0' is meant to represent "UnsetValue" it may be safe to remove these attributes beforehand.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        /// <seealso cref="F:Ellevo.Presentation.XmlHelper.LeftAttributeName"/>
        /// <seealso cref="F:Ellevo.Presentation.XmlHelper.TopAttributeName"/>
        public static XElement AddPointAttributes(this XElement element, Point point, string? format = null)
        {
            AddPointAttributes(element, LeftAttributeName, TopAttributeName, point, format);
            return element;
        }

        /// <summary>Adds the left, top, width, and height attributes to the given element.</summary>
        /// <param name="element">The element to add the attributes to.</param>
        /// <param name="rect">The rect value to set.</param>
        /// <param name="format">Optional format string for the values. Default format string is "G", which can be signicantly slower than e.g. "F3". If the value '0' is meant to represent "UnsetValue" it may be safe to remove these attributes beforehand.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddRectAttributes(this XElement element, Rect rect, string? format = null)
        {
            AddRectAttributes(element, LeftAttributeName, TopAttributeName, WidthAttributeName, HeightAttributeName, rect, format);
            return element;
        }

        /// <summary>Adds a color attribute to the given element.</summary>
        /// <param name="element">The element.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="value">The value.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, Color value)
        {
            element.Add(new XAttribute(attributeName, value.ToStringInvariant()));
            return element;
        }

        /// <summary>Adds a color attribute to the given element.</summary>
        /// <param name="element">The element.</param>
        /// <param name="condition">Condition for which the element should be set (overwrite existing value), e.g. "true". If <c>false</c>, the new element is ignored but the existing element values stay as they are.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="value">The value.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, Color value)
          => condition ? element.AddAttribute(attributeName, value) : element;

        /// <summary>Adds a point attribute to the given element.</summary>
        /// <param name="element">The element.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="value">The value.</param>
        /// <param name="numberFormat">The number format, e.g. "F3". Null or empty string may be safe for normal values but is slow. The value '0' means "not set" and could safe overriden by a subsequently added element.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, Point value, string? numberFormat = null)
        {
            element.Add(new XAttribute(attributeName, value.ToStringInvariant(numberFormat)));
            return element;
        }

        /// <summary>Adds a point attribute to the given element.</summary>
        /// <param name="element">The element.</param>
        /// <param name="condition">Condition for which the element should be set (overwrite existing value), e.g. "true". If <c>false</c>, the new element is ignored but the existing element values stay as they are.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="value">The value.</param>
        /// <param name="numberFormat">The number format, e.g. "F3". Null or empty string may be safe for normal values but is slow. The value '0' means "not set" and could safe overriden by a subsequently added element.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, Point value, string? numberFormat = null)
          => condition ? element.AddAttribute(attributeName, value, numberFormat) : element;

        /// <summary>Adds a brush attribute to the given element.</summary>
        /// <param name="element">The element.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="value">The value.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddAttribute(this XElement element, XName attributeName, Brush value)
        {
            element.Add(new XAttribute(attributeName, value.ToStringInvariant()));
            return element;
        }

        /// <summary>Adds a brush attribute to the given element.</summary>
        /// <param name="element">The element.</param>
        /// <param name="condition">Condition for which the element should be set (overwrite existing value), e.g. "true". If <c>false</c>, the new element is ignored but the existing element values stay as they are.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="value">The value.</param>
        /// <returns>The parent element, for compact element construction.</returns>
        public static XElement AddAttributeIf(this XElement element, bool condition, XName attributeName, Brush value)
          => condition ? element.AddAttribute(attributeName, value) : element;

        /// <summary>Tries to parse a color from single string attribute.</summary>
        /// <param name="element">The element.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="ignoreAttributeNameCase">If set to <c>true</c> attribute name check is ignore-case.</param>
        /// <returns>A color if the parsing succeeds, <c>null</c> otherwise.</returns>
        public static Color? GetAttributeAsColor(this XElement? element, XName? attributeName, bool ignoreAttributeNameCase = false)
          => ColorHelpers.FromInvariantString(element != null ? element.GetAttributeAsString(attributeName, ignoreAttributeNameCase) : null);

        /// <summary>Tries to parse a thickness from single string attribute.</summary>
        /// <param name="element">The element.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="ignoreAttributeNameCase">If set to <c>true</c> attribute name check is ignore-case.</param>
        /// <returns>A thickness if the parsing succeeds, <c>null</c> otherwise.</returns>
        public static Thickness? GetAttributeAsThickness(this XElement? element, XName? attributeName, bool ignoreAttributeNameCase = false)
          => ThicknessHelpers.FromInvariantString(element != null ? element.GetAttributeAsString(attributeName, ignoreAttributeNameCase) : null);

        /// <summary>Tries to parse a color from the element text.</summary>
        /// <param name="element">The element.</param>
        /// <returns>A value if parsing succeeded, <c>null</c> otherwise.</returns>
        public static Color? GetElementTextAsColor(this XElement? element)
          => ColorHelpers.FromInvariantString(element != null ? element.GetElementText() : null);

        /// <summary>Tries to parse a thickness from the element text.</summary>
        /// <param name="element">The element.</param>
        /// <returns>A thickness if the parsing succeeds, <c>null</c> otherwise.</returns>
        public static Thickness? GetElementTextAsThickness(this XElement? element)
          => ThicknessHelpers.FromInvariantString(element != null ? element.GetElementText() : null);

        /// <summary>Tries to parse a color from single element and its child text node.</summary>
        /// <param name="element">The element.</param>
        /// <param name="elementName">Name of the element containing the color definition as string</param>
        /// <param name="ignoreElementNameCase">If set to <c>true</c> element name check is ignore-case.</param>
        /// <returns>A color if the parsing succeeds, <c>null</c> otherwise.</returns>
        public static Color? GetElementAsColor(this XElement? element, XName? elementName, bool ignoreElementNameCase = false)
          => ColorHelpers.FromInvariantString(element != null ? element.GetElementAsString(elementName, ignoreElementNameCase) : null);

        /// <summary>Tries to parse a thickness from single element and its child text node.</summary>
        /// <param name="element">The element.</param>
        /// <param name="elementName">Name of the element containing the thickness definition as string</param>
        /// <param name="ignoreElementNameCase">If set to <c>true</c> element name check is ignore-case.</param>
        /// <returns>A thickness if the parsing succeeds, <c>null</c> otherwise.</returns>
        public static Thickness? GetElementAsThickness(this XElement? element, XName? elementName, bool ignoreElementNameCase = false)
          => ThicknessHelpers.FromInvariantString(element != null ? element.GetElementAsString(elementName, ignoreElementNameCase) : null);


        /// <summary>Left</summary>
        public static readonly XName LeftAttributeName = (XName)"Left";
        /// <summary>Top</summary>
        public static readonly XName TopAttributeName = (XName)"Top";
        /// <summary>Width</summary>
        public static readonly XName WidthAttributeName = (XName)"Width";
        /// <summary>Height</summary>
        public static readonly XName HeightAttributeName = (XName)"Height";
    }
}
