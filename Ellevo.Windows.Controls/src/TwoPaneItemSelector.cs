/*
 * Lets the user move items between a source pane and a selected pane of a templated control, with
 * every change going through an ITwoPaneItemSelectorModel. Setting SourceItemsSource or
 * SelectedItemsSource builds a new model. The model's two collections are exposed as read-only
 * default collection views, whose change callbacks cache the views for filtering and sorting.
 * Transfers come from the Select and Remove commands, double-click, Enter and drag-drop, and each
 * one ends in the model's SelectItems or RemoveItems. Two flags are true only while a drag started
 * in this control is running, so the drop handlers can tell which pane a drag came from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Ellevo;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls {
    /// <summary>
    /// Provides a two pane item selector with a source item list pane on the left and a selected item list pane on the right.
    /// Items can be added to the selection by selecting them and using the Select button, removed from the selection by
    /// selecting the them and using the Remove button, or by drag-dropping items from one list to the other.  Double clicking an
    /// item will also accomplish the Select or Remove operations.
    /// </summary>
    [TemplatePart(Name = "PART_SelectedItemsList", Type = typeof(ListView))]
    [TemplatePart(Name = "PART_SourceItemsList", Type = typeof(ListView))]
    public class TwoPaneItemSelector : Control {
        /// <summary>
        /// Binds the routed Select and Remove commands to this instance, so a command source inside
        /// the template that targets them runs the handlers below.
        /// </summary>
        public TwoPaneItemSelector() {
            CommandBindings.Add(new CommandBinding(SelectCommand, OnExecuteSelectCommand));
            CommandBindings.Add(new CommandBinding(RemoveCommand, OnExecuteRemoveCommand));
        }

        /// <summary>
        /// Points the default style key at this type so the theme style, which holds the two named
        /// ListView parts, is applied. It also registers every dependency property through
        /// PropertyHelper, filling the static fields by ref. Both items-source properties share one
        /// callback, so changing either one rebuilds the model from the current values of both.
        /// </summary>
        static TwoPaneItemSelector() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TwoPaneItemSelector),
                new FrameworkPropertyMetadata(typeof(TwoPaneItemSelector)));

            new PropertyHelper<TwoPaneItemSelector>()
                .Register(ref IsReorderableProperty, "IsReorderable", false)
                .Register<ITwoPaneItemSelectorModel>(ref ModelProperty, "Model",
                    new FrameworkPropertyMetadata(
                        default(ITwoPaneItemSelectorModel),
                        ModelPropertyValueChangedCallback))
                .Register<ViewBase>(ref SourceItemsViewProperty, "SourceItemsView")
                .Register<ViewBase>(ref SelectedItemsViewProperty, "SelectedItemsView")
                .Register<IEnumerable>(ref SourceItemsSourceProperty, "SourceItemsSource", new FrameworkPropertyMetadata(OnItemsSourceChanged))
                .Register<IEnumerable>(ref SelectedItemsSourceProperty, "SelectedItemsSource", new FrameworkPropertyMetadata(OnItemsSourceChanged))
                .Register<Predicate<object>>(
                    ref AvailableFieldsFilterProperty,
                    "AvailableFieldsFilter",
                    new FrameworkPropertyMetadata(OnAvailableFieldsFilterChanged))
                .RegisterReadOnly<IEnumerable>(
                    ref __selectedItemsPropertyKey,
                    ref SelectedItemsProperty,
                    "SelectedItems",
                    new FrameworkPropertyMetadata(OnSelectedItemsChanged))
                .RegisterReadOnly<IEnumerable>(
                    ref __sourceItemsPropertyKey,
                    ref SourceItemsProperty,
                    "SourceItems",
                    new FrameworkPropertyMetadata(OnSourceItemsChanged));
        }

        /// <summary>
        /// Applies a new filter only if a source view is already cached. If it is not,
        /// OnSourceItemsChanged applies the current filter once the view arrives.
        /// </summary>
        private static void OnAvailableFieldsFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            TwoPaneItemSelector tween = (TwoPaneItemSelector) d;
            if (tween._sourceCollectionView != null) {
                tween._sourceCollectionView.Filter = (Predicate<object>) e.NewValue;
            }
        }

        /// <summary>
        /// Decides whether items dragged from the selected pane may be dropped back into it. Both
        /// drop handlers refuse such drops while this is false.
        /// </summary>
        public bool IsReorderable {
            get {
                return (bool) GetValue(IsReorderableProperty);
            }
            set {
                this.SetValue(IsReorderableProperty, BooleanBoxes.Box(value));
            }
        }

        /// <summary>
        /// The "as" cast makes the getter return null for any stored value that is not a model.
        /// Setting the property runs ModelChanged through the property's change callback.
        /// </summary>
        public ITwoPaneItemSelectorModel Model {
            get {
                return GetValue(ModelProperty) as ITwoPaneItemSelectorModel;
            }
            set {
                this.SetValue(ModelProperty, value);
            }
        }

        public ViewBase SourceItemsView {
            get {
                return (ViewBase) this.GetValue(SourceItemsViewProperty);
            }
            set {
                this.SetValue(SourceItemsViewProperty, value);
            }
        }

        public ViewBase SelectedItemsView {
            get {
                return (ViewBase) this.GetValue(SelectedItemsViewProperty);
            }
            set {
                this.SetValue(SelectedItemsViewProperty, value);
            }
        }

        /// <summary>The values to select from; with <see cref="SelectedItemsSource"/> it makes the <see cref="Model"/>.</summary>
        public IEnumerable SourceItemsSource {
            get => (IEnumerable) GetValue(SourceItemsSourceProperty);
            // Any assignment replaces Model. A value that is not an IList is passed to the new
            // model as null.
            set => SetValue(SourceItemsSourceProperty, value);
        }

        /// <summary>The selected values; selecting and removing items changes this list.</summary>
        public IEnumerable SelectedItemsSource {
            get => (IEnumerable) GetValue(SelectedItemsSourceProperty);
            set => SetValue(SelectedItemsSourceProperty, value);
        }

        /// <summary>
        /// Forwards to SourceItemsView, so both names read and write the same dependency property.
        /// </summary>
        public ViewBase SourceView {
            get => SourceItemsView;
            set => SourceItemsView = value;
        }

        /// <summary>
        /// Forwards to SelectedItemsView, so both names read and write the same dependency
        /// property.
        /// </summary>
        public ViewBase SelectedView {
            get => SelectedItemsView;
            set => SelectedItemsView = value;
        }

        /// <summary>
        /// Holds the default collection view of the model's source collection. It is written only
        /// through the private key in ModelChanged, and null when there is no model.
        /// </summary>
        public IEnumerable SourceItems {
            get {
                return (IEnumerable) GetValue(SourceItemsProperty);
            }
            private set {
                SetValue(__sourceItemsPropertyKey, value);
            }
        }

        /// <summary>
        /// Holds the default collection view of the model's selected collection. It is written only
        /// through the private key in ModelChanged.
        /// </summary>
        public IEnumerable SelectedItems {
            get {
                return (IEnumerable) GetValue(SelectedItemsProperty);
            }
            private set {
                SetValue(__selectedItemsPropertyKey, value);
            }
        }

        /// <summary>
        /// Filter applied to the cached source view, which controls which source items are shown.
        /// </summary>
        public Predicate<object> AvailableFieldsFilter {
            get {
                return (Predicate<object>) this.GetValue(AvailableFieldsFilterProperty);
            }
            set {
                this.SetValue(AvailableFieldsFilterProperty, value);
            }
        }

        /// <summary>
        /// A template part that is missing comes back as null from the "as" cast, and the setters
        /// then only unhook the previous list.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();

            SelectedItemsList = GetTemplateChild("PART_SelectedItemsList") as ListView;
            SourceItemsList = GetTemplateChild("PART_SourceItemsList") as ListView;
        }

        /// <summary>
        /// Unhooks every handler from the previous list before hooking the new one. The early
        /// return on an unchanged value keeps the handlers from being subscribed twice.
        /// </summary>
        private ListView SelectedItemsList {
            set {
                if (value == _selectedItemsList) return;

                // Clear handlers for the old selected items list
                if (_selectedItemsList != null) {
                    _selectedItemsList.MouseDoubleClick -= OnSelectedItemsListMouseDoubleClick;
                    _selectedItemsList.KeyDown -= OnSelectedItemsListKeyDown;

                    ItemsControlDragDropHelper.SetIsDragSource(_selectedItemsList, false);
                    ItemsControlDragDropHelper.SetIsDropTarget(_selectedItemsList, false);
                    DragSourceHelper.RemoveDragInitiatedHandler(_selectedItemsList, OnSelectedDragInitiated);
                    ItemsControlDragDropHelper.RemoveDropCheckHandler(_selectedItemsList, OnSelectedDropCheck);
                    ItemsControlDragDropHelper.RemoveDropHandler(_selectedItemsList, OnSelectedDrop);
                }

                // Register handlers for the new selected items list
                _selectedItemsList = value;

                if (_selectedItemsList != null) {
                    _selectedItemsList.MouseDoubleClick += OnSelectedItemsListMouseDoubleClick;
                    _selectedItemsList.KeyDown += OnSelectedItemsListKeyDown;

                    // The selected pane is both a drag source and a drop target through the
                    // items-control helper. The drop check handler decides which drags it accepts,
                    // and the drop handler passes the insert position to the model.
                    ItemsControlDragDropHelper.SetUsePreviewMouseEvents(_selectedItemsList, true);
                    ItemsControlDragDropHelper.SetIsDragSource(_selectedItemsList, true);
                    ItemsControlDragDropHelper.SetIsDropTarget(_selectedItemsList, true);
                    DragSourceHelper.AddDragInitiatedHandler(_selectedItemsList, OnSelectedDragInitiated);
                    // We reserve drag and drop to and from the ListView that contains selected available fields that are ordered.
                    ItemsControlDragDropHelper.AddDropCheckHandler(_selectedItemsList, OnSelectedDropCheck);
                    ItemsControlDragDropHelper.AddDropHandler(_selectedItemsList, OnSelectedDrop);
                }
            }
        }

        /// <summary>
        /// The source pane starts drags through DragSourceHelper but takes drops through its own
        /// preview drag events. It draws its own highlight instead of using an insertion marker,
        /// because a drop here only removes items and has no position.
        /// </summary>
        private ListView SourceItemsList {
            set {
                if (value == _sourceItemsList) return;

                // Clear handlers for the old source items list
                if (_sourceItemsList != null) {
                    _sourceItemsList.MouseDoubleClick -= OnSourceItemsListMouseDoubleClick;
                    _sourceItemsList.KeyDown -= OnSourceItemsListKeyDown;
                    DragSourceHelper.SetIsDragSource(_sourceItemsList, false);
                    DragSourceHelper.RemoveDragInitiatedHandler(_sourceItemsList, OnSourceDragInitiated);
                    _sourceItemsList.AllowDrop = false;
                    _sourceItemsList.PreviewDragEnter -= OnSourceItemsListDragEnterOrOver;
                    _sourceItemsList.PreviewDragOver -= OnSourceItemsListDragEnterOrOver;
                    _sourceItemsList.PreviewDragLeave -= OnSourceItemsListDragLeave;
                    _sourceItemsList.PreviewDrop -= OnSourceItemsListDrop;

                }

                // Register handlers for the new source items list
                _sourceItemsList = value;
                // Assigning null removes any highlight still attached to the previous list.
                SourceListDropAdorner = null;

                if (_sourceItemsList != null) {
                    _sourceItemsList.MouseDoubleClick += OnSourceItemsListMouseDoubleClick;
                    _sourceItemsList.KeyDown += OnSourceItemsListKeyDown;

                    DragSourceHelper.SetUsePreviewMouseEvents(_sourceItemsList, true);
                    DragSourceHelper.SetIsDragSource(_sourceItemsList, true);
                    DragSourceHelper.AddDragInitiatedHandler(_sourceItemsList, OnSourceDragInitiated);
                    _sourceItemsList.AllowDrop = true;
                    _sourceItemsList.PreviewDragEnter += OnSourceItemsListDragEnterOrOver;
                    _sourceItemsList.PreviewDragOver += OnSourceItemsListDragEnterOrOver;
                    _sourceItemsList.PreviewDragLeave += OnSourceItemsListDragLeave;
                    _sourceItemsList.PreviewDrop += OnSourceItemsListDrop;
                }
            }
        }

        /// <summary>
        /// The setter removes the previous adorner before storing the new value, so assigning null
        /// clears the highlight. Assigning the same adorner again does nothing.
        /// </summary>
        private DragDropAreaAdorner SourceListDropAdorner {
            get => _sourceListDropAdorner;
            set {
                if (value != _sourceListDropAdorner) {
                    _sourceListDropAdorner?.Remove();
                    _sourceListDropAdorner = value;
                }
            }
        }

        /// <summary>
        /// Sorts the source pane by a property of each item's Value. The cached view is set only
        /// once a model exists, so call this after Model is set.
        /// </summary>
        public void SortSourceItems(string propName, ListSortDirection? order) {
            SortListBox(_sourceCollectionView, propName, order);
        }

        public void SortSelectedItems(string propName, ListSortDirection? order) {
            SortListBox(_selectedCollectionView, propName, order);
        }

        /// <summary>
        /// Clears all existing sorts first, so only one sort key is active at a time. A null order
        /// leaves the view unsorted and skips the explicit Refresh. For propName "Name" the sort
        /// path becomes "Value.Name".
        /// </summary>
        private static void SortListBox(ICollectionView collectionViewSource, string propName, ListSortDirection? order) {
            collectionViewSource.SortDescriptions.Clear();
            if (order != null) {
                collectionViewSource.SortDescriptions.Add(new SortDescription("Value." + propName, order.Value));
                collectionViewSource.Refresh();
            }
        }

        /// <summary>
        /// Runs only when the control itself is the focus target, not one of its children. It tries
        /// the source pane first and falls back to the selected pane, and it marks the event
        /// handled only if one of them takes focus.
        /// </summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) {
            if (!e.Handled && this == e.OriginalSource) {
                // If the control is the direct source of keyboard focus (e.g. tabbing in or ctrl+tab), try to focus the selected
                // item instead
                e.Handled = TryFocusListBox(_sourceItemsList) || TryFocusListBox(_selectedItemsList);
            }
        }

        /// <summary>
        /// Every unhandled Tab, Shift+Tab included, is consumed here. Tab therefore toggles between
        /// the two panes instead of leaving the control.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e) {
            if (!e.Handled) {
                if (e.Key == Key.Tab) {
                    e.Handled = true;
                    if (_selectedItemsList?.IsKeyboardFocusWithin == true) {
                        // focus the source items if the keyboard focus is in the selected items, otherwise focus the selected items
                        if (TryFocusListBox(_sourceItemsList)) return;
                    } else if (_sourceItemsList?.IsKeyboardFocusWithin == true) {
                        if (TryFocusListBox(_selectedItemsList)) return;
                    }

                    if (!TryFocusListBox(_sourceItemsList)) {
                        TryFocusListBox(_selectedItemsList);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps each model collection in its default view. Assigning SelectedItems and SourceItems
        /// fires their callbacks, which cache the views for sorting and filtering.
        /// </summary>
        protected virtual void ModelChanged(ITwoPaneItemSelectorModel oldModel, ITwoPaneItemSelectorModel newModel) {
            if (newModel == null) {
                SelectedItems = null;
                SourceItems = null;
            } else {
                SelectedItems = CollectionViewSource.GetDefaultView(newModel.SelectedItems);
                SourceItems = CollectionViewSource.GetDefaultView(newModel.SourceItems);
                // Selects the first row of each pane that already has items, so keyboard users
                // start on a row.
                if (_sourceItemsList?.HasItems == true) {
                    _sourceItemsList.SelectedIndex = 0;
                }
                if (_selectedItemsList?.HasItems == true) {
                    _selectedItemsList.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Returns false for a null or empty list. Otherwise it selects row 0 when nothing is
        /// selected, then reports whether focusing the selected item succeeded.
        /// </summary>
        private static bool TryFocusListBox(ListBox listBox) {
            if (listBox != null && listBox.HasItems) {
                if (listBox.SelectedItems.Count <= 0) {
                    listBox.SelectedIndex = 0;
                }

                return SelectorHelpers.FocusSelectedItem(listBox);
            }

            return false;
        }

        /// <summary>
        /// Passes the source flag by ref so it stays true for the whole blocking drag. This lets
        /// OnSelectedDropCheck and OnSelectedDrop recognise a drag that came from the source pane.
        /// </summary>
        private void OnSourceDragInitiated(object sender, DragSourceHelper.DragInitiatedEventArgs e) {
            if (!e.Handled && Model != null) {
                e.Handled = DoDragItems(_sourceItemsList, ref _draggingFromSource, e);
            }
        }

        /// <summary>
        /// Accepts only Move drags that started in the selected pane and carry the item list. The
        /// red-bordered highlight is created once and kept until the drag leaves or drops. Other
        /// drags are left unhandled.
        /// </summary>
        private void OnSourceItemsListDragEnterOrOver(object sender, DragEventArgs e) {
            if (!e.Handled && _draggingFromSelected && e.AllowedEffects.HasFlag(DragDropEffects.Move) && e.Data.HasData<List<TwoPaneItemSelectorItem>>()) {
                e.Effects = DragDropEffects.Move;
                if (SourceListDropAdorner == null) {
                    SourceListDropAdorner =
                        new DragDropAreaAdorner(_sourceItemsList, AdornerLayer.GetAdornerLayer(_sourceItemsList)) {
                            BackgroundBrush = Brushes.Transparent,
                            BorderBrush = Brushes.Red
                        };
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clears the highlight on every leave, whether or not this control started the drag.
        /// </summary>
        private void OnSourceItemsListDragLeave(object sender, DragEventArgs e) {
            SourceListDropAdorner = null;
            e.Handled = true;
        }

        /// <summary>
        /// A drop on the source pane removes the dragged items from the selection, but only for
        /// drags from the selected pane. A drag that starts and ends in the source pane is ignored
        /// because the selected flag is false.
        /// </summary>
        private void OnSourceItemsListDrop(object sender, DragEventArgs e) {
            if (!e.Handled && Model != null && e.AllowedEffects.HasFlag(DragDropEffects.Move)) {
                if (_draggingFromSelected) {
                    if ((e.Data.GetData(typeof(List<TwoPaneItemSelectorItem>)) is List<TwoPaneItemSelectorItem> items)) {
                        Model.RemoveItems(items);
                        SourceListDropAdorner = null;
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same as the source handler, but it sets the selected flag so drops can detect a reorder
        /// within the pane.
        /// </summary>
        private void OnSelectedDragInitiated(object sender, DragSourceHelper.DragInitiatedEventArgs e) {
            if (!e.Handled && Model != null) {
                e.Handled = DoDragItems(_selectedItemsList, ref _draggingFromSelected, e);
            }
        }

        /// <summary>
        /// Refuses drags within the selected pane when reordering is off. Move drags from either
        /// pane that carry the item list are accepted and shown with the red insertion pen. Drags
        /// from outside the control set neither flag and are left unhandled.
        /// </summary>
        private void OnSelectedDropCheck(object sender, ItemsControlDragDropHelper.DropTargetDropEventArgs e) {
            if (!e.Handled) {
                // don't allow dragging around within a listbox that isn't marked as reorderable.
                if (_draggingFromSelected && !IsReorderable) {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                } else if (_draggingFromSource || _draggingFromSelected) {
                    if (e.AllowedEffects.HasFlag(DragDropEffects.Move) && e.Data.HasData<List<TwoPaneItemSelectorItem>>()) {
                        e.Effects = DragDropEffects.Move;
                        e.AdornerPen = __dropInsertionAdornerPen;
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Repeats the checks of the drop check handler, because the drop itself must also be
        /// refused when reordering is off.
        /// </summary>
        private void OnSelectedDrop(object sender, ItemsControlDragDropHelper.DropTargetDropEventArgs e) {
            if (e.Handled || Model == null || !e.AllowedEffects.HasFlag(DragDropEffects.Move)) return;
            // don't allow dragging around within a listbox that isn't marked as reorderable.
            if (_draggingFromSelected && !IsReorderable) {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            } else if (_draggingFromSelected || _draggingFromSource) {
                if ((e.Data.GetData(typeof(List<TwoPaneItemSelectorItem>)) is List<TwoPaneItemSelectorItem> items)) {
                    e.Effects = DragDropEffects.Move;
                    e.Handled = true;
                    // A negative insert index such as -1 becomes null, so the model gets no
                    // position. An index of 2 is passed through unchanged.
                    var index = (int?) e.InsertIndex;
                    if (index < 0) {
                        index = null;
                    }
                    Model.SelectItems(items, index);
                    
                }
            }
        }

        /// <summary>
        /// Double-clicking a row in the selected pane removes that one item. On success, focus
        /// moves to the row now at the same index, or to the source pane if this pane is empty.
        /// </summary>
        private void OnSelectedItemsListMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            TryHandleTransferItem((ListBox) sender, _sourceItemsList, e, TryRemoveItems);
        }

        /// <summary>
        /// Double-clicking a row in the source pane selects that one item, then refocuses the same
        /// way.
        /// </summary>
        private void OnSourceItemsListMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            TryHandleTransferItem((ListBox) sender, _selectedItemsList, e, TrySelectItems);
        }

        /// <summary>
        /// Enter in the selected pane removes every highlighted row, not just the focused one.
        /// </summary>
        private void OnSelectedItemsListKeyDown(object sender, KeyEventArgs e) {
            if (!e.Handled && e.Key == Key.Return) {
                TryHandleTransferSelectedItems((ListBox) sender, _sourceItemsList, e, TryRemoveItems);
            }
        }

        /// <summary>
        /// Enter in the source pane selects every highlighted row.
        /// </summary>
        private void OnSourceItemsListKeyDown(object sender, KeyEventArgs e) {
            if (!e.Handled && e.Key == Key.Return) {
                TryHandleTransferSelectedItems((ListBox) sender, _selectedItemsList, e, TrySelectItems);
            }
        }

        /// <summary>
        /// Takes the selected index and a snapshot of the items before calling the handler, because
        /// the model change alters both. Rows that are not TwoPaneItemSelectorItem are dropped from
        /// the snapshot, and if none remain nothing happens.
        /// </summary>
        private static void TryHandleTransferSelectedItems(ListBox listBox, ListBox otherListBox, RoutedEventArgs e, Func<IEnumerable<TwoPaneItemSelectorItem>, bool> handler) {
            if (!e.Handled) {
                int itemIndex = listBox.SelectedIndex;
                List<TwoPaneItemSelectorItem> items = listBox.SelectedItems.OfType<TwoPaneItemSelectorItem>().ToList();
                if (items.Count > 0) {
                    e.Handled = handler(items);
                    if (e.Handled) {
                        TrySelectByItemIndex(itemIndex, listBox, otherListBox);
                    }
                }
            }
        }

        /// <summary>
        /// Walks up from the clicked element to its row. Clicks on headers or empty space find no
        /// row, so they do nothing and stay unhandled.
        /// </summary>
        private static void TryHandleTransferItem(ListBox listBox, ListBox otherListBox, RoutedEventArgs e, Func<IEnumerable<TwoPaneItemSelectorItem>, bool> handler) {
            if (!e.Handled) {
                ListBoxItem listItem = e.OriginalSourceOrVisualParent<ListBoxItem>(listBox);
                if (listItem?.DataContext is TwoPaneItemSelectorItem item) {
                    int itemIndex = listBox.ItemContainerGenerator.IndexFromContainer(listItem);
                    e.Handled = handler(item.AsEnumerable());
                    if (e.Handled) {
                        TrySelectByItemIndex(itemIndex, listBox, otherListBox);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes a pending view first so the count reflects the removal. It then clamps the old
        /// index into range: removing the last of 5 rows at index 4 leaves 4 rows, and focus goes
        /// to index 3. An emptied list hands focus to the other pane.
        /// </summary>
        private static void TrySelectByItemIndex(int itemIndex, ListBox listBox, ListBox otherListBox) {
            if (listBox.Items.NeedsRefresh) {
                listBox.Items.Refresh();
            }
            int itemCount = listBox.Items.Count;
            if (itemCount > 0) {
                itemIndex = Math.Max(0, Math.Min(itemIndex, itemCount - 1));
                SelectorHelpers.FocusItemByIndex(listBox, itemIndex);
            } else {
                TryFocusListBox(otherListBox);
            }
        }

        #region Select command

        /// <summary>
        /// Moves every highlighted row of the source pane into the selection. The event is marked
        /// handled even when there is no model.
        /// </summary>
        public static readonly RoutedCommand SelectCommand = new RoutedCommand("Select", typeof(TwoPaneItemSelector));

        private void OnExecuteSelectCommand(object sender, ExecutedRoutedEventArgs e) {
            if (!e.Handled) {
                Model?.SelectItems(_sourceItemsList?.SelectedItems.OfType<TwoPaneItemSelectorItem>().ToList());
                e.Handled = true;
            }
        }

        #endregion

        #region Remove command

        /// <summary>
        /// Removes every highlighted row of the selected pane. The event is marked handled even
        /// when there is no model.
        /// </summary>
        public static readonly RoutedCommand RemoveCommand = new RoutedCommand("Remove", typeof(TwoPaneItemSelector));

        private void OnExecuteRemoveCommand(object sender, ExecutedRoutedEventArgs e) {
            if (!e.Handled) {
                Model?.RemoveItems(_selectedItemsList?.SelectedItems.OfType<TwoPaneItemSelectorItem>().ToList());
                e.Handled = true;
            }
        }

        #endregion

        /// <summary>
        /// Returns true only when the model took the items. That tells the callers to mark the
        /// input handled and move focus.
        /// </summary>
        private bool TrySelectItems(IEnumerable<TwoPaneItemSelectorItem> items) {
            if (items != null && Model != null) {
                Model.SelectItems(items);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the model took the removal, which triggers the same handling and
        /// refocus in the callers.
        /// </summary>
        private bool TryRemoveItems(IEnumerable<TwoPaneItemSelectorItem> items) {
            if (items != null && Model != null) {
                Model.RemoveItems(items);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps only TwoPaneItemSelectorItem entries, so other objects in a selection are never
        /// dragged or transferred.
        /// </summary>
        private static List<TwoPaneItemSelectorItem> GetItemsList(IEnumerable items) {
            return items.OfType<TwoPaneItemSelectorItem>().ToList();
        }

        /// <summary>
        /// An empty selection starts no drag and returns false. Otherwise the items are stored
        /// under their list type, which is the key every drop handler looks up. The flag is true
        /// only during the blocking DoDragDrop call, and the finally block clears it even if the
        /// drag throws.
        /// </summary>
        private static bool DoDragItems(ListBox listBox, ref bool draggingStateField, DragSourceHelper.DragInitiatedEventArgs e) {
            List<TwoPaneItemSelectorItem> items = GetItemsList(listBox.SelectedItems);
            if (items.Count > 0) {
                var dragData = new DataObject(typeof(List<TwoPaneItemSelectorItem>), items);
                try {
                    draggingStateField = true;
                    e.DoDragDrop(dragData, DragDropEffects.Move, null);
                    return true;
                } finally {
                    draggingStateField = false;
                }
            }
            return false;
        }

        /// <summary>
        /// Forwards both values to ModelChanged. Objects that are not a TwoPaneItemSelector are
        /// ignored.
        /// </summary>
        private static void ModelPropertyValueChangedCallback(object obj, DependencyPropertyChangedEventArgs e) {
            (obj as TwoPaneItemSelector)?.ModelChanged((ITwoPaneItemSelectorModel) e.OldValue, (ITwoPaneItemSelectorModel) e.NewValue);
        }

        /// <summary>
        /// Disposes the old model when it is disposable, then builds a new one from both current
        /// sources. Assigning Model fires ModelChanged, which republishes both views.
        /// </summary>
        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            TwoPaneItemSelector tween = (TwoPaneItemSelector) d;
            (tween.Model as IDisposable)?.Dispose();
            tween.Model = new TwoPaneItemSelectorModel(tween.SourceItemsSource as IList, tween.SelectedItemsSource as IList);
        }

        /// <summary>
        /// Caches the new source view and reapplies the current filter to it, so a filter set
        /// before the model existed still takes effect.
        /// </summary>
        private static void OnSourceItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            TwoPaneItemSelector tween = (TwoPaneItemSelector) d;
            tween._sourceCollectionView = e.NewValue as ICollectionView;
            if (tween._sourceCollectionView != null && tween.AvailableFieldsFilter != null) {
                tween._sourceCollectionView.Filter = tween.AvailableFieldsFilter;
            }
        }

        /// <summary>
        /// Caches the selected view so SortSelectedItems can reach it.
        /// </summary>
        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            TwoPaneItemSelector tween = (TwoPaneItemSelector) d;
            tween._selectedCollectionView = e.NewValue as ICollectionView;
        }

        /// <summary>
        /// Filled in by the static constructor through PropertyHelper's ref parameters.
        /// </summary>
        public static readonly DependencyProperty IsReorderableProperty;
        public static readonly DependencyProperty ModelProperty;
        public static readonly DependencyProperty SelectedItemsProperty;
        public static readonly DependencyProperty SourceItemsProperty;
        public static readonly DependencyProperty SourceItemsViewProperty;
        public static readonly DependencyProperty SelectedItemsViewProperty;
        public static readonly DependencyProperty SourceItemsSourceProperty;
        public static readonly DependencyProperty SelectedItemsSourceProperty;
        public static readonly DependencyProperty SelectedItemsViewPropert;
        public static readonly DependencyProperty AvailableFieldsFilterProperty;



        /// <summary>
        /// The write side of the two read-only properties, used only by their private setters.
        /// </summary>
        private static readonly DependencyPropertyKey __selectedItemsPropertyKey;
        private static readonly DependencyPropertyKey __sourceItemsPropertyKey;
        /// <summary>
        /// Pen for the insertion marker, shared by every instance.
        /// </summary>
        private static readonly Pen __dropInsertionAdornerPen = new Pen(Brushes.Red, 2.0).GetFrozen();
        private ListView _selectedItemsList;
        private ListView _sourceItemsList;
        /// <summary>
        /// True only while a drag started by this control from that pane is in progress. Drags from
        /// outside the control leave both false.
        /// </summary>
        private bool _draggingFromSource;
        private bool _draggingFromSelected;
        private DragDropAreaAdorner _sourceListDropAdorner;
        /// <summary>
        /// Views cached by the SourceItems and SelectedItems callbacks, and null until a model has
        /// been set.
        /// </summary>
        private ICollectionView _sourceCollectionView;
        private ICollectionView _selectedCollectionView;
    }
}
