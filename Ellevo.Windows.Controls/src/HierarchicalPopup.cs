/*
 * Links popups into a chain, each opened inside another, so that closing or clicking a parent
 * closes the child below it, and Escape closes the innermost open popup first. On opening, a popup
 * finds the nearest enclosing HierarchicalPopup and registers as its single child, which closes
 * any previous child. On closing, it unregisters and closes its own child.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    public class HierarchicalPopup : KeyboardAwarePopup
    {
        #region Private Fields

        private HierarchicalPopup _parentPopup;
        private HierarchicalPopup _childPopup;

        #endregion

        #region Protected Properties

        /// <summary>
        /// Registering with a parent replaces that parent's current child, so each parent has at
        /// most one open child at a time.
        /// </summary>
        protected HierarchicalPopup ParentPopup
        {
            get => _parentPopup;
            private set
            {
                if (value != _parentPopup)
                {
                    if (_parentPopup != null)
                    {
                        _parentPopup.Closed -= OnParentPopupClosed;
                        _parentPopup.RemoveChildPopup(this);
                    }
                    _parentPopup = value;
                    if (_parentPopup != null)
                    {
                        _parentPopup.RegisterChildPopup(this);
                        _parentPopup.Closed += OnParentPopupClosed;
                    }
                }
            }
        }

        protected HierarchicalPopup ChildPopup
        {
            get => _childPopup;
            private set
            {
                if (value != _childPopup)
                {
                    if (_childPopup != null)
                    {
                        // since IsOpen has a public setter, this will by itself also set this.ChildPopup
                        _childPopup.IsOpen = false;
                    }
                    _childPopup = value;
                }
            }
        }

        #endregion

        #region Protected Methods

        protected void RegisterChildPopup(HierarchicalPopup childPopup) => ChildPopup = childPopup;

        /// <summary>
        /// Returns false and changes nothing when a different popup is currently the child.
        /// </summary>
        protected bool RemoveChildPopup(HierarchicalPopup childPopup)
        {
            if (childPopup == ChildPopup)
            {
                ChildPopup = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Recurses to the deepest open descendant and closes only that one. For an open chain
        /// A→B→C, pressing Escape in A closes C, and the next press closes B. Returns true when
        /// something closed.
        /// </summary>
        private bool HierarchicalClose()
        {
            if (_childPopup != null && _childPopup.HierarchicalClose()) return true;
            if (IsOpen)
            {
                IsOpen = false;
                return true;
            }
            return false;
        }

        #endregion

        #region Protected Methods: Overrides

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            ChildPopup = null;
            // The nearest visual Popup ancestor counts only if it is a HierarchicalPopup;
            // otherwise the cast yields null and this popup has no parent.
            ParentPopup = VisualTreeUtils.FindVisualParent<Popup>(this, int.MaxValue, null) as HierarchicalPopup;
        }

        protected override void OnClosed(EventArgs e)
        {
            ParentPopup = null;
            ChildPopup = null;
            base.OnClosed(e);
        }

        /// <summary>
        /// A press whose nearest Popup is this popup closes its child. A press inside the child
        /// resolves to the child instead and leaves it open.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            if (!e.Handled) 
            {
                var popupAncestor = VisualTreeUtils.OriginalSourceOrVisualParent<Popup>(e);
                if(popupAncestor == this)
                {
                    ChildPopup = null;
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled && e.Key == Key.Escape) 
            {
                // The key counts as handled only if some popup in the chain actually closed.
                e.Handled = HierarchicalClose();
                return;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Closing the parent closes this popup in turn, which cascades down the chain. A close
        /// notice from any other popup only removes the subscription.
        /// </summary>
        private void OnParentPopupClosed(object sender, EventArgs e)
        {
            if(sender == _parentPopup)
            {
                ParentPopup = null;
                ChildPopup = null;
                IsOpen = false;
            }
            else if (sender is Popup popup) 
            {
                popup.Closed -= OnParentPopupClosed;
            }
        }
        
        #endregion
    }
}
