/*
 * Attached properties let a RichTextBox show a string as one paragraph, split into inlines by an
 * attached TextHighlighter or held in a single Run. Setting PlainText rebuilds the document;
 * setting TextHighlighter sends the current text back through the same rebuild, so the two can be
 * set in either order. Elements other than a RichTextBox store the values, but nothing is
 * rendered.
 */
namespace Ellevo.Windows.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;


    public static class RichTextBoxHelper
    {
        public static readonly DependencyProperty PlainTextProperty =
            DependencyProperty.RegisterAttached("PlainText", typeof(string), typeof(RichTextBoxHelper), new FrameworkPropertyMetadata(PlainTextPropertyChangedCallback));

        public static readonly DependencyProperty TextHighlighterProperty =
            DependencyProperty.RegisterAttached("TextHighlighter", typeof(TextHighlighter), typeof(RichTextBoxHelper), new FrameworkPropertyMetadata(TextHighlighterPropertyChangedCallback));

        public static string GetPlainText(DependencyObject obj)
        {
            return obj.GetValue(PlainTextProperty) as string;
        }

        public static void SetPlainText(DependencyObject obj, string value)
        {
            obj.SetValue(PlainTextProperty, value);
        }

        private static void PlainTextPropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj is RichTextBox rtb)
            {
                // Clearing comes first, so earlier content, including anything typed into the box,
                // is replaced, and a null, empty or whitespace-only value leaves the document
                // empty.
                rtb.Document.Blocks.Clear();

                if (args.NewValue is string newValue && !string.IsNullOrWhiteSpace(newValue))
                {
                    Paragraph paragraph = new Paragraph();
                    // The highlighter is read from the control each time the text is rebuilt, not
                    // captured when it is set.
                    if (rtb.GetValue(TextHighlighterProperty) is TextHighlighter highliter)
                    {
                        paragraph.Inlines.AddRange(highliter.HighlightText(newValue));
                    }
                    else
                    {
                        paragraph.Inlines.Add(new Run(newValue));
                    }

                    rtb.Document.Blocks.Add(paragraph);
                }
            }
        }

        public static TextHighlighter GetTextHighlighter(DependencyObject obj)
        {
            return obj.GetValue(TextHighlighterProperty) as TextHighlighter;
        }

        public static void SetTextHighlighter(DependencyObject obj, TextHighlighter value)
        {
            obj.SetValue(TextHighlighterProperty, value);
        }

        private static void TextHighlighterPropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // The plain text is shown again, through the new highlighter or without one.
            if (obj is RichTextBox rtb && rtb.GetValue(PlainTextProperty) is string plainText && !string.IsNullOrWhiteSpace(plainText))
            {
                // Old and new values are both the current text; the callback reads only NewValue,
                // so this simply forces a rebuild.
                PlainTextPropertyChangedCallback(rtb, new DependencyPropertyChangedEventArgs(PlainTextProperty, plainText, plainText));
            }
        }
    }
}
