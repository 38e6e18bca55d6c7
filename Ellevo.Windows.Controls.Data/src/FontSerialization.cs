/*
 * Converts a WPF Typeface to an XML element and back. The element holds the family, style, weight
 * and stretch as invariant strings, plus an optional size. Saving formats values through shared
 * converter instances. Loading matches each attribute by name against lists of known values taken
 * from the FontStyles, FontWeights and FontStretches static properties. Any attribute that is
 * missing or not recognised falls back to a system message-font default. A family name that is
 * empty or too long counts as missing in both directions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Diagnostics;
using QuadeRex.Reflection;

namespace Ellevo.Windows.Controls.Data
{
    public static class FontSerialization
    {
        /// <summary>
        /// Longest family name accepted, checked on both save and load; exactly 4096 characters
        /// passes, while a 5000-character FontFamily attribute loads as the system message font
        /// family.
        /// </summary>
        private const int FontFamilyMaxLength = 4096;

        // This is static because FontStyleConverter stateless I'm guessing, however they do not call
        // FontStyleConverter members static, so there is no saying that a derived class override
        // will not keep things static.  To improve performance and garbage collection we do
        // not create new instances, however if this becomes a problem the below isn't necessary.
        private static readonly FontStyleConverter __styleConverter = new FontStyleConverter();
        private static readonly FontWeightConverter __weightConverter = new FontWeightConverter();
        private static readonly FontStretchConverter __stretchConverter = new FontStretchConverter();

        /// <summary>
        /// Filled once at type initialisation from the public static properties of FontStyles.
        /// Parsing compares attribute text with each entry's ToString, so only those names (for
        /// example "Italic") are recognised, ignoring case.
        /// </summary>
        public static readonly ReadOnlyCollection<FontStyle> KnownFontStyles =
            new List<FontStyle>(MemberValueExtractor.GetStaticMemberValues<FontStyle>(typeof(FontStyles), BindingFlags.Public, MemberTypes.Property)).AsReadOnly();
        public static readonly ReadOnlyCollection<FontWeight> KnownFontWeights =
            new List<FontWeight>(MemberValueExtractor.GetStaticMemberValues<FontWeight>(typeof(FontWeights), BindingFlags.Public, MemberTypes.Property)).AsReadOnly();
        public static readonly ReadOnlyCollection<FontStretch> KnownFontStretches =
            new List<FontStretch>(MemberValueExtractor.GetStaticMemberValues<FontStretch>(typeof(FontStretches), BindingFlags.Public, MemberTypes.Property)).AsReadOnly();

        public static readonly XName SizeAttributeName = "Size";
        /// <summary>
        /// Used whenever a caller passes a null elementName, on both the serialize paths and the
        /// error path.
        /// </summary>
        public static readonly XName ElementName = "Typeface";

        /// <summary>
        /// Chains one attribute per typeface part onto a new element; a family name rejected by
        /// GetValidFontName is passed on as null. Any exception while converting drops all font
        /// attributes but still returns an element with the same name and size, so callers always
        /// get an element back.
        /// </summary>
        public static XElement SerializeToXElement(this Typeface typeface, double? fontSize = null, string elementName = null)
        {
            try
            {
                return new XElement(elementName ?? ElementName)
                    .AddAttribute("FontFamily", GetValidFontName(typeface.FontFamily))
                    .AddAttribute("FontStyle", __styleConverter.ConvertToInvariantString(typeface.Style))
                    .AddAttribute("FontWeight", __weightConverter.ConvertToInvariantString(typeface.Weight))
                    .AddAttribute("FontStretch", __stretchConverter.ConvertToInvariantString(typeface.Stretch))
                    .AddAttribute(SizeAttributeName, fontSize);
            }
            catch (Exception ex)
            {
                // The error is traced and asserted in debug builds rather than rethrown, so a bad
                // typeface ends up as an element that loads back as system defaults.
                TraceExt.TraceErrorWithDebugAssert("An error occurred trying to serialize typeface: " + ex);
                return new XElement(elementName ?? ElementName).AddAttribute(SizeAttributeName, fontSize);
            }
        }

        public static XElement SerializeToXElement(Control control, double? fontSize = null, string elementName = null)
        {
            // The typeface is built from the control by TypefaceHelpers; the size is not read from
            // the control and comes only from the caller.
            return SerializeToXElement(TypefaceHelpers.TypefaceFromControl(control), fontSize, elementName);
        }

        public static Typeface DeserializeFromXElement(XElement element)
        {
            return DeserializeFromXElement(element, out double? _);
        }

        /// <summary>
        /// A null element gives a null typeface and a null fontSize. Style and weight fall back to
        /// the system message font values, and stretch falls back to Normal, each on its own. For
        /// example, FontFamily="Arial" FontWeight="bold" with no style gives Arial, the message
        /// font style, Bold and Normal.
        /// </summary>
        public static Typeface DeserializeFromXElement(XElement element, out double? fontSize)
        {
            fontSize = element?.GetAttributeAsDouble(SizeAttributeName);
            if (element != null)
            {
                var style = TryParseFontStyle(element.GetAttributeAsString("FontStyle"));
                var weight = TryParseFontWeight(element.GetAttributeAsString("FontWeight"));
                var stretch = TryParseFontStretch(element.GetAttributeAsString("FontStretch"));

                var fontFamily = TryParseFontFamily(element.GetAttributeAsString("FontFamily"));
                if (fontFamily != null)
                {
                    // The system message font family is passed as the fallback family, so
                    // characters the stored family lacks are drawn from it.
                    return new Typeface(
                        fontFamily,
                        style ?? SystemFonts.MessageFontStyle,
                        weight ?? SystemFonts.MessageFontWeight,
                        stretch ?? FontStretches.Normal,
                        SystemFonts.MessageFontFamily);
                }

                // if we couldn't parse fontFamily - we need to build Typeface using default system Fontfamily
                return new Typeface(
                        SystemFonts.MessageFontFamily,
                        style ?? SystemFonts.MessageFontStyle,
                        weight ?? SystemFonts.MessageFontWeight,
                        stretch ?? FontStretches.Normal);
            }

            return null;
        }

        /// <summary>
        /// Builds a FontFamily from any name that passes the length check, without checking that
        /// such a font is installed.
        /// </summary>
        private static FontFamily TryParseFontFamily(string fontName)
        {
            fontName = GetValidFontName(fontName);
            if (fontName != null)
                return new FontFamily(fontName);
            return null;
        }

        public static FontStyle? TryParseFontStyle(string style)
        {
            return TryParseFromListOfKnown(style, StringComparer.OrdinalIgnoreCase, KnownFontStyles);
        }

        public static FontWeight? TryParseFontWeight(string weight)
        {
            return TryParseFromListOfKnown(weight, StringComparer.OrdinalIgnoreCase, KnownFontWeights);
        }

        public static FontStretch? TryParseFontStretch(string stretch)
        {
            return TryParseFromListOfKnown(stretch, StringComparer.OrdinalIgnoreCase, KnownFontStretches);
        }

        /// <summary>
        /// Linear scan that returns the first known value whose ToString equals the text. A null
        /// value or list gives null, and a null comparer means ordinal comparison. Matching is by
        /// name only, so a weight the converter wrote as a number, such as "650", finds no entry
        /// and loads as the system default.
        /// </summary>
        private static T? TryParseFromListOfKnown<T>(string value, IEqualityComparer<string> comparer, IEnumerable<T> knownValues) where T : struct
        {
            if (value == null || knownValues == null)
                return null;

            if (comparer == null)
                comparer = StringComparer.Ordinal;
            foreach (var known in knownValues)
            {
                if (comparer.Equals(value, known.ToString()))
                    return known;
            }

            return null;
        }

        /// <summary>
        /// A null family gives null through the null-conditional Source access.
        /// </summary>
        private static string GetValidFontName(FontFamily fontFamily)
        {
            return GetValidFontName(fontFamily?.Source);
        }

        /// <summary>
        /// Returns the name unchanged when it is 1 to 4096 characters long, otherwise null.
        /// </summary>
        private static string GetValidFontName(string fontName)
        {
            // is empty or too long.
            if (!(!string.IsNullOrEmpty(fontName) && (fontName.Length <= FontFamilyMaxLength)))
                return null;
            return fontName;
        }
    }
}
