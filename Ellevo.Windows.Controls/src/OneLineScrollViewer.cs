/*
 * A ScrollViewer whose mouse wheel moves one line per notch instead of the default wheel step.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// ScrollViewer with mouse wheel single-line scrolling instead of the
    /// page scrolling default behavior.
    /// </summary>
    public class OneLineScrollViewer : ScrollViewer
    {
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // An event another handler already marked as handled scrolls nothing.
            if (e.Handled) return;
            // When the scroll info cannot scroll vertically, the event stays unhandled and bubbles
            // to outer elements.
            if (ScrollInfo != null)
            {
                if (ScrollInfo.CanVerticallyScroll)
                {
                    // A negative delta, from turning the wheel toward the user, scrolls down; a
                    // zero or positive delta scrolls up.
                    if (e.Delta < 0)
                    {
                        ScrollInfo.LineDown();
                        e.Handled = true;
                    }
                    else
                    {
                        ScrollInfo.LineUp();
                        e.Handled = true;
                    }
                }
            }
            else
            {
                if (e.Delta < 0)
                {
                    LineDown();
                    e.Handled = true;
                }
                else
                {
                    LineUp();
                    e.Handled = true;
                }
            }
        }
    }
}
