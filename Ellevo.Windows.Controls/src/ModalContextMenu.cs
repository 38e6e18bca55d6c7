/*
 * A context menu that can be shown as a blocking call: ShowModal opens it and runs a nested
 * dispatcher frame until the menu closes, then returns the menu item whose Click reached the menu,
 * or null if none did. A menu-wide Click handler records that item, and OnClosed ends the frame.
 * IsModal is true only while the frame runs, so nested ShowModal calls are refused.
 */
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;

using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    public class ModalContextMenu : ContextMenu
    {
        private MenuItem _clickedItem;
        private DispatcherFrame _dispatcherFrame;

        public ModalContextMenu()
        {
            // Click bubbles up from any nested item, so this one handler on the menu sees every
            // item's click.
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnMenuItemClick));
        }

        public MenuItem ClickedItem => _clickedItem;
        public bool IsModal => _dispatcherFrame != null;

        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            _clickedItem = e.OriginalSourceOrVisualParent<MenuItem>(); // find menu item that was clicked
        }

        protected override void OnClosed(RoutedEventArgs e)
        {
            base.OnClosed(e);
            // Stopping the frame is what lets PushFrame in ShowModal return; without it the call
            // would keep blocking after the menu has closed.
            if (_dispatcherFrame != null)
                _dispatcherFrame.Continue = false;
        }

        public MenuItem ShowModal()
        {
            if (_dispatcherFrame != null)
                throw new System.InvalidOperationException("Already running a modal message loop.");

            try
            {
                _clickedItem = null;
                IsOpen = true;
                _dispatcherFrame = new DispatcherFrame();
                // Blocks here while still pumping messages until OnClosed clears Continue;
                // OnMenuItemClick sets _clickedItem in the meantime.
                Dispatcher.PushFrame(_dispatcherFrame);
                return _clickedItem;
            }
            finally
            {
                // Cleared even when PushFrame throws, so a later ShowModal call is not rejected.
                _dispatcherFrame = null;
            }
        }

        public bool TryShowModal(out MenuItem clickedItem)
        {
            if (IsModal)
            {
                clickedItem = null;
                return false;
            }

            try
            {
                clickedItem = ShowModal();
                return true;
            }
            catch (System.InvalidOperationException)
            {
                clickedItem = null;
                return false;
            }
        }

        public int AddItem(object item)
        {
            return Items.Add(item);
        }

        public MenuItem AddItem(string header, object tag = null, bool isDefault = false, string gestureText = null, RoutedEventHandler clickHandler = null)
        {
            var menuItem = new MenuItem { Header = header, Tag = tag };

            if (isDefault)
                menuItem.FontWeight = FontWeights.Bold;
            if (clickHandler != null)
                menuItem.Click += clickHandler;
            if (!string.IsNullOrEmpty(gestureText))
                menuItem.InputGestureText = gestureText;

            Items.Add(menuItem);

            return menuItem;
        }
    }
}
