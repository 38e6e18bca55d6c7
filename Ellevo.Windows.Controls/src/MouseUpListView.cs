/*
 * List item containers that delay the click handling on an already selected item from button press
 * to button release, plus a ListBox and a ListView that generate them. Pressing a selected item
 * only records the point; releasing replays the base press handling if no drag took place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    public class MouseUpListViewItem : ListViewItem
    {
        private Point? _leftMouseButtonDownPoint;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (e.Handled)
                return;

            if (IsSelected)
            {
                _leftMouseButtonDownPoint = e.GetPosition(this);
                // Marking the press handled skips the base selection handling, so pressing a
                // selected item leaves the current selection as it is until the button is
                // released.
                e.Handled = true;

                if (Focusable)
                    Focus();
            }
            else
                base.OnMouseLeftButtonDown(e);
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            _leftMouseButtonDownPoint = null;

            base.OnLostMouseCapture(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_leftMouseButtonDownPoint != null)
            {
                try
                {
                    var newPoint = e.GetPosition(this);
                    // Replays the press handling only for a release inside the item with movement
                    // under the drag threshold, i.e. a plain click rather than a drag.
                    if (this.ContainsPoint(newPoint) && !DragSourceHelper.IsMouseMovementOverDragThreshold(_leftMouseButtonDownPoint.Value, newPoint))
                        base.OnMouseLeftButtonDown(e);
                }
                finally
                {
                    _leftMouseButtonDownPoint = null;
                }
            }

            base.OnMouseLeftButtonUp(e);
        }
    }

    public class MouseUpListBox : ListBox
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MouseUpListViewItem();
        }
    }

    public class MouseUpListView : ListView
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MouseUpListViewItem();
        }
    }
}
