/*
 * Helpers that create FormattedText with PixelsPerDip taken from a visual's DPI, apply optional
 * layout limits fluently and measure the ink bounds. TextFormatterToken reads PixelsPerDip once so
 * many texts for one visual skip repeated DPI lookups; its Dispose does nothing, so a using block
 * around it needs no cleanup.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Ellevo.Presentation
{
    public static class FormattedTextHelper
    {
        /// <summary>
        /// Trims the overhangs from the layout box. Example: Width 100, OverhangLeading 2,
        /// OverhangTrailing 3 gives x 2 and width 95; Height 20, OverhangAfter -4, Extent 14 gives
        /// top 20 - 4 - 14 = 2 and height 14.
        /// </summary>
        public static Rect GetBoundingBox(this FormattedText text)
        {
            double width = text.Width - text.OverhangTrailing - text.OverhangLeading,
                   height = text.Extent,

                   left = text.OverhangLeading,
                   top = text.Height + text.OverhangAfter - text.Extent;

            return new Rect(new Point(left, top), new Size(width, height));
        }

        /// <summary>
        /// TextFormattingMode defaults to Display when not given.
        /// </summary>
        public static FormattedText MakeFormattedText(Visual visual, string textToFormat, CultureInfo culture, FlowDirection flowDirection, Typeface typeface, double emSize, Brush foreground, NumberSubstitution numberSubstitution = null, TextFormattingMode? textFormattingMode = null)
        {
            double pixelsPerDip = VisualTreeHelper.GetDpi(visual).PixelsPerDip;

            var text = new FormattedText(textToFormat, culture, flowDirection, typeface, emSize, foreground, numberSubstitution, textFormattingMode ?? TextFormattingMode.Display, pixelsPerDip);
            return text;
        }

        /// <summary>
        /// Applies only the arguments that have values and returns the same instance for chaining.
        /// </summary>
        public static FormattedText Configure(this FormattedText text, int? maxTextWidth = null, int? maxLineCount = null, TextTrimming? trimming = null, TextAlignment? textAlignment = null)
        {
            if (maxTextWidth.HasValue)
            {
                text.MaxTextWidth = maxTextWidth.Value;
            }
            if (maxLineCount.HasValue)
            {
                text.MaxLineCount = maxLineCount.Value;
            }
            if (trimming.HasValue)
            {
                text.Trimming = trimming.Value;
            }
            if (textAlignment.HasValue)
            {
                text.TextAlignment = textAlignment.Value;
            }

            return text;
        }

        public static TextFormatterToken ForVisual(Visual visual) => new TextFormatterToken(visual);
        
        public readonly struct TextFormatterToken : IDisposable
        {
            readonly double _pixelsPerDip;
            
            public TextFormatterToken(Visual visual)
            {
                _pixelsPerDip = VisualTreeHelper.GetDpi(visual).PixelsPerDip;
            }
            
            public FormattedText Make(string textToFormat, CultureInfo culture, FlowDirection flowDirection, Typeface typeface, double emSize, Brush foreground, NumberSubstitution numberSubstitution = null, TextFormattingMode? textFormattingMode = null)
            {
                return new FormattedText(textToFormat, culture, flowDirection, typeface, emSize, foreground, numberSubstitution, textFormattingMode ?? TextFormattingMode.Display, _pixelsPerDip);
            }
            
            /// <summary>
            /// Ignores the captured PixelsPerDip and does a fresh DPI lookup on the visual passed
            /// in.
            /// </summary>
            public FormattedText Make(Visual visual, string textToFormat, CultureInfo culture, FlowDirection flowDirection, Typeface typeface, double emSize, Brush foreground, NumberSubstitution numberSubstitution = null, TextFormattingMode? textFormattingMode = null)
            {
                return FormattedTextHelper.MakeFormattedText(visual, textToFormat, culture, flowDirection, typeface, emSize, foreground, numberSubstitution, textFormattingMode);
            }
            
            public void Dispose() { }
        }
    }
}
