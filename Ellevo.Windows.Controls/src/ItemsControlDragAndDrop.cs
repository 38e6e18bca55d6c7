/*
 * Lets a user reorder an ItemsControl's items by dragging them within the same control, switched
 * on through an attached boolean. A left press stores its point in a private read-only attached
 * property. Once the mouse moves past the system drag distance, a packet describing the pressed
 * item is built and a copy-or-move drag starts from the control. While the drag is over that
 * control, each enter or over event moves the item to the index under the pointer, so the list
 * reorders live. A drop keeps the last position; leaving the control's bounds puts the item back
 * at its original index.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Only static members: all state lives in attached properties on each ItemsControl and in the
    /// drag packet.
    /// </summary>
    public class ItemsControlDragAndDrop
    {
        /// <summary>
        /// Setting this to true on an ItemsControl hooks the mouse and drag handlers; setting it
        /// back to false unhooks them.
        /// </summary>
        public static readonly DependencyProperty AllowReorderProperty =
            DependencyProperty.RegisterAttached(
                "AllowReorder",
                typeof(bool),
                typeof(ItemsControlDragAndDrop),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.None, OnAllowReorderChanged));

        /// <summary>
        /// When true (the default), the dragged item's container is given a minimum size while it
        /// moves, so it keeps a steady footprint as it changes slots.
        /// </summary>
        public static readonly DependencyProperty ResizeChildrenWhileDragDropProperty =
            DependencyProperty.RegisterAttached(
                "ResizeChildrenWhileDragDrop",
                typeof(bool),
                typeof(ItemsControlDragAndDrop),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.None));

        /// <summary>
        /// Holds the point of the last left press relative to the control, or null when no drag can
        /// start; only this class can write it.
        /// </summary>
        private static readonly DependencyPropertyKey MouseDownLocationPropertyKey =
            DependencyProperty.RegisterAttachedReadOnly(
                "MouseDownLocation",
                typeof(Point?),
                typeof(ItemsControlDragAndDrop),
                new PropertyMetadata(null));

        private static readonly DependencyProperty MouseDownLocationProperty =
            MouseDownLocationPropertyKey.DependencyProperty;

        /// <summary>
        /// Attached-property callback; it does nothing on elements that are not ItemsControls.
        /// </summary>
        private static void OnAllowReorderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ItemsControl source = d as ItemsControl;
            bool allow = (bool)e.NewValue;

            if (source != null)
            {
                OnAllowReorderChanged(source, allow);
            }
        }

        private static void OnAllowReorderChanged(ItemsControl source, bool allow)
        {
            if (allow)
            {
                source.PreviewMouseDown += OnMouseDown;
                source.PreviewMouseMove += OnMouseMove;
                source.PreviewMouseUp += OnMouseUp;
                source.PreviewDragEnter += OnDragEnterOrOver;
                source.PreviewDragOver += OnDragEnterOrOver;
                source.PreviewDragLeave += OnDragLeave;
                source.PreviewDrop += OnDrop;
                // Without AllowDrop the control would receive no drag events, so the drag handlers
                // would never run.
                source.AllowDrop = true;
            }
            else
            {
                source.PreviewMouseDown -= OnMouseDown;
                source.PreviewMouseMove -= OnMouseMove;
                source.PreviewMouseUp -= OnMouseUp;
                source.PreviewDragEnter -= OnDragEnterOrOver;
                source.PreviewDragOver -= OnDragEnterOrOver;
                source.PreviewDragLeave -= OnDragLeave;
                source.PreviewDrop -= OnDrop;
                source.AllowDrop = false;
                // Clears any pending press so a half-finished gesture cannot start a drag later.
                ClearMouseDownLocation(source);
            }
        }
        
        /// <summary>
        /// The caller passes the largest container size to pin a slot, or a zero size to release
        /// it, because MinWidth and MinHeight of 0 put no limit on the layout.
        /// </summary>
        private static void FixItemSize(ItemsControl itemsControl, int index, Size size)
        {
            bool resize = GetResizeChildrenWhileDragDrop(itemsControl);
            if (!resize)
                return;

            // ContainerFromIndex returns null for containers that do not exist, for example
            // virtualized ones, so nothing is changed then.
            var element = itemsControl.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
            if (element != null)
            {
                element.MinWidth = size.Width;
                element.MinHeight = size.Height;

                var contentControl = element as ContentControl;
                if (contentControl != null)
                {
                    // Stretching the content fills the enlarged container instead of leaving the
                    // content at its own size inside it.
                    contentControl.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    contentControl.VerticalContentAlignment = VerticalAlignment.Stretch;
                }
            }
        }

        /// <summary>
        /// Handles both PreviewDragEnter and PreviewDragOver. Any drag it does not accept is marked
        /// None and handled, so foreign data cannot be dropped here.
        /// </summary>
        private static void OnDragEnterOrOver(object sender, DragEventArgs e)
        {
            if (!e.Handled)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }

            ItemsControl itemsControl = sender as ItemsControl;
            if (itemsControl == null)
                return;

            // Only a packet created by OnStartDrag is recognised; other data formats stop here
            // with the None effect set above.
            ItemDragPacket packet = e.Data.GetData(typeof(ItemDragPacket)) as ItemDragPacket;
            if (packet == null)
                return;

            // Reordering happens only while the drag is over its own source control and the drag
            // allows Move.
            if (packet.Source == itemsControl &&
                GetAllowReorder(itemsControl) &&
                (e.AllowedEffects & DragDropEffects.Move) != 0)
            {
                Point point = e.GetPosition(itemsControl);
                // GetIndexAtPoint returns Items.Count over empty scroller space. For example, with
                // 5 items it gives Min(5, 4) = 4, so the item moves to the end.
                int index = Math.Min(GetIndexAtPoint(itemsControl, point), itemsControl.Items.Count - 1);

                // Skips the move when the pointer is still over the item's own slot, or when it is
                // outside any item (-1).
                if (index != packet.CurrentIndex && index >= 0)
                {
                    // If ItemsSource is set but is not an IList, items is null and no reorder
                    // happens.
                    IList items = itemsControl.ItemsSource != null ? itemsControl.ItemsSource as IList : itemsControl.Items;

                    if (items != null)
                    {
                        // Remove and then insert at the target index. Dragging index 1 to index 3
                        // in [A,B,C,D,E] gives [A,C,D,B,E].
                        items.RemoveAt(packet.CurrentIndex);
                        items.Insert(index, packet.Item);

                        // The item now sits in a new container slot, so that slot gets the pinned
                        // size.
                        FixItemSize(itemsControl, index, packet.TempItemSize);

                        // Records where the item now is; the next over, drop or leave event
                        // removes it from this index.
                        packet.CurrentIndex = index;

                        Selector selector = itemsControl as Selector;
                        // Selects the moved item at its new index when it was selected at drag
                        // start, so the selection follows it.
                        if (selector != null && packet.IsSelected)
                        {
                            selector.SelectedIndex = index;
                        }

                        // Rebuilds the view so the new order shows even when the source list sends
                        // no change notifications.
                        itemsControl.Items.Refresh();
                    }
                }

                // Shows the move cursor for the whole time the drag is over the source control.
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Repeats the last reorder step at the drop point, then releases the pinned size.
        /// </summary>
        private static void OnDrop(object sender, DragEventArgs e)
        {
            if (!e.Handled)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }

            ItemsControl itemsControl = sender as ItemsControl;
            if (itemsControl == null)
            {
                return;
            }

            ItemDragPacket packet = e.Data.GetData(typeof(ItemDragPacket)) as ItemDragPacket;
            if (packet == null)
            {
                return;
            }

            if (packet.Source == itemsControl && GetAllowReorder(itemsControl) &&
                (e.AllowedEffects & DragDropEffects.Move) != 0)
            {
                Point point = e.GetPosition(itemsControl);
                int index = Math.Min(GetIndexAtPoint(itemsControl, point), itemsControl.Items.Count - 1);
                // A drop outside any item reverts the order through OnDragLeave instead of keeping
                // the live position.
                if (index >= 0)
                {
                    if (index != packet.CurrentIndex)
                    {
                        IList items = itemsControl.ItemsSource != null ? itemsControl.ItemsSource as IList : itemsControl.Items;
                        if (items != null)
                        {
                            items.RemoveAt(packet.CurrentIndex);
                            items.Insert(index, packet.Item);

                            packet.CurrentIndex = index;

                            Selector selector = itemsControl as Selector;
                            if (selector != null && packet.IsSelected)
                            {
                                selector.SelectedIndex = index;
                            }

                            itemsControl.Items.Refresh();
                        }
                    }

                    // A zero size clears the minimum size that was set while dragging.
                    FixItemSize(itemsControl, index, new Size(0, 0));

                    e.Effects = DragDropEffects.Move;
                    e.Handled = true;
                }
                else
                {
                    // The routed event here is PreviewDrop, so OnDragLeave skips its still-inside
                    // check and restores the original index.
                    OnDragLeave(sender, e);
                    FixItemSize(itemsControl, packet.CurrentIndex, new Size(0, 0));
                }
            }
        }

        /// <summary>
        /// Runs both for PreviewDragLeave and, from OnDrop, for drops that miss every item.
        /// </summary>
        private static void OnDragLeave(object sender, DragEventArgs e)
        {
            ItemsControl itemsControl = sender as ItemsControl;
            if (itemsControl == null)
            {
                return;
            }

            ItemDragPacket packet = e.Data.GetData(typeof(ItemDragPacket)) as ItemDragPacket;

            if (packet == null)
            {
                return;
            }

            //if mouse is still inside the scrolling window: do not cancel drag'n'drop
            Point point = e.GetPosition(itemsControl);
            // Leave events also fire when the pointer crosses into child elements, so only a point
            // outside the control's own bounds counts as leaving.
            Rect rect = new Rect(new Point(0, 0), itemsControl.RenderSize);
            // A drop is always treated as leaving, even when it lands inside the bounds.
            if (rect.Contains(point) && e.RoutedEvent != DragDrop.PreviewDropEvent)
            {
                return;
            }

            if (!e.Handled)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }

            if (packet.Source == itemsControl && GetAllowReorder(itemsControl) &&
                (e.AllowedEffects & DragDropEffects.Move) != 0)
            {
                // Puts the item back at OriginalIndex and selects it there again if it was
                // selected, which undoes all live moves.
                if (packet.CurrentIndex != packet.OriginalIndex)
                {
                    IList items = (itemsControl.ItemsSource as IList) ?? itemsControl.Items;

                    if (items != null)
                    {
                        items.RemoveAt(packet.CurrentIndex);
                        items.Insert(packet.OriginalIndex, packet.Item);

                        // Keeps CurrentIndex in step, so a later drop or leave starts from the
                        // restored position.
                        packet.CurrentIndex = packet.OriginalIndex;

                        // Releases the pinned size at the restored slot.
                        FixItemSize(itemsControl, packet.OriginalIndex, new Size(0, 0));

                        Selector selector = itemsControl as Selector;
                        if (selector != null && packet.IsSelected)
                        {
                            selector.SelectedIndex = packet.OriginalIndex;
                        }

                        itemsControl.Items.Refresh();
                    }
                }

                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only a left press arms a drag; any other button clears a stored press.
        /// </summary>
        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            ItemsControl itemsControl = sender as ItemsControl;
            if (itemsControl == null)
            {
                return;
            }

            if (e.ChangedButton == MouseButton.Left)
            {
                SetMouseDownLocation(itemsControl, e.GetPosition(itemsControl));
            }
            else
            {
                // Clearing on other buttons keeps a right or middle press from starting a drag
                // when the mouse later moves.
                ClearMouseDownLocation(itemsControl);
            }
        }

        /// <summary>
        /// Starts a drag once the mouse has moved, with the left button down, far enough from the
        /// stored press point.
        /// </summary>
        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            ItemsControl itemsControl = sender as ItemsControl;
            if (itemsControl == null)
            {
                return;
            }

            // Movement with the left button up means the press ended somewhere this control did
            // not see, so the stored point is dropped.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                ClearMouseDownLocation(itemsControl);
                return;
            }

            Point? mouseDownLocation = GetMouseDownLocation(itemsControl);
            if (!mouseDownLocation.HasValue)
            {
                return;
            }

            Point mouseDownValue = mouseDownLocation.Value;

            Point currentMouseLocation = e.GetPosition(itemsControl);
            double mouseDeltaX = Math.Abs(currentMouseLocation.X - mouseDownValue.X);
            double mouseDeltaY = Math.Abs(currentMouseLocation.Y - mouseDownValue.Y);

            // Either axis past its system threshold is enough. With a threshold of 4, a move of 5
            // pixels in X starts the drag even if Y did not change.
            if (mouseDeltaX > SystemParameters.MinimumHorizontalDragDistance ||
                mouseDeltaY > SystemParameters.MinimumVerticalDragDistance)
            {
                OnStartDrag(itemsControl);
            }
        }

        private static void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            ItemsControl itemsControl = sender as ItemsControl;
            if (itemsControl == null)
            {
                return;
            }

            ClearMouseDownLocation(itemsControl);
        }

        /// <summary>
        /// Builds the packet from the item under the original press point, not under the current
        /// mouse position.
        /// </summary>
        private static void OnStartDrag(ItemsControl itemsControl)
        {
            Point? mouseDown = GetMouseDownLocation(itemsControl);
            if (!mouseDown.HasValue)
            {
                return;
            }

            Point mouseLocation = mouseDown.Value;

            // Cleared before the drag starts, so mouse moves during or after this gesture cannot
            // start a second drag.
            ClearMouseDownLocation(itemsControl);

            int index = GetIndexAtPoint(itemsControl, mouseLocation);
            // A press on empty scroller space (Count) or outside any item (-1) has no item to
            // drag.
            if (index < 0 || index == itemsControl.Items.Count)
            {
                return;
            }

            Selector selector = itemsControl as Selector;

            double maxWidth = 0;
            double maxHeight = 0;

            // The largest rendered width and height among existing containers becomes the pinned
            // size for the dragged slot.
            for (int i = 0; i < itemsControl.Items.Count; i++)
            {
                // Containers that do not exist are skipped, so the maximum covers only items that
                // have containers.
                var element = itemsControl.ItemContainerGenerator.ContainerFromIndex(i) as UIElement;
                if (element == null)
                {
                    continue;
                }

                Size size = element.RenderSize;
                if (size.Width > maxWidth)
                {
                    maxWidth = size.Width;
                }
                if (size.Height > maxHeight)
                {
                    maxHeight = size.Height;
                }
            }

            // IsSelected records whether the pressed item was the Selector's selected one; plain
            // ItemsControls always give false.
            ItemDragPacket packet = new ItemDragPacket(
                itemsControl,
                itemsControl.Items[index],
                index,
                selector != null ? selector.SelectedIndex == index : false,
                new Size(maxWidth, maxHeight));

            // Pins the slot before the drag begins so its first moves keep a steady size.
            FixItemSize(itemsControl, index, packet.TempItemSize);

            // The drag handlers above receive this packet through the DataObject and update its
            // CurrentIndex.
            DragDrop.DoDragDrop(itemsControl, new DataObject(packet), DragDropEffects.Copy | DragDropEffects.Move);
        }

        /// <summary>
        /// Walks up from the hit element to the first item container and returns that container's
        /// index. Returns Items.Count when the hit was a ScrollViewer directly under the control,
        /// and -1 when nothing matched.
        /// </summary>
        private static int GetIndexAtPoint(ItemsControl itemsControl, Point point)
        {
            DependencyObject hit = itemsControl.InputHitTest(point) as DependencyObject;
            DependencyObject hitSource = hit;

            while (hit != null)
            {
                if (hit == itemsControl)
                {
                    // Reaching the control from a ScrollViewer hit means the pointer is on the
                    // scroller's empty area, not on any item.
                    if (hitSource is ScrollViewer)
                    {
                        // Callers treat Count as "past the last item"; drag-over clamps it to the
                        // last index.
                        return itemsControl.Items.Count;
                    }

                    return -1;
                }

                // IndexFromContainer returns -1 for elements that are not item containers, so the
                // walk continues upward.
                int index = itemsControl.ItemContainerGenerator.IndexFromContainer(hit);
                if (index >= 0)
                {
                    return index;
                }

                // Visual elements use the visual tree; other elements, such as content elements
                // inside text, use the logical tree.
                if (hit is Visual || hit is Visual3D)
                {
                    hit = VisualTreeHelper.GetParent(hit);
                }
                else
                {
                    hit = LogicalTreeHelper.GetParent(hit);
                }
            }

            return -1;
        }

        /// <summary>
        /// Throws for a null element; callers in this class pass the control that raised the event.
        /// </summary>
        [AttachedPropertyBrowsableForChildren]
        public static bool GetAllowReorder(UIElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            return (bool)element.GetValue(AllowReorderProperty);
        }

        public static void SetAllowReorder(UIElement element, bool allow)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            element.SetValue(AllowReorderProperty, allow);
        }

        /// <summary>
        /// Read by FixItemSize each time, so changing the value during a drag takes effect on the
        /// next move.
        /// </summary>
        public static bool GetResizeChildrenWhileDragDrop(UIElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            return (bool)element.GetValue(ResizeChildrenWhileDragDropProperty);
        }

        public static void SetResizeChildrenWhileDragDrop(UIElement element, bool resize)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            element.SetValue(ResizeChildrenWhileDragDropProperty, resize);
        }

        /// <summary>
        /// Returns null when no left press is pending on the element.
        /// </summary>
        public static Point? GetMouseDownLocation(UIElement element)
        {
            if (element == null)
            {
                throw new ArgumentException("element");
            }

            return (Point?)element.GetValue(MouseDownLocationProperty);
        }

        /// <summary>
        /// Writes through the private key, since the property is read-only to other code.
        /// </summary>
        private static void SetMouseDownLocation(UIElement element, Point? location)
        {
            if (element == null)
            {
                throw new ArgumentException("element");
            }

            element.SetValue(MouseDownLocationPropertyKey, location);
        }

        /// <summary>
        /// Puts the property back to its default of null.
        /// </summary>
        private static void ClearMouseDownLocation(UIElement element)
        {
            element.ClearValue(MouseDownLocationPropertyKey);
        }
    }

    /// <summary>
    /// Carries the dragged item between the start of the drag and the drag events. The read-only
    /// fields describe the drag's start; CurrentIndex changes as the item moves.
    /// </summary>
    public class ItemDragPacket
    {
        public readonly ItemsControl Source;
        public readonly object Item;
        public readonly int OriginalIndex;
        public readonly bool IsSelected;
        public readonly Size TempItemSize;

        /// <summary>
        /// Starts equal to OriginalIndex and is updated after each live move, drop or restore.
        /// </summary>
        public int CurrentIndex;

        public ItemDragPacket(ItemsControl source, object item, int originalIndex, bool isSelected, Size tempItemSize)
        {
            this.Source = source;
            this.Item = item;
            this.OriginalIndex = originalIndex;
            this.CurrentIndex = originalIndex;
            this.IsSelected = isSelected;
            this.TempItemSize = tempItemSize;
        }
    }
}
