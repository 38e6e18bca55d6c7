/*
 * Immutable value describing text highlighting: two keyword lists, back and front, whole-word and
 * case-sensitivity switches, and a background and foreground color for each list. Colors not given
 * fall back to Theme.TextHighlighting, with the Secondary colors for back keywords and the Primary
 * colors for front keywords. FromXml and ToXML map the object to one XML element with one
 * attribute per value and the keyword lists joined by semicolons. Equals and GetHashCode give
 * value equality over all eight fields.
 */
namespace Ellevo.Windows.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media;
    using System.Xml.Linq;

    using QuadeRex;
    using Ellevo.Theming;
    using Ellevo.Presentation;

    public class TextHighlightSettings : System.IEquatable<TextHighlightSettings>
    {
        public const string TextHighlightSettingsTag = "TextHighlightSettings";
        
        /// <summary>
        /// Lists are stored as passed, without a copy in this class; null means no list and is not
        /// equal to an empty list in Equals.
        /// </summary>
        public readonly IEnumerable<string> BackKeywords;
        public readonly IEnumerable<string> FrontKeywords;

        public readonly bool WholeWords;
        public readonly bool CaseSensitive;

        public readonly Color BackBackgroundColor;
        public readonly Color BackForegroundColor;
        public readonly Color FrontBackgroundColor;
        public readonly Color FrontForegroundColor;

        /// <summary>
        /// Passes the theme colors directly, giving the same result as the other constructor called
        /// with four null colors.
        /// </summary>
        public TextHighlightSettings(
            IEnumerable<string> backKeywords,
            IEnumerable<string> frontKeywords,
            bool wholeWords,
            bool caseSensitive)
            : this(
                  backKeywords,
                  frontKeywords,
                  wholeWords,
                  caseSensitive,
                  Theme.TextHighlighting.SecondaryCounter,
                  Theme.TextHighlighting.Secondary,
                  Theme.TextHighlighting.PrimaryCounter,
                  Theme.TextHighlighting.Primary)
        {
        }


        /// <summary>
        /// Each null color takes the theme color on its line; a given color is kept as is, even
        /// when it matches the theme value.
        /// </summary>
        public TextHighlightSettings(
            IEnumerable<string> backKeywords,
            IEnumerable<string> frontKeywords,
            bool wholeWords,
            bool caseSensitive,
            Color? backBackground,
            Color? backForeground,
            Color? frontBackground,
            Color? frontForeground)
        {
            BackKeywords = backKeywords;
            FrontKeywords = frontKeywords;
            WholeWords = wholeWords;
            CaseSensitive = caseSensitive;

            BackBackgroundColor = backBackground ?? Theme.TextHighlighting.SecondaryCounter;
            BackForegroundColor = backForeground ?? Theme.TextHighlighting.Secondary;

            FrontBackgroundColor = frontBackground ?? Theme.TextHighlighting.PrimaryCounter;
            FrontForegroundColor = frontForeground ?? Theme.TextHighlighting.Primary;
        }

        #region Xml-Serialization
        /// <summary>
        /// Attribute names shared by FromXml and ToXML; renaming one makes stored XML lose that
        /// value when read.
        /// </summary>
        private const string BackKeywordsTag = "BackKeywords";
        private const string FrontKeywordsTag = "FrontKeywords";
        private const string WholeWordsTag = "WholeWords";
        private const string CaseSensitiveTag = "CaseSensitive";
        private const string BackBackgroundColorTag = "BackBackgroundColor";
        private const string BackForegroundColorTag = "BackForegroundColor";
        private const string FrontBackgroundColorTag = "FrontBackgroundColor";
        private const string FrontForegroundColorTag = "FrontForegroundColor";
        
        public static TextHighlightSettings FromXml(XElement element)
        {
            string backKeywordsString = element.GetAttributeAsString(BackKeywordsTag, false);
            // Splitting on ';' means a keyword that itself contains ';' comes back as two
            // keywords; a null string leaves the array null.
            string[] backKeywords = backKeywordsString?.Split(';');

            string frontKeywordsString = element.GetAttributeAsString(FrontKeywordsTag, false);
            string[] frontKeywords = frontKeywordsString?.Split(';');

            bool wholeWords = element.GetAttributeAsBool(WholeWordsTag, false);
            bool caseSensitive = element.GetAttributeAsBool(CaseSensitiveTag, false);

            // These go to the nullable color parameters, where null selects the theme color.
            var backBackground = element.GetAttributeAsColor(BackBackgroundColorTag);
            var backForeground = element.GetAttributeAsColor(BackForegroundColorTag);
            
            var frontBackground = element.GetAttributeAsColor(FrontBackgroundColorTag);
            var frontForeground = element.GetAttributeAsColor(FrontForegroundColorTag);

            return new TextHighlightSettings(
                backKeywords,
                frontKeywords,
                wholeWords,
                caseSensitive,
                backBackground,
                backForeground,
                frontBackground,
                frontForeground);
        }

        public XElement ToXML()
        {
            var element = new XElement(TextHighlightSettingsTag);

            // A null list and an empty list both write no attribute, so they give the same XML,
            // while Equals tells them apart.
            if (BackKeywords != null && BackKeywords.Any())
            {
                element.AddAttribute(BackKeywordsTag, string.Join(";", BackKeywords));
            }

            if (FrontKeywords != null && FrontKeywords.Any())
            {
                element.AddAttribute(FrontKeywordsTag, string.Join(";", FrontKeywords));
            }
            
            element.AddAttribute(WholeWordsTag, WholeWords);
            element.AddAttribute(CaseSensitiveTag, CaseSensitive);

            // All four colors are written, theme defaults included, so reading the XML back keeps
            // these colors even if the theme changes later.
            element.AddAttribute(BackBackgroundColorTag, BackBackgroundColor);
            element.AddAttribute(BackForegroundColorTag, BackForegroundColor);
            element.AddAttribute(FrontBackgroundColorTag, FrontBackgroundColor);
            element.AddAttribute(FrontForegroundColorTag, FrontForegroundColor);

            return element;
        }
        #endregion

        #region Equality

        public override bool Equals(object other)
        {
            // Any object that is not a TextHighlightSettings becomes null through the as cast and
            // compares unequal.
            return this.Equals(other as TextHighlightSettings);
        }

        public bool Equals(TextHighlightSettings other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The scalar and color checks run before the keyword sequences, which are the costlier
            // comparison.
            if (WholeWords != other.WholeWords
                || CaseSensitive != other.CaseSensitive

                || BackBackgroundColor != other.BackBackgroundColor
                || BackForegroundColor != other.BackForegroundColor
                || FrontBackgroundColor != other.FrontBackgroundColor
                || FrontForegroundColor != other.FrontForegroundColor)
            {
                return false;
            }

            // SequenceEqual compares in order with default string equality, so ["a","b"] and
            // ["b","a"] differ, as do "A" and "a" whatever CaseSensitive says; null against an
            // empty list also gives false.
            bool sameBackKeywords = (BackKeywords == null && other.BackKeywords == null)
                                    || (BackKeywords != null && other.BackKeywords != null && BackKeywords.SequenceEqual(other.BackKeywords));
            
            if (!sameBackKeywords)
            {
                return false;
            }

            bool sameFrontKeywords = (FrontKeywords == null && other.FrontKeywords == null)
                                    || (FrontKeywords != null && other.FrontKeywords != null && FrontKeywords.SequenceEqual(other.FrontKeywords));

            if (!sameFrontKeywords)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the same eight values as Equals; a field added to one must be added to the other so
        /// that equal objects keep equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(
                WholeWords,
                CaseSensitive,

                BackBackgroundColor,
                BackForegroundColor,
                FrontBackgroundColor,
                FrontForegroundColor,

                HashCodeUtils.Combine<string>(BackKeywords),
                HashCodeUtils.Combine<string>(FrontKeywords));
        }
        #endregion
    }
}
