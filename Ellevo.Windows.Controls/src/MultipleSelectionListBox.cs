/*
 * A ListBox that keeps an extended multi-selection while the mouse is held on one of its selected
 * items and reduces it to a single item on release. On mouse down over a selected item the item
 * asks the list to save the selection; the resulting selection change puts the saved items back
 * and records the current SelectedItem; on mouse up that recorded item becomes the only selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    public class MultipleSelectionListBox : ListBox
    {
        private bool _changingSelection;
        private List<object> _savedTempSelection;
        private object _savedRealSelection;

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is MultipleSelectionListBoxItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MultipleSelectionListBoxItem();
        }

        internal void SaveTempSelection()
        {
            // Only Extended mode with a non-empty selection is saved; null means the next
            // selection change is left alone.
            if (SelectionMode != SelectionMode.Extended || SelectedItems.Count == 0)
            {
                _savedTempSelection = null;
                return;
            }

            _savedTempSelection = new List<object>();
            foreach (var item in SelectedItems)
                _savedTempSelection.Add(item);
        }

        internal void RestoreMultipleSelection()
        {
            if (_changingSelection)
                return;

            // Clearing and re-adding items raises OnSelectionChanged again; the flag makes that
            // inner call return at once.
            _changingSelection = true; // prevent recursion

            if (_savedTempSelection != null)
            {
                // Records what the click selected, so RestoreRealSelection can apply it on mouse
                // up.
                _savedRealSelection = SelectedItem;

                SelectedItems.Clear();
                foreach (var dataItem in _savedTempSelection)
                    SelectedItems.Add(dataItem);
                _savedTempSelection = null;
            }

            _changingSelection = false;
        }

        internal void RestoreRealSelection()
        {
            if (_changingSelection)
                return;

            _changingSelection = true; // prevent recursion

            // With nothing recorded, e.g. after a press on an unselected item, the selection stays
            // as the base handling set it.
            if (_savedRealSelection != null)
            {
                SelectedItems.Clear();
                SelectedItem = _savedRealSelection;
                _savedRealSelection = null;
                _savedTempSelection = null;
            }

            _changingSelection = false;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            if (_savedTempSelection != null)
                RestoreMultipleSelection();
        }
    }

    public class MultipleSelectionListBoxItem : ListBoxItem
    {
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            var msl = this.FindVisualParent<MultipleSelectionListBox>();
            var item = this.GetDataContext();

            if (msl != null && msl.SelectedItems.Count > 0 && msl.SelectedItems.Contains(item))
                msl.SaveTempSelection();

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);

            var msl = this.FindVisualParent<MultipleSelectionListBox>();
            msl?.RestoreRealSelection();
        }
    }
}
