using System;
using System.Windows;
using System.Windows.Controls;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// A stack panel all of whose children are superimposed onto one another, allowing layering their contents.
    /// This is useful for animating between a collection of a contents when one is made visible or another becomes
    /// invisible.
    /// </summary>
    public class SlideStack : Panel
    {
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            var rect = new Rect(new Point(), arrangeSize);
            foreach (UIElement element in InternalChildren)
            {
                var fe = element as FrameworkElement;
                var horizAlignment = (HorizontalAlignment) (fe?.HorizontalAlignment ?? HorizontalAlignment.Stretch);
                var vertAlignment = (VerticalAlignment) (fe?.VerticalAlignment ?? VerticalAlignment.Stretch);
                 
                if (ShouldArrangeElement(element))
                {
                    //- ARRANGE ACTUAL RECT
                    // Per FrameworkElement: "In custom implementations of MeasureOverride and ArrangeOverride, the 
                    // parameters may be positive infinity if the parent element is trying to determine the desired 
                    // size of the element (MeasureOverride) or set the final rendered size of the element 
                    // (ArrangeOverride) based on desired size and content size."
                    // This means that the HorizontalAlignment or VerticalAlignment proper attributes representing
                    // "Stretch" are not relevant to the final rendered size of the child element, and any desired 
                    // alignment or stretching must be determined by the parent panel.
                    // Computing the arrange rect based on the requested alignment is necessary:
                    //   * the rendered size can never work out as right/bottom aligned if we don't explicitly set it in a rect
                    //  * the infinite width/height will be passed to the child element's ArrangeOverride function,
                    //     which per the above quote DOES NOT INDICATE STRETCHING of any kind. In fact since it is passing
                    //     infinity, we MUST set a non-infinite actual number here that reflects that stretching.
                    var arrangeRect = rect;
                    if (horizAlignment != HorizontalAlignment.Stretch ||
                        vertAlignment != VerticalAlignment.Stretch)
                    {
                        // Constrain the desired Size by the available width and height (arrangeSize)
                        var desiredSize = fe.DesiredSize;
                        desiredSize =
                            new Size(Math.Min(desiredSize.Width, arrangeSize.Width),
                                     Math.Min(desiredSize.Height, arrangeSize.Height));
                        // Right/Bottom and Center are explicit alignment positions, Stretch fills the available
                        // size; anything else is left at the arrangeRect origin (0,0)
                        var x = 0.0;
                        var y = 0.0;
                        switch (horizAlignment)
                        {        
                            case HorizontalAlignment.Right:
                                x = arrangeSize.Width - desiredSize.Width;
                                break;
                            case HorizontalAlignment.Center:
                                x = Math.Floor((arrangeSize.Width - desiredSize.Width) / 2);
                                break;
                            case HorizontalAlignment.Stretch:
                                desiredSize.Width = arrangeSize.Width;
                                break;
                        }
                        switch (vertAlignment)
                        {
                            case VerticalAlignment.Bottom:
                                y = arrangeSize.Height - desiredSize.Height;
                                break;
                            case VerticalAlignment.Center:
                                y = Math.Floor((arrangeSize.Height - desiredSize.Height) / 2);
                                break;
                            case VerticalAlignment.Stretch:
                                desiredSize.Height = arrangeSize.Height;
                                break;
                        }
                        arrangeRect = new Rect(new Point(x, y), desiredSize);
                    }
                    element.Arrange(arrangeRect);
                    //- END: ARRANGE ACTUAL RECT
                }
                else
                {
                    if (element is FrameworkElement fe1)
                    {
                        var elementRect = fe1.GetRect();
                        fe1.Arrange(elementRect);
                    }
                    else
                    {
                        element.Arrange(new Rect());
                    }
                }
            }
            return arrangeSize;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            double maxWidth = 0.0;
            double maxHeight = 0.0;
            foreach (UIElement element in InternalChildren)
            {
                element.Measure(constraint);
                var desiredSize = element.DesiredSize;
                maxWidth = Math.Max(maxWidth, desiredSize.Width);
                maxHeight = Math.Max(maxHeight, desiredSize.Height);
            }
            return new Size(maxWidth, maxHeight);
        }

        private static bool ShouldArrangeElement(UIElement element) => element != null && element.Visibility != Visibility.Collapsed;
    }
}
