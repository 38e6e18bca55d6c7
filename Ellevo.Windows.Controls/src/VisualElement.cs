/*
 * Element that hosts at most one Visual as its sole visual child, with ContentSize estimating how
 * much room that visual covers measured from the origin.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Provides a container for a Visual and a UIElement
    /// </summary>
    public class VisualElement : UIElement
    {
        private Visual _content;

        public VisualElement()
        {

        }

        static VisualElement()
        {
            // Overrides the AllowDrop default for this type with QuadeRex.BooleanBoxes.TrueBox.
            AllowDropProperty.OverrideMetadata(typeof(VisualElement), new FrameworkPropertyMetadata(QuadeRex.BooleanBoxes.TrueBox));
        }

        public Visual Content
        {
            get => _content;
            set
            {
                if (value == _content)
                {
                    return;
                }

                // The old visual is detached before the new one is attached, because a visual can
                // belong to only one parent.
                if (_content != null)
                {
                    RemoveVisualChild(_content);
                }

                _content = value;

                if (_content != null)
                {
                    AddVisualChild(_content);
                }
            }
        }

        protected override int VisualChildrenCount => _content != null ? 1 : 0;

        protected override Visual GetVisualChild(int index)
        {
            return _content;
        }

        public Size ContentSize
        {
            get
            {
                if (_content != null)
                {
                    if (_content is ContainerVisual containerVisual)
                    {
                        Rect bounds = Rect.Union(containerVisual.ContentBounds, containerVisual.DescendantBounds);

                        // Measured from the origin using the far edges of the drawing and its
                        // descendants: bounds at (10,5) sized 30 by 20 give 40 by 25. Empty bounds
                        // have a Right and Bottom of negative infinity, which clamp to zero.
                        return new Size(Math.Max(0, bounds.Right), Math.Max(0, bounds.Bottom));
                    }

                    if (_content is FrameworkElement fe)
                    {
                        return new Size(fe.ActualWidth, fe.ActualHeight);
                    }
                }

                // No content, or a visual that is neither kind above, reports zero size.
                return new Size(0, 0);
            }
        }
    }
}
