/*
 * Declares a bubbling DragInitiated routed event with attached-event add and remove accessors, and
 * a reusable QueryContinueDrag handler that cancels on Escape and drops when the mouse buttons are
 * released.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Ellevo.Presentation
{
    public static class DragDropSupport
    {
        /// <summary>
        /// Bubble strategy: raised on an inner element, it travels up through its ancestors.
        /// </summary>
        public static readonly RoutedEvent DragInitiatedEvent = EventManager.RegisterRoutedEvent("DragInitiated", RoutingStrategy.Bubble, typeof(DragInitiatedEventHandler), typeof(DragDropSupport));

        /// <summary>
        /// Only UIElement and ContentElement are accepted; any other DependencyObject throws
        /// NotSupportedException.
        /// </summary>
        public static void AddDragInitiatedHandler(DependencyObject obj, DragInitiatedEventHandler handler)
        {
            if (obj is UIElement uie)
            {
                uie.AddHandler(DragInitiatedEvent, handler);
                return;
            }

            if (obj is ContentElement ce)
            {
                ce.AddHandler(DragInitiatedEvent, handler);
                return;
            }

            throw new NotSupportedException("Invalid target element for adding DragInitiated attached event handler.");
        }

        public static void RemoveDragInitiatedHandler(DependencyObject obj, DragInitiatedEventHandler handler)
        {
            if (obj is UIElement uie)
            {
                uie.RemoveHandler(DragInitiatedEvent, handler);
                return;
            }

            if (obj is ContentElement ce)
            {
                ce.RemoveHandler(DragInitiatedEvent, handler);
                return;
            }

            throw new NotSupportedException("Invalid target element for removing DragInitiated attached event handler.");
        }

        /// <summary>
        /// Acts only on events not already handled. Escape cancels; if neither left nor right
        /// button is down the drop happens; otherwise Action stays as it was and the drag
        /// continues. For KeyStates of LeftMouseButton and ControlKey the mask is non-zero, so the
        /// drag continues.
        /// </summary>
        public static void StandardQueryContinueInitiatedDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (!e.Handled)
            {
                if (e.EscapePressed)
                {
                    // Cancel drag on ESC
                    e.Action = DragAction.Cancel;
                }
                else if ((e.KeyStates & (DragDropKeyStates.LeftMouseButton | DragDropKeyStates.RightMouseButton)) == 0)
                {
                    // Drop on mouse button Up
                    e.Action = DragAction.Drop;
                }

                // Marked handled in every branch, including plain continuation, so later handlers
                // see the event as handled.
                e.Handled = true;
            }
        }
    }
}
