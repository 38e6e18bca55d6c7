/*
 * Shows a FormattedText by drawing it into a DrawingVisual held as the base VisualElement's
 * Content, so assigning Text redraws at once.
 */
using System.Windows;
using System.Windows.Media;

namespace Ellevo.Windows.Controls
{
    public class FormattedTextElement : VisualElement
    {
        public FormattedTextElement()
        {
        }

        public FormattedTextElement(FormattedText text)
        {
            Text = text;
        }

        public FormattedText Text
        {
            get => _text;
            set
            {
                // Reference comparison: assigning the same instance again returns without
                // redrawing.
                if (_text == value)
                {
                    return;
                }

                _text = value;

                if (_text != null)
                {
                    // An existing DrawingVisual is reused; RenderOpen replaces its earlier
                    // drawing, the text is drawn at the origin, and handing the same visual back
                    // to Content is a no-op in that setter.
                    var drawingVisual = (Content as DrawingVisual) ?? new DrawingVisual();

                    using (DrawingContext dc = drawingVisual.RenderOpen())
                    {
                        dc.DrawText(_text, new Point());
                    }

                    Content = drawingVisual;
                }
                else
                {
                    Content = null;
                }
            }
        }

        private FormattedText _text;
    }
}
