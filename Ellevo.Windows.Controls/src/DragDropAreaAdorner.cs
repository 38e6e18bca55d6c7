/*
 * Draws a shaded rectangle over the whole render area of the adorned element and, when
 * RenderBorder is set, a 3-unit frame made of four filled strips. Unset brushes fall back to the
 * brush of DragDropInsertionAdorner.DefaultPen for the border and to a static default for the
 * background. Freezable brushes given to the setters are stored as frozen copies.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Shows an area of an element by drawing a rectangle around it and shading the area.
    /// </summary>
    public class DragDropAreaAdorner : ThunderBaseAdorner
    {
        /// <summary>Gets / sets if the border around the element under the
        /// adorner is visible.</summary>
        public bool RenderBorder { get; set; }

        /// <summary>Gets / sets the brush that is used to render the border.</summary>
        public Brush BorderBrush
        {
            get
            {
                // With no brush set, the border matches the insertion line's colour.
                return _borderBrush ?? DragDropInsertionAdorner.DefaultPen.Brush;
            }
            set
            {
                if (value != _borderBrush)
                {
                    // GetAsFrozen copies the brush, so the caller's own brush is never frozen and
                    // stays editable; a brush that is already frozen or can't be frozen is stored
                    // as it is.
                    if (value != null && value.CanFreeze && !value.IsFrozen)
                    {
                        _borderBrush = value.GetAsFrozen() as Brush;
                    }
                    else
                    {
                        _borderBrush = value;
                    }
                }
            }
        }

        /// <summary>Gets / sets the brush that is used to render the background.</summary>
        public Brush BackgroundBrush
        {
            get
            {
                return _backgroundBrush ?? __defaultBackgroundBrush;
            }
            set
            {
                if (value != _backgroundBrush)
                {
                    if (value != null && value.CanFreeze && !value.IsFrozen)
                    {
                        _backgroundBrush = value.GetAsFrozen() as Brush;
                    }
                    else
                    {
                        _backgroundBrush = value;
                    }
                }
            }
        }

        /// <summary>
        /// Render the adorner.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var size       = AdornedElement.RenderSize;
            var renderRect = new Rect(new Point(0, 0), size);
            // An element that has not been laid out, or has zero width or height, gets no shading
            // or border.
            if (size.Width > 0 && size.Height > 0)
            {
                // The pen is null, so only the fill is drawn and no outline is added to the shaded
                // area.
                drawingContext.DrawRectangle(BackgroundBrush, null, renderRect);

                if (RenderBorder)
                {
                    var borderBrush = BorderBrush;

                    // The left and right strips span the full height; they are drawn first.
                    drawingContext.DrawRectangle(borderBrush, null, renderRect.SetWidth(3));
                    drawingContext.DrawRectangle(borderBrush, null, renderRect.ReduceToWidth(3));

                    // remove horizontal parts
                    renderRect = renderRect.TrimHorizontal(3, 3);
                    // The top and bottom strips use the rect that was trimmed by 3 on each side,
                    // so they fit between the side strips.
                    drawingContext.DrawRectangle(borderBrush, null, renderRect.SetHeight(3));
                    drawingContext.DrawRectangle(borderBrush, null, renderRect.ReduceToHeight(3));
                }
            }
        }

        public DragDropAreaAdorner(UIElement adornedElement,
                                          AdornerLayer adornerLayer) : base(adornedElement, adornerLayer)
        {
            // Adorners start with the border shown; callers turn it off after construction.
            RenderBorder = true;
        }       
        
        private Brush _borderBrush;
        private Brush _backgroundBrush;

        private static readonly SolidColorBrush __defaultBackgroundBrush;

        static DragDropAreaAdorner()
        {
            // Alpha 40 out of 255 keeps the shading mostly transparent, so the element stays
            // visible underneath.
            __defaultBackgroundBrush = BrushFactory.Solid(Color.FromArgb(40, 238, 74, 40));
        }        
    }
}
