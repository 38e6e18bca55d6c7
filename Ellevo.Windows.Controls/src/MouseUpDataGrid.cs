/*
 * Extends the WPF DataGrid so that a click on an already selected cell begins editing on mouse up
 * instead of mouse down, which leaves the press free to start a drag. The preview mouse-down
 * handler records the press. The move handler uses that record to detect a drag, the preview
 * mouse-up handler uses it to choose the cell to edit, and the bubbling mouse-up handler then
 * begins the edit; each stage clears its state in a finally block. The BeginEdit command's
 * can-execute check is also vetoed for left presses, and the cell is stored for later instead. In
 * full-row selection, Left, Right, Home, End and Ctrl+arrow move keyboard focus between the
 * visible, non-read-only columns of the current row. Presses on empty header space, presses on
 * selected cells and drag starts are raised as routed events, and subscribers can replace the
 * delete commands.
 */
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using Ellevo.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Selection changes go through two non-public DataGrid methods reached by reflection, so the
    /// grid depends on those methods existing with the exact signatures looked up in the static
    /// constructor.
    /// </summary>
    public class MouseUpDataGrid : DataGrid
    {
        /// <summary>
        /// Cell whose edit waits for the mouse-up. SetEditCell or OnPreviewMouseUp sets it,
        /// TryBeginEdit consumes it, and it is reset to null at the end of every OnMouseUp.
        /// </summary>
        DataGridCell _editCell;
        /// <summary>
        /// Press position relative to _mouseDownCell rather than the grid, so OnMouseMove measures
        /// drag distance against the same cell.
        /// </summary>
        Point _mouseDownPoint;
        DataGridCell _mouseDownCell;
        /// <summary>
        /// Captured at the press, before TrySelectCell can change selection; only a cell that was
        /// selected before this press may be dragged or edited on release.
        /// </summary>
        bool _wasCellSelectedBeforeMouseDown;
        /// <summary>
        /// Non-null only while a press that landed on a cell is in progress; OnPreviewMouseDown
        /// ignores further presses until it is cleared.
        /// </summary>
        MouseButtonEventArgs _mouseDownArgs;
        /// <summary>
        /// Set for the duration of OnDragInitiated so that mouse moves raised while drag handlers
        /// run do not start a second drag.
        /// </summary>
        bool _currentlyDragging;
        /// <summary>
        /// Cached header presenter. GetColumnHeadersPresenter fills it,
        /// TryGetHeadersPresenterIfEmptyArea refreshes it as a side effect, and a template change
        /// drops it.
        /// </summary>
        DataGridColumnHeadersPresenter _headerPresenter;
        
        /// <summary>
        /// Registered in the static constructor: DragInitiatedEvent is shared with DragDropSupport
        /// through AddOwner, and the other three are bubbling events owned by this class.
        /// </summary>
        public static readonly RoutedEvent DragInitiatedEvent;
        public static readonly RoutedEvent EmptyHeaderMouseDownEvent;
        public static readonly RoutedEvent EmptyHeaderMouseUpEvent;
        public static readonly RoutedEvent SelectedCellMouseDownEvent;

        /// <summary>
        /// Raised by OnDragInitiated once the pointer moves past the system drag threshold from a
        /// press on an already selected cell.
        /// </summary>
        public event DragInitiatedEventHandler DragInitiated
        {
            add { this.AddHandler(DragInitiatedEvent, value); }
            remove { this.RemoveHandler(DragInitiatedEvent, value); }
        }

        /// <summary>
        /// Raised from OnPreviewMouseDown when the press lands on the filler header or the bare
        /// header presenter rather than on a real column header; a handler that sets Handled also
        /// marks the original press handled.
        /// </summary>
        public event MouseButtonEventHandler EmptyHeaderMouseDown
        {
            add { this.AddHandler(EmptyHeaderMouseDownEvent, value); }
            remove { this.RemoveHandler(EmptyHeaderMouseDownEvent, value); }
        }

        public event MouseButtonEventHandler EmptyHeaderMouseUp
        {
            add { this.AddHandler(EmptyHeaderMouseUpEvent, value); }
            remove { this.RemoveHandler(EmptyHeaderMouseUpEvent, value); }
        }

        /// <summary>
        /// Raised before the base grid can react to a press on a cell that is already selected and
        /// not editing.
        /// </summary>
        public event MouseButtonEventHandler SelectedCellMouseDown
        {
            add { this.AddHandler(SelectedCellMouseDownEvent, value); }
            remove { this.RemoveHandler(SelectedCellMouseDownEvent, value); }
        }

        /// <summary>
        /// Looks the presenter up through the DG_ScrollViewer template part and then that scroll
        /// viewer's own template. Before the templates are applied it returns null, and because
        /// null is not cached, the next call tries again.
        /// </summary>
        public DataGridColumnHeadersPresenter GetColumnHeadersPresenter()
        {
            if (_headerPresenter == null)
            {
                if (GetTemplateChild("DG_ScrollViewer") is ScrollViewer scrollViewer && scrollViewer.Template?.FindName("PART_ColumnHeadersPresenter", scrollViewer) is DataGridColumnHeadersPresenter presenter)
                {
                    _headerPresenter = presenter;
                }
            }

            return _headerPresenter;
        }

        protected override void OnTemplateChanged(ControlTemplate oldTemplate, ControlTemplate newTemplate)
        {
            // Cleared before the base call so a presenter from the old template is never returned.
            _headerPresenter = null;
            base.OnTemplateChanged(oldTemplate, newTemplate);
        }

        /// <summary>
        /// Custom navigation applies only in FullRow selection; in other selection units, and
        /// whenever the custom handler leaves the key unhandled, the base DataGrid processes it.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (SelectionUnit == DataGridSelectionUnit.FullRow)
            {
                if (KeyboardHelpers.Is(e.Key, ModifierKeys.None, Key.Left))
                {
                    OnArrowKeyDown(e);
                }
                else if (KeyboardHelpers.Is(e.Key, ModifierKeys.None, Key.Right))
                {
                    OnArrowKeyDown(e);
                }
                else if (KeyboardHelpers.Is(e.Key, Key.Home) || KeyboardHelpers.Is(GetRTLCorrectedKey(e.Key), ModifierKeys.Control, Key.Left))
                {
                    // Ctrl with the arrow pointing toward the row start, after right-to-left
                    // correction, acts like Home: in a RightToLeft grid Ctrl+Right becomes
                    // Ctrl+Left here.
                    OnHomeKeyDown(e);
                }
                else if (KeyboardHelpers.Is(e.Key, Key.End) || KeyboardHelpers.Is(GetRTLCorrectedKey(e.Key), ModifierKeys.Control, Key.Right))
                {
                    // Likewise, Ctrl with the arrow toward the row end, after correction, acts
                    // like End.
                    OnEndKeyDown(e);
                }
            }

            if (!e.Handled)
            {
                base.OnKeyDown(e);
            }
        }

        /// <summary>
        /// Returns only Visible columns, ordered by DisplayIndex, so positions in the result follow
        /// on-screen order rather than Columns order; hidden and collapsed columns are left out.
        /// </summary>
        private DataGridColumn[] GetVisibleSortedColumns()
        {
            var visibleColumns = new List<DataGridColumn>(Columns.Count);
            foreach (var column in Columns)
            {
                if (column.Visibility == Visibility.Visible)
                {
                    visibleColumns.Add(column);
                }
            }

            var columnsArray = visibleColumns.ToArray();
            Array.Sort(columnsArray, (l, r) => l.DisplayIndex.CompareTo(r.DisplayIndex));
            return columnsArray;
        }

        /// <summary>
        /// Maps physical arrow keys to logical direction: in a RightToLeft grid Left and Right are
        /// swapped, so Left always means toward the first column. Other keys pass through
        /// unchanged.
        /// </summary>
        private Key GetRTLCorrectedKey(Key key)
        {
            if (FlowDirection == FlowDirection.RightToLeft)
            {
                if (key == Key.Left)
                {
                    return Key.Right;
                }
                else if (key == Key.Right)
                {
                    return Key.Left;
                }
            }

            return key;
        }

        /// <summary>
        /// Scans positions from startIndex down to minIndex inclusive and returns the first column
        /// that is not read-only. Returns null when none qualifies or when startIndex is already
        /// below minIndex.
        /// </summary>
        private static DataGridColumn FindDec(DataGridColumn[] columns, int startIndex, int minIndex)
        {
            while (startIndex >= minIndex)
            {
                var nextColumn = columns[startIndex--];
                if (!nextColumn.IsReadOnly)
                {
                    return nextColumn;
                }
            }

            return null;
        }

        /// <summary>
        /// Mirror of FindDec: scans upward from startIndex to maxIndex inclusive.
        /// </summary>
        private static DataGridColumn FindInc(DataGridColumn[] columns, int startIndex, int maxIndex)
        {
            while (startIndex <= maxIndex)
            {
                var nextColumn = columns[startIndex++];
                if (!nextColumn.IsReadOnly)
                {
                    return nextColumn;
                }
            }

            return null;
        }

        /// <summary>
        /// The result is a position in the sorted array, not a DisplayIndex; callers treat a
        /// negative result as a bitwise complement and undo it with ~. With a single column, -2
        /// (position 1) is returned when the current DisplayIndex is at or past that column's, and
        /// -1 (position 0) otherwise. Null or empty input gives -1.
        /// </summary>
        private static int FindCurrentDisplayIndex(DataGridColumn[] columns, DataGridColumn currentColumn)
        {
            if (columns != null && currentColumn != null)
            {
                var currentDisplayIndex = currentColumn.DisplayIndex;
                if (columns.Length > 1)
                {
                    return columns.BinarySearch(col => col.DisplayIndex.CompareTo(currentDisplayIndex));
                }
                else if (columns.Length > 0)
                {
                    if (currentDisplayIndex >= columns[0].DisplayIndex)
                    {
                        return -2;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Example with four visible columns and the current one at position 2: positions 1 and
        /// then 0 are tried. If both are read-only and directional navigation is Cycle, the wrap
        /// searches from position 3 down to position 3 only, so the current column itself is never
        /// returned. Fewer than two visible columns give null.
        /// </summary>
        private DataGridColumn FindNextSelectableColumnToTheLeft(DataGridColumn currentColumn, DataGridColumn[] visibleColumns)
        {
            if (visibleColumns.Length <= 1)
            {
                return null;
            }

            int currentDisplayIndex = FindCurrentDisplayIndex(visibleColumns, currentColumn);
            var columnBefore = FindDec(visibleColumns, currentDisplayIndex < 0 ? ~currentDisplayIndex : currentDisplayIndex - 1, 0);
            if (columnBefore == null && KeyboardNavigation.GetDirectionalNavigation(this) == KeyboardNavigationMode.Cycle)
            {
                // Cycle
                return FindDec(visibleColumns, visibleColumns.Length - 1, currentDisplayIndex < 0 ? ~currentDisplayIndex : currentDisplayIndex + 1);
            }

            return columnBefore;
        }

        /// <summary>
        /// Example with four visible columns and the current one at position 1: positions 2 and 3
        /// are tried, and on Cycle the wrap covers position 0 only. If the current column is
        /// missing from the array, ~ yields its insertion point; the forward search starts at that
        /// point and the wrap ends at it.
        /// </summary>
        private DataGridColumn FindNextSelectableColumnToTheRight(DataGridColumn currentColumn, DataGridColumn[] visibleColumns)
        {
            if (visibleColumns.Length <= 1)
            {
                return null;
            }

            int currentDisplayIndex = FindCurrentDisplayIndex(visibleColumns, currentColumn);
            var columnAfter = FindInc(visibleColumns, currentDisplayIndex < 0 ? ~currentDisplayIndex : currentDisplayIndex + 1, visibleColumns.Length - 1);
            if (columnAfter == null && KeyboardNavigation.GetDirectionalNavigation(this) == KeyboardNavigationMode.Cycle)
            {
                // Cycle
                return FindInc(visibleColumns, 0, currentDisplayIndex < 0 ? ~currentDisplayIndex : currentDisplayIndex - 1);
            }

            return columnAfter;
        }

        /// <summary>
        /// First and Last ignore currentColumn, so it may be null for them; Left and Right read its
        /// Visibility and hand off to the directional searches. Any other direction, or having no
        /// visible columns, yields null.
        /// </summary>
        private DataGridColumn FindNextSelectableColumn(DataGridColumn currentColumn, FocusNavigationDirection direction)
        {
            var visibleColumns = GetVisibleSortedColumns();
            if (visibleColumns.Length > 0)
            {
                if (direction == FocusNavigationDirection.First)
                {
                    return FindInc(visibleColumns, 0, visibleColumns.Length - 1);
                }
                else if (direction == FocusNavigationDirection.Last)
                {
                    return FindDec(visibleColumns, visibleColumns.Length - 1, 0);
                }
                else
                {
                    int currentDisplayIndex = -1;
                    // A column that is not visible has no position in the visible array, so Left
                    // and Right fall back to the edge columns instead of searching around it.
                    if (currentColumn.Visibility == Visibility.Visible)
                    {
                        currentDisplayIndex = currentColumn.DisplayIndex;
                    }

                    if (direction == FocusNavigationDirection.Left)
                    {
                        if (currentDisplayIndex >= 0)
                        {
                            return FindNextSelectableColumnToTheLeft(currentColumn, visibleColumns);
                        }
                        else
                        {
                            // fall back on unit-1
                            return FindInc(visibleColumns, 0, visibleColumns.Length - 1);
                        }

                    }
                    else if (direction == FocusNavigationDirection.Right)
                    {
                        if (currentDisplayIndex >= 0)
                        {
                            return FindNextSelectableColumnToTheRight(currentColumn, visibleColumns);
                        }
                        else
                        {
                            // fall back on unit-1
                            return FindDec(visibleColumns, visibleColumns.Length - 1, 0);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the row from the cell's data item through the item container generator; returns
        /// null when no container is realized for that item.
        /// </summary>
        private DataGridRow TryFindRow(DataGridCell cell)
        {
            return cell != null
                ? (DataGridRow)ItemContainerGenerator.ContainerFromItem(cell.DataContext)
                : null;
        }

        /// <summary>
        /// Cells are located by the column's index in the Columns collection, which the cells
        /// presenter's generator uses, not by DisplayIndex. If the row has no cells presenter yet,
        /// the row and column are scrolled into view and the lookup is retried once.
        /// </summary>
        private DataGridCell TryGetCell(DataGridRow row, DataGridColumn column)
        {
            if (row != null && column != null)
            {
                var columnIndex = Columns.IndexOf(column);
                if (columnIndex >= 0)
                {
                    var cellsPresenter = row.FindVisualChild<DataGridCellsPresenter>();
                    if (cellsPresenter == null)
                    {
                        ScrollIntoView(row, column);
                        cellsPresenter = row.FindVisualChild<DataGridCellsPresenter>();
                    }

                    if (cellsPresenter != null)
                    {
                        if (cellsPresenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) is DataGridCell cell)
                        {
                            return cell;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries only a cell that is focusable, enabled and visible. FocusInScope runs before
        /// Keyboard.Focus, and the result is true only if keyboard focus ended on the cell itself.
        /// </summary>
        public bool TryFocusCell(DataGridRow row, DataGridColumn column, out DataGridCell cell)
        {
            cell = TryGetCell(row, column);
            if (cell != null && cell.Focusable && cell.IsEnabled && cell.IsVisible)
            {
                cell.FocusInScope();
                return Keyboard.Focus(cell) == cell;
            }
            
            return false;
        }

        public bool TryFocusCell(DataGridRow row, DataGridColumn column) => TryFocusCell(row, column, out _);

        /// <summary>
        /// Moves focus within the current row to the column chosen for direction, and falls back to
        /// the first editable column if that cell cannot take focus. When beginEdit is true, the
        /// newly focused cell enters edit mode, so editing carries across columns. Returns true
        /// only when focus moved to a different column; callers store the result in e.Handled.
        /// </summary>
        private bool TraverseFocus(DataGridCell currentCell, FocusNavigationDirection direction, bool beginEdit)
        {
            var currentColumn = currentCell.Column;
            var nextColumn = FindNextSelectableColumn(currentColumn, direction);
            if (nextColumn != null && nextColumn != currentColumn)
            {
                var currentRow = TryFindRow(currentCell);
                if (TryFocusCell(currentRow, nextColumn))
                {
                    if (beginEdit)
                    {
                        BeginEdit();
                    }

                    return true;
                }
                else
                {
                    nextColumn = TryGetFirstFocusableColumn();
                    if (nextColumn != null && nextColumn != currentColumn && TryFocusCell(currentRow, nextColumn))
                    {
                        if (beginEdit)
                        {
                            BeginEdit();
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Acts only when the cell resolved from the event source holds keyboard focus; keys it
        /// leaves unhandled fall through to the base grid in OnKeyDown.
        /// </summary>
        protected virtual void OnArrowKeyDown(KeyEventArgs e)
        {
            var cell = e.OriginalSourceOrVisualParent<DataGridCell>(this);
            if (cell != null && cell.IsKeyboardFocusWithin)
            {
                var correctedKey = GetRTLCorrectedKey(e.Key);
                if (correctedKey == Key.Left)
                {
                    e.Handled = TraverseFocus(cell, FocusNavigationDirection.Left, cell.IsEditing);
                }
                else if (correctedKey == Key.Right)
                {
                    e.Handled = TraverseFocus(cell, FocusNavigationDirection.Right, cell.IsEditing);
                }
            }
        }

        /// <summary>
        /// Jumps to the first editable visible column of the same row, keeping edit mode if the
        /// cell was editing.
        /// </summary>
        protected virtual void OnHomeKeyDown(KeyEventArgs e)
        {
            var cell = e.OriginalSourceOrVisualParent<DataGridCell>(this);
            if (cell != null && cell.IsKeyboardFocusWithin)
            {
                e.Handled = TraverseFocus(cell, FocusNavigationDirection.First, cell.IsEditing);
            }
        }

        /// <summary>
        /// Same as OnHomeKeyDown, but toward the last editable visible column.
        /// </summary>
        protected virtual void OnEndKeyDown(KeyEventArgs e)
        {
            var cell = e.OriginalSourceOrVisualParent<DataGridCell>(this);
            if (cell != null && cell.IsKeyboardFocusWithin)
            {
                e.Handled = TraverseFocus(cell, FocusNavigationDirection.Last, cell.IsEditing);
            }
        }
        
        /// <summary>
        /// The base sets CanExecute first; SetEditInfo then vetoes edits triggered by a pressed
        /// left button and remembers the cell so the edit can begin on release.
        /// </summary>
        protected override void OnCanExecuteBeginEdit(CanExecuteRoutedEventArgs e)
        {
            base.OnCanExecuteBeginEdit(e);
            SetEditInfo(e);
        }

        /// <summary>
        /// Returns the header presenter only for empty header space: the filler header past the
        /// last column, or the presenter itself outside any header. A click on a real column header
        /// returns null.
        /// </summary>
        private DataGridColumnHeadersPresenter TryGetHeadersPresenterIfEmptyArea(RoutedEventArgs e)
        {
            var hColumn = e.OriginalSourceOrVisualParent<DataGridColumnHeader>(this);
            if (hColumn != null)
            {
                if (hColumn.Name == "PART_FillerColumnHeader")
                {
                    _headerPresenter = hColumn.FindVisualParent<DataGridColumnHeadersPresenter>(int.MaxValue, this);
                    return _headerPresenter;
                }
                else
                {
                    return null;
                }
            }

            var presenter = e.OriginalSourceOrVisualParent<DataGridColumnHeadersPresenter>(this);
            if (presenter != null)
            {
                _headerPresenter = presenter;
            }

            return presenter;
        }

        /// <summary>
        /// Raises a new event on this grid instead of re-raising e, copying device, timestamp,
        /// button and stylus, with the presenter as Source; the return value tells the caller
        /// whether a handler handled it.
        /// </summary>
        private bool RaiseEmptyHeaderMouseEvent(RoutedEvent routedEvent, MouseButtonEventArgs e, DataGridColumnHeadersPresenter presenter)
        {
            var args = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, e.ChangedButton, e.StylusDevice)
            {
                RoutedEvent = routedEvent,
                Source = presenter,
            };

            RaiseEvent(args);
            return args.Handled;
        }

        /// <summary>
        /// Same pattern as RaiseEmptyHeaderMouseEvent, with the pressed cell as Source.
        /// </summary>
        private bool RaiseSelectedCellMouseDownEvent(MouseButtonEventArgs e, DataGridCell cell)
        {
            var args = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, e.ChangedButton, e.StylusDevice)
            {
                RoutedEvent = SelectedCellMouseDownEvent,
                Source = cell,
            };

            RaiseEvent(args);
            return args.Handled;
        }

        /// <summary>
        /// The base runs first, and a press it already handled is left alone. Left and right
        /// presses over a cell are recorded and either select the cell or, on an already selected
        /// cell, are reported and held back. Presses elsewhere in a row select that row, and any
        /// other unhandled press is checked against empty header space.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);

            if (!e.Handled)
            {
                if (e.ChangedButton == MouseButton.Left || e.ChangedButton == MouseButton.Right)
                {
                    if (_mouseDownArgs != null)
                    {
                        // trying to (left) Mouse Down while already having a (left) Mouse Down in progress -
                        // ignore this event and wait for the missing Mouse Up
                        return;
                    }

                    // Records the args, the cell, the position and the prior selection; returns
                    // null when the press is not over a cell, and in that case any earlier press
                    // state is cleared.
                    var cell = SetMouseDownInfo(e);
                    if (cell != null)
                    {
                        if (!cell.IsEditing)
                        {
                            if (cell.IsSelected)
                            {
                                // When the cell is already selected and the Mouse Down will start editing within the 
                                // cell and since this event happens too early we must disable that feature
                                RaiseSelectedCellMouseDownEvent(e, cell);

                                // Only single left clicks are swallowed, so a double click still
                                // reaches the base grid; OnMouseUp later starts the edit for the
                                // single click.
                                if (e.ChangedButton == MouseButton.Left && e.ClickCount < 2)
                                {
                                    e.Handled = true;
                                }
                            }
                            else
                            {
                                // Forced, so a right press also selects the cell.
                                TrySelectCell(cell, e, true);
                            }
                        }

                        // A press on a cell that is already editing is left entirely to the base
                        // grid.
                        return;
                    }

                    // No cell under the pointer, but still inside a row, such as its header or
                    // details area.
                    var row = e.OriginalSourceOrVisualParent<DataGridRow>(this);
                    if (row != null)
                    {
                        TrySelectRow(row, e, true);
                        return;
                    }
                }

                // Also reached for buttons other than left and right, and for presses outside any
                // cell or row.
                var presenter = TryGetHeadersPresenterIfEmptyArea(e);
                e.Handled = presenter != null && RaiseEmptyHeaderMouseEvent(EmptyHeaderMouseDownEvent, e, presenter);
            }
        }

        /// <summary>
        /// Decides on release whether the pressed cell should be edited. The finally block clears
        /// the press state on every path, including early returns and exceptions, so the next press
        /// is accepted.
        /// </summary>
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            try
            {
                base.OnPreviewMouseUp(e);

                if (!e.Handled)
                {
                    if (e.ChangedButton == MouseButton.Left && _mouseDownCell != null)
                    {
                        var cell = e.OriginalSourceOrVisualParent<DataGridCell>(this);
                        if (cell != null)
                        {
                            // Counts only a release on the same cell that was pressed, while it is
                            // still selected.
                            if (cell == _mouseDownCell && cell.IsSelected)
                            {
                                // With several items selected, the selection for this cell is
                                // applied now, on release, and no edit is scheduled.
                                if (SelectedItems.Count > 1)
                                {
                                    e.Handled = TrySelectCell(cell, e, true);
                                    return;
                                }

                                // Editing needs the cell to have been selected before this press.
                                // Example: clicking an unselected cell selects it and leaves
                                // _editCell null; clicking it again sets _editCell here, and
                                // OnMouseUp then starts the edit.
                                if (_wasCellSelectedBeforeMouseDown)
                                {
                                    _editCell = cell;
                                }
                            }

                            // Any left release over a cell ends here without the header check,
                            // even when no edit was scheduled.
                            return;
                        }
                    }

                    var presenter = TryGetHeadersPresenterIfEmptyArea(e);
                    e.Handled = presenter != null && RaiseEmptyHeaderMouseEvent(EmptyHeaderMouseUpEvent, e, presenter);
                }
            }
            finally
            {
                SetMouseDownInfo(null);
            }
        }

        /// <summary>
        /// Runs after OnPreviewMouseUp for the same release, so the _editCell set there is consumed
        /// here. The finally block resets it so a stale cell never starts an edit on a later
        /// release.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            try
            {
                base.OnMouseUp(e);

                if (!e.Handled)
                {
                    TryBeginEdit(e);
                }
            }
            finally
            {
                SetEditInfo(null);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // A drag starts only when none is already being raised, the press was on a cell that
            // was selected before it, and the reported button states still match the press.
            if (!_currentlyDragging && !e.Handled && MatchesMouseDownEvent(e, true, true))
            {
                var cell = e.OriginalSource.SourceOrVisualParent<DataGridCell>();
                if (cell != null && cell == _mouseDownCell && cell.IsSelected && !cell.IsEditing)
                {
                    // determine if we should be dragging based on the mouse down position
                    var restrainedDragPoint = e.GetPosition(cell) - _mouseDownPoint;
                    // Either axis reaching its system minimum is enough. Example with both
                    // minimums at 4: moving from (10,5) to (13,9) relative to the cell gives
                    // (3,4), so the vertical distance starts the drag.
                    if (Math.Abs(restrainedDragPoint.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(restrainedDragPoint.Y) >= SystemParameters.MinimumVerticalDragDistance)
                    {
                        try
                        {
                            _currentlyDragging = true;
                            OnDragInitiated(cell, e.MouseDevice, _mouseDownArgs.ChangedButton, _mouseDownPoint);
                            e.Handled = true;
                        }
                        finally
                        {
                            _currentlyDragging = false;
                            // Press state is cleared after the drag attempt, so the following
                            // release is not treated as a click on the pressed cell.
                            SetMouseDownInfo(null);
                        }

                        return;
                    }
                }
            }

            base.OnMouseMove(e);
        }

        /// <summary>
        /// Captures the mouse for buttons other than left while DragInitiated handlers run, and
        /// releases it afterward only if this call obtained the capture. The press position is
        /// converted from cell coordinates to screen coordinates for the event args.
        /// </summary>
        protected virtual void OnDragInitiated(DataGridCell sourceCell, MouseDevice mouseDevice, MouseButton pressedButton, Point mouseDownPos)
        {
            bool capturedMouse = false;
            try
            {
                if (pressedButton != MouseButton.Left)
                {
                    capturedMouse = CaptureMouse();
                }
                var dragging = new DataGridDragInitiatedEventArgs(DragInitiatedEvent, this, sourceCell, mouseDevice, pressedButton, sourceCell.PointToScreen(mouseDownPos));
                RaiseEvent(dragging);
            }
            finally
            {
                if (capturedMouse)
                {
                    this.ReleaseMouseCapture();
                }
            }
        }

        #region Custom Content Copy / Execute events

        /// <summary>
        /// When subscribed, these handlers replace the base Delete command handling completely, so
        /// they are responsible for CanExecute and Handled.
        /// </summary>
        public event CanExecuteRoutedEventHandler CustomCanExecuteDelete;
        public event ExecutedRoutedEventHandler CustomExecutedDelete;

        protected override void OnCanExecuteDelete(CanExecuteRoutedEventArgs e)
        {
            var handler = CustomCanExecuteDelete;
            if (handler != null)
            {
                handler(this, e);
            }
            else
            {
                base.OnCanExecuteDelete(e);
            }
        }

        protected override void OnExecutedDelete(ExecutedRoutedEventArgs e)
        {
            var handler = CustomExecutedDelete;
            if (handler != null)
            {
                handler(this, e);
            }
            else
            {
                base.OnExecutedDelete(e);
            }
        }

        #endregion

        /// <summary>
        /// Starts editing only for a left release over _editCell when the cell is not read-only.
        /// Focus is moved into the cell if needed, and editing then requires that focus arrived,
        /// unless the cell is not focusable. The cell must also be selected and not editing, with
        /// Ctrl up. Returns true once BeginEdit is attempted, whatever its result.
        /// </summary>
        private bool TryBeginEdit(MouseButtonEventArgs e)
        {
            if (_editCell != null)
            {
                if (e != null && !e.Handled && e.ChangedButton == MouseButton.Left)
                {
                    var cell = e.OriginalSource.SourceOrVisualParent<DataGridCell>();
                    if (cell != null && cell == _editCell && !cell.IsReadOnly)
                    {
                        var wasFocusable = cell.Focusable;
                        if (wasFocusable && !cell.IsKeyboardFocusWithin)
                        {
                            Keyboard.Focus(cell);
                        }

                        var hasControl = Keyboard.Modifiers.Has(ModifierKeys.Control);
                        if (!wasFocusable || cell.IsKeyboardFocusWithin)
                        {
                            // Only start edit if the cell is selected, keyboard focus is within cell, and CTRL isn't pressed
                            if (!hasControl && !cell.IsEditing && !cell.IsReadOnly && cell.IsSelected)
                            {
                                e.Handled = BeginEdit(e);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        private DataGridColumn TryGetFirstFocusableColumn()
        {
            return FindNextSelectableColumn(null, FocusNavigationDirection.First);
        }

        /// <summary>
        /// Returns the column of the cell that holds focus in this grid's focus scope, if that
        /// element is inside the grid; a read-only column gives null, so callers fall back to the
        /// first editable column.
        /// </summary>
        private DataGridColumn TryGetFocusedColumn()
        {
            var primaryScope = FocusManager.GetFocusScope(this);
            if (primaryScope != null)
            {
                if (FocusManager.GetFocusedElement(primaryScope) is DependencyObject focusedElement && focusedElement.IsChildOf(this))
                {
                    var cell = focusedElement.SourceOrVisualParent<DataGridCell>(this);
                    if (cell != null)
                    {
                        var column = cell.Column;
                        if (column.IsReadOnly)
                        {
                            return null;
                        }

                        return column;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers the currently focused column, so the column is kept when moving between rows;
        /// otherwise uses the first editable column.
        /// </summary>
        protected bool TryFocusRow(DataGridRow row)
        {
            var focusedColumn = TryGetFocusedColumn() ?? TryGetFirstFocusableColumn();
            return focusedColumn != null && TryFocusCell(row, focusedColumn);
        }

        /// <summary>
        /// Unless forced, acts only on a left press, and only if the row lacks focus, is
        /// unselected, or Ctrl is held. The cell is focused only when the row had no focus.
        /// Selection then goes to DataGrid's row-header selection logic with dragging enabled, and
        /// e is marked handled.
        /// </summary>
        protected bool TrySelectRow(DataGridRow row, MouseButtonEventArgs e, bool force = false)
        {
            if (row != null && e != null)
            {
                if (!e.Handled && (e.ChangedButton == MouseButton.Left || force))
                {
                    var anyCellHasFocus = row.IsKeyboardFocusWithin;
                    var hasControl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                    if (force || !anyCellHasFocus || !row.IsSelected || hasControl)
                    {
                        var focusedColumn = TryGetFocusedColumn() ?? TryGetFirstFocusableColumn();
                        if (focusedColumn != null)
                        {
                            var cell = TryGetCell(row, focusedColumn);
                            if (cell != null)
                            {
                                if (!anyCellHasFocus)
                                {
                                    cell.Focus();
                                }
                            }
                        }

                        HandleSelectionForRowHeaderAndDetailsInput(row, true);
                        e.Handled = true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same gating as TrySelectRow, and a non-focusable cell passes focus to its row
        /// through TryFocusRow. Selection goes through DataGrid's cell input logic with extend and
        /// minimal select allowed. startDragging is true only while no element holds mouse capture.
        /// Returns true whenever it acted.
        /// </summary>
        protected bool TrySelectCell(DataGridCell cell, MouseButtonEventArgs e, bool force = false)
        {
            if (cell != null && e != null)
            {
                if (!e.Handled && (e.ChangedButton == MouseButton.Left || force))
                {
                    var anyCellHasFocus = cell.IsKeyboardFocusWithin;
                    var hasControl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                    if (force || !anyCellHasFocus || !cell.IsSelected || hasControl)
                    {
                        if (!anyCellHasFocus)
                        {
                            if (cell.Focusable)
                            {
                                cell.Focus();
                            }
                            else
                            {
                                TryFocusRow(cell.FindVisualParent<DataGridRow>(int.MaxValue, this));
                            }
                        }
                        HandleSelectionForCellInput(cell, Mouse.Captured == null, true, true);
                        e.Handled = true;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Records the cell the edit command came from and sets CanExecute to false, blocking the
        /// edit now while keeping the cell for TryBeginEdit.
        /// </summary>
        private bool SetEditCell(CanExecuteRoutedEventArgs e)
        {
            _editCell = e.OriginalSource.SourceOrVisualParent<DataGridCell>();
            if (_editCell != null)
            {
                e.CanExecute = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always clears _editCell first. Only a query whose parameter is a left-button event with
        /// the button still pressed is vetoed; a released button, another button or a null e leaves
        /// _editCell null. OnMouseUp calls this with null just to clear it.
        /// </summary>
        private DataGridCell SetEditInfo(CanExecuteRoutedEventArgs e)
        {
            _editCell = null;
            if (e != null && e.CanExecute)
            {
                if (e.Parameter is MouseButtonEventArgs args && args.ChangedButton == MouseButton.Left && args.ButtonState == MouseButtonState.Pressed)
                {
                    e.Handled = SetEditCell(e);
                }
            }

            return _editCell;
        }

        /// <summary>
        /// With args over a cell, records the press and returns the cell; otherwise, null args
        /// included, clears the press state and returns null.
        /// </summary>
        private DataGridCell SetMouseDownInfo(MouseButtonEventArgs args)
        {
            if (args != null)
            {
                _mouseDownCell = args.OriginalSourceOrVisualParent<DataGridCell>(this);
                if (_mouseDownCell != null)
                {
                    _mouseDownArgs = args;
                    _mouseDownPoint = args.GetPosition(_mouseDownCell);
                    _wasCellSelectedBeforeMouseDown = _mouseDownCell.IsSelected;
                    return _mouseDownCell;
                }
            }

            _mouseDownArgs = null;
            _mouseDownCell = null;
            return null;
        }

        /// <summary>
        /// Requires a press in progress, optionally one on a cell, and matching left and right
        /// button states between e and the recorded args. requireInitialSelected additionally needs
        /// the cell to have been selected before the press.
        /// </summary>
        private bool MatchesMouseDownEvent(MouseEventArgs e, bool mustHaveMouseDownCell, bool requireInitialSelected)
        {
            if (e != null && _mouseDownArgs != null && 
                _mouseDownArgs != null &&
                (!mustHaveMouseDownCell || _mouseDownCell != null) &&
                (e.LeftButton == _mouseDownArgs.LeftButton) &&
                (e.RightButton == _mouseDownArgs.RightButton))
            {
                return !requireInitialSelected || (_mouseDownCell != null && _wasCellSelectedBeforeMouseDown);
            }

            return false;
        }

        /// <summary>
        /// Invokes DataGrid's non-public method of the same name through the delegate built in the
        /// static constructor.
        /// </summary>
        protected void HandleSelectionForCellInput(DataGridCell cell, bool startDragging, bool allowsExtendSelect, bool allowsMinimalSelect)
        {
            __handleSelectionForCellInput(this, cell, startDragging, allowsExtendSelect, allowsMinimalSelect);
        }

        protected void HandleSelectionForRowHeaderAndDetailsInput(DataGridRow row, bool startDragging)
        {
            __handleSelectionForRowHeaderAndDetailsInput(this, row, startDragging);
        }

        #region Delegates for Private Methods

        /// <summary>
        /// Open-instance delegates: the first argument is the DataGrid that the non-public method
        /// runs on.
        /// </summary>
        private static readonly Action<DataGrid, DataGridCell, bool, bool, bool> __handleSelectionForCellInput;
        private static readonly Action<DataGrid, DataGridRow, bool> __handleSelectionForRowHeaderAndDetailsInput;

        #endregion

        static MouseUpDataGrid()
        {
            DragInitiatedEvent = DragDropSupport.DragInitiatedEvent.AddOwner(typeof(MouseUpDataGrid));

            EmptyHeaderMouseDownEvent = EventManager.RegisterRoutedEvent("EmptyHeaderMouseDown", RoutingStrategy.Bubble, typeof(MouseButtonEventHandler), typeof(MouseUpDataGrid));
            EmptyHeaderMouseUpEvent = EventManager.RegisterRoutedEvent("EmptyHeaderMouseUp", RoutingStrategy.Bubble, typeof(MouseButtonEventHandler), typeof(MouseUpDataGrid));
            SelectedCellMouseDownEvent = EventManager.RegisterRoutedEvent("SelectedCellMouseDown", RoutingStrategy.Bubble, typeof(MouseButtonEventHandler), typeof(MouseUpDataGrid));

            // The grid itself is neither focusable nor a tab stop by default, so keyboard focus
            // goes to its cells.
            FocusableProperty.OverrideMetadata(typeof(MouseUpDataGrid), new FrameworkPropertyMetadata(BooleanBoxes.FalseBox));
            IsTabStopProperty.OverrideMetadata(typeof(MouseUpDataGrid), new FrameworkPropertyMetadata(BooleanBoxes.FalseBox));

            // ExactBinding with explicit parameter types picks the exact overload; if either
            // lookup returns null, CreateDelegate throws and the type fails to initialize.
            var mi1 = typeof(DataGrid).GetMethod("HandleSelectionForCellInput", BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.ExactBinding, Type.DefaultBinder, new[] { typeof(DataGridCell), typeof(bool), typeof(bool), typeof(bool) }, null);

            var mi2 = typeof(DataGrid).GetMethod("HandleSelectionForRowHeaderAndDetailsInput", BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.ExactBinding, Type.DefaultBinder, new[] { typeof(DataGridRow), typeof(bool) }, null);

            __handleSelectionForCellInput = (Action<DataGrid, DataGridCell, bool, bool, bool>)Delegate.CreateDelegate(typeof(Action<DataGrid, DataGridCell, bool, bool, bool>), mi1, true);

            __handleSelectionForRowHeaderAndDetailsInput = (Action<DataGrid, DataGridRow, bool>)Delegate.CreateDelegate(typeof(Action<DataGrid, DataGridRow, bool>), mi2, true);
        }
    }
}
