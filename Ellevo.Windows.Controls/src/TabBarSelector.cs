/*
 * A tab strip built on Selector that keeps a parallel list of per-tab layout data in a nested
 * arranger: each tab's place on the bar, its place in overflow order, and whether it is pinned or
 * overflowed. OnItemsChanged and OnSelectionChanged keep that list in step with Items and the
 * selection. Pinning runs through a class-wide command binding, and drag reordering runs through
 * routed drag-helper events; both update the arranger and then invalidate the panel's arrange
 * pass. The overflow menu's open state is a coerced dependency property that waits for Loaded,
 * captures the mouse and turns tooltips off while open. While foreign drag data hovers over a tab,
 * a one-shot thread timer hands back to the dispatcher and selects that tab after 350 ms.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Styles set through ItemContainerStyle target TabBarItem, which is the container type that
    /// GetContainerForItemOverride creates for plain data items.
    /// </summary>
    [StyleTypedProperty( Property="ItemContainerStyle", StyleTargetType=typeof(TabBarItem))]
    public class TabBarSelector : Selector
    {
        /// <summary>
        /// These fields are assigned in the static constructor, mostly through PropertyHelper,
        /// which fills them through ref parameters.
        /// </summary>
        public static readonly DependencyProperty ShowAddNewButtonProperty;
        public static readonly DependencyProperty TabGapSizeProperty;
        public static readonly DependencyProperty OverflowItemTemplateProperty;
        public static readonly DependencyProperty HasOverflowItemsProperty;
        public static readonly DependencyProperty PreviewTabDataProperty;
        public static readonly DependencyProperty PreviewOpenProperty;

        public static readonly DependencyPropertyKey HasOverflowItemsPropertyKey;
        /// <summary>
        /// The key stays internal, so outside code can read IsOverflowItem but only this assembly
        /// can set it; the property is registered with Inherits, so a value set on a container
        /// reaches its descendants.
        /// </summary>
        internal static readonly DependencyPropertyKey IsOverflowItemPropertyKey;
        public static readonly  DependencyProperty IsOverflowItemProperty;
        /// <summary>
        /// Same scheme as IsOverflowItem but without Inherits, so only the element it is set on
        /// carries the value.
        /// </summary>
        internal static readonly DependencyPropertyKey IsPinnedItemPropertyKey;
        public static readonly  DependencyProperty IsPinnedItemProperty;

        static TabBarSelector()
        {
            // IsOverflowItem and IsPinnedItem are registered here by hand because they are
            // attached read-only properties. IsOverflowOpen also needs a coerce callback, so it is
            // registered here too.
            IsOverflowItemPropertyKey = DependencyProperty.RegisterAttachedReadOnly("IsOverflowItem", typeof(bool), typeof(TabBarSelector), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
            IsOverflowItemProperty = IsOverflowItemPropertyKey.DependencyProperty;
            IsPinnedItemPropertyKey = DependencyProperty.RegisterAttachedReadOnly("IsPinnedItem", typeof(bool), typeof(TabBarSelector), new FrameworkPropertyMetadata(false));
            IsPinnedItemProperty = IsPinnedItemPropertyKey.DependencyProperty;
            // Two-way binding is the default. The coerce callback turns a true value into false
            // until the control is loaded.
            IsOverflowOpenProperty = DependencyProperty.Register("IsOverflowOpen", typeof(bool), typeof(TabBarSelector), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnOverflowOpenChanged), new CoerceValueCallback(CoerceIsOverflowOpen)));

            // Each Register call returns the helper, and the result is assigned back to it so that
            // the next registration continues from it.
            PropertyHelper<TabBarSelector> helper = default(PropertyHelper<TabBarSelector>);
            helper = helper.Register(ref ShowAddNewButtonProperty, nameof(ShowAddNewButton), true);
            helper = helper.Register(ref TabGapSizeProperty, nameof(TabGapSize), 0d);

            helper = helper.RegisterReadOnly(ref HasOverflowItemsPropertyKey, nameof(HasOverflowItems), false);
            helper = helper.Register(ref OverflowItemTemplateProperty, nameof(OverflowItemTemplate), (DataTemplate)null);

            helper = helper.Register<object>(ref PreviewTabDataProperty, nameof(PreviewTabData), (PropertyMetadata)null);
            // PreviewOpen uses OnPreviewOpenChanged, so opening the preview clears the selection.
            helper.Register( ref PreviewOpenProperty, 
                             nameof(PreviewOpen), 
                             false, 
                             FrameworkPropertyMetadataOptions.None, 
                             OnPreviewOpenChanged);

            // This can only be read once RegisterReadOnly has filled HasOverflowItemsPropertyKey
            // above.
            HasOverflowItemsProperty = HasOverflowItemsPropertyKey.DependencyProperty;

            DefaultStyleKeyProperty.OverrideMetadata(typeof(TabBarSelector), new FrameworkPropertyMetadata(typeof(TabBarSelector)));
            // The override adds a coerce step for ToolTipService.IsEnabled on this control, so
            // tooltips report disabled while the overflow menu is open; OnOverflowOpenChanged
            // triggers coercion again on every change.
            ToolTipService.IsEnabledProperty.OverrideMetadata(typeof(TabBarSelector), new FrameworkPropertyMetadata(null, new CoerceValueCallback(CoerceToolTipIsEnabled)));

            // A class binding means every TabBarSelector handles PinTabCommand raised from any of
            // its descendants, without a binding per instance.
            CommandBinding outlineCommandBinding = new CommandBinding(TabCommands.PinTabCommand);
            outlineCommandBinding.Executed += OnPinTabCommandExecuted;
            CommandManager.RegisterClassCommandBinding(typeof(TabBarSelector), outlineCommandBinding);
        }

        public TabBarSelector()
        {
            // The drag helpers raise these routed events from the tab containers; the handlers
            // either reorder this control's own tabs or switch pages while foreign data is dragged
            // over a tab.
            AddHandler(DragSourceHelper.DragInitiatedEvent, new DragSourceHelper.DragInitiatedEventHandler(OnTabDragInitiated));
            AddHandler(ItemsControlDragDropHelper.DropLocationEvent, new ItemsControlDragDropHelper.DropTargetLocationEventHandler(OnTabDragDropLocation));
            AddHandler(ItemsControlDragDropHelper.DropCheckEvent, new ItemsControlDragDropHelper.DropTargetDropEventHandler(OnTabDropCheck));
            AddHandler(ItemsControlDragDropHelper.DropEvent, new ItemsControlDragDropHelper.DropTargetDropEventHandler(OnTabDrop));
        }

        public object PreviewTabData
        {
            get { return GetValue(PreviewTabDataProperty); }
            set { SetValue( PreviewTabDataProperty , value ); }
        }
        /// <summary>
        /// Setting this to true clears the selection through OnPreviewOpenChanged; setting it to
        /// false leaves the selection alone.
        /// </summary>
        public bool PreviewOpen
        {
            get { return (bool)GetValue(PreviewOpenProperty); }
            set { SetValue( PreviewOpenProperty , value ); }
        }
        public bool ShowAddNewButton
        {
            get { return (bool)GetValue(ShowAddNewButtonProperty); }
            set { SetValue( ShowAddNewButtonProperty , value ); }
        }
        /// <summary>
        /// The gap between tabs, in device-independent units. The drag code uses it both for the
        /// insertion mark offset and for hit-testing the drop position.
        /// </summary>
        public double TabGapSize
        {
            get { return (double)GetValue(TabGapSizeProperty); }
            set { SetValue( TabGapSizeProperty , value ); }
        }
        public DataTemplate OverflowItemTemplate
        {
            get { return (DataTemplate)GetValue(OverflowItemTemplateProperty); }
            set { SetValue( OverflowItemTemplateProperty , value ); }
        }
        /// <summary>
        /// Read-only from the outside; only code holding HasOverflowItemsPropertyKey can change it.
        /// </summary>
        public bool HasOverflowItems
        {
            get { return (bool)GetValue(HasOverflowItemsProperty); }
        }

        /// <summary>
        /// The value is typed as object, but it must be a bool because the property is registered
        /// as bool.
        /// </summary>
        internal static void SetIsOverflowItem(DependencyObject element, object value)
        {
            element.SetValue(IsOverflowItemPropertyKey, value);
        }
        /// <summary>
        /// Throws ArgumentNullException for a null element instead of failing inside GetValue.
        /// </summary>
        public static bool GetIsOverflowItem(DependencyObject element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            return (bool)element.GetValue(IsOverflowItemProperty);
        }
        internal static void SetIsPinnedItem(DependencyObject element, object value)
        {
            element.SetValue(IsPinnedItemPropertyKey, value);
        }
        public static bool GetIsPinnedItem(DependencyObject element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            return (bool)element.GetValue(IsPinnedItemProperty);
        }

        /// <summary>
        /// Writing true before the control has loaded reads back as false until the Loaded event
        /// triggers coercion again.
        /// </summary>
        [Bindable(true), Browsable(false), Category("Appearance"), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsOverflowOpen
        {
            get { return (bool)GetValue(IsOverflowOpenProperty); }
            set { SetValue(IsOverflowOpenProperty, value); }
        }
        /// <summary>
        /// Only a true request is changed. Before Loaded, it is turned into false and a Loaded
        /// handler is hooked. That handler runs coercion again later; the local value is still
        /// true, and since IsLoaded is now true, it passes through and the menu opens.
        /// </summary>
        private static object CoerceIsOverflowOpen(DependencyObject d, object value)
        {
            if (((bool)value))
            {
                TabBarSelector bar = (TabBarSelector)d;
                if (!bar.IsLoaded)
                {
                    bar.RegisterToOpenOnLoad();
                    return false;
                }
            }
            return value;
        }
        /// <summary>
        /// While the overflow menu is open this returns false whatever value is requested;
        /// otherwise the requested value passes through unchanged.
        /// </summary>
        private static object CoerceToolTipIsEnabled(DependencyObject d, object value)
        {
            TabBarSelector bar = (TabBarSelector)d;
            if (!bar.IsOverflowOpen)
            {
                return value;
            }
            return false;
        }
        /// <summary>
        /// Declared down here but assigned in the static constructor, before any instance exists.
        /// </summary>
        public static readonly DependencyProperty IsOverflowOpenProperty;
        /// <summary>
        /// Cached by PreviewTab after the first successful template lookup.
        /// </summary>
        private PreviewTabItem _previewItem;

        private void RegisterToOpenOnLoad()
        {
            this.Loaded += new RoutedEventHandler(OpenOnLoad);
        }
        /// <summary>
        /// The coercion is posted at Input priority instead of running inside the Loaded handler
        /// itself.
        /// </summary>
        private void OpenOnLoad(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new DispatcherOperationCallback(
                delegate
                {
                    this.CoerceValue(IsOverflowOpenProperty);
                    return null;
                }), null);
        }
        /// <summary>
        /// Opening captures the mouse for this control's subtree and moves focus into the menu.
        /// Closing clears keyboard focus only if it was inside the menu, and releases capture only
        /// if this control holds it, so a capture taken by another element is left alone.
        /// </summary>
        private static void OnOverflowOpenChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            TabBarSelector bar = (TabBarSelector)element;
            if ((bool)e.NewValue)
            {
                Mouse.Capture(bar, CaptureMode.SubTree);
                bar.SetFocusOnTabBarOverflowPanel();
            }
            else
            {
                ItemsControl overflowMenu = bar.TabBarOverflowMenu;
                if (overflowMenu != null && overflowMenu.IsKeyboardFocusWithin)
                {
                    Keyboard.Focus(null);
                }

                if (Mouse.Captured == bar)
                {
                    Mouse.Capture(null);
                }
            }

            bar.CoerceValue(ToolTipService.IsEnabledProperty);
        }
        /// <summary>
        /// Deferred to Input priority. After keyboard input, focus moves to the next focusable
        /// element inside the menu; after mouse input, the menu itself gets focus. Nothing happens
        /// if the template has no overflow menu.
        /// </summary>
        private void SetFocusOnTabBarOverflowPanel()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new DispatcherOperationCallback(
                delegate
                {
                    if (this.TabBarOverflowMenu != null)
                    {
                        if (InputManager.Current.MostRecentInputDevice is KeyboardDevice)
                        {
                            TabBarOverflowMenu.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        }
                        else
                        {
                            TabBarOverflowMenu.Focus();
                        }
                    }

                    return null;
                }), null);
        }

        /// <summary>
        /// The handlers are hooked only when the overflow part is a ContextMenu. Looking it up here
        /// also fills the TabBarOverflowMenu cache now that the template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            ContextMenu overflowMenu = TabBarOverflowMenu as ContextMenu;
            if (overflowMenu != null)
            {
                overflowMenu.Opened += OnOverflowMenuOpened;
                overflowMenu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnOverflowMenuItemSelected));
            }
        }

        private static void OnPreviewOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                var tabBarSelector = d as TabBarSelector;
                if (tabBarSelector!=null)
                {
                    tabBarSelector.SelectedIndex = -1;
                }
            }
        }
        /// <summary>
        /// The menu item's index is used directly as the selector's SelectedIndex, so the menu must
        /// list its items in the same order as Items. If the click source is not a menu container,
        /// the index is -1 and the selection is cleared.
        /// </summary>
        private void OnOverflowMenuItemSelected(object sender, RoutedEventArgs e)
        {
            ContextMenu overflowMenu = TabBarOverflowMenu as ContextMenu;
            int index = overflowMenu.ItemContainerGenerator.IndexFromContainer(e.OriginalSource as DependencyObject);
            this.SelectedIndex = index;
        }

        /// <summary>
        /// Marks each menu container by whether its tab is currently shown on the bar. For example,
        /// with five tabs where tabs 3 and 4 are overflowed, ArrangeOrder(true) yields 0, 1 and 2,
        /// so containers 0 to 2 get false and containers 3 and 4 get true. The value inherits into
        /// each container's content, so its template can react to it.
        /// </summary>
        private void OnOverflowMenuOpened(object sender, RoutedEventArgs e)
        {
            ItemsControl overflowMenu = TabBarOverflowMenu;
            if (overflowMenu != null)
            {
                List<int> tabBarItems = TabArranger.ArrangeOrder(true).ToList();
                ItemCollection menuItems = overflowMenu.Items;
                for (int i=0; i<menuItems.Count; i++)
                {
                    DependencyObject tabBarItem = overflowMenu.ItemContainerGenerator.ContainerFromIndex(i);
                    if (tabBarItems.Contains(i))
                    {
                        SetIsOverflowItem(tabBarItem, false);
                    }
                    else
                    {
                        SetIsOverflowItem(tabBarItem, true);
                    }
                }
            }
        }
        /// <summary>
        /// The sender is the selector the class binding belongs to. The tab is found from the
        /// original source or its visual parents up to that selector; commands from elements
        /// outside any tab are ignored.
        /// </summary>
        private static void OnPinTabCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var tabBarSelector = sender as TabBarSelector;
            var tabItem = e.OriginalSourceOrVisualParent<TabBarItem>(tabBarSelector);
            if (tabItem != null)
            {
                tabBarSelector.OnPinTabCommandExecuted(tabItem);
            }
        }
        /// <summary>
        /// The arranger is toggled first, using the container's item index. The attached flag and
        /// IsPinned are both set to the negation of the old IsPinned, so both end at the new state.
        /// Invalidating the panel's arrange makes it lay out the tabs again in the new order.
        /// </summary>
        private void OnPinTabCommandExecuted(TabBarItem tab)
        {
            int index = this.ItemContainerGenerator.IndexFromContainer(tab);
            _tabArranger.TogglePinTab(index);
            SetIsPinnedItem(tab, !tab.IsPinned);
            tab.IsPinned = !tab.IsPinned;
            TabBarPanel.InvalidateArrange();
        }

        /// <summary>
        /// A click on the preview tab opens the preview and clears the selection, unless the
        /// preview is already selected. A click on a normal tab closes any preview, selects its
        /// data item, and captures the mouse until OnMouseLeftButtonUp releases it.
        /// </summary>
        internal void NotifyTabItemClicked(TabBarItem item)
        {
            PreviewTabItem preItem = item as PreviewTabItem;
            if (preItem!=null)
            {
                if (!preItem.IsSelected)
                {
                    PreviewOpen = true;
                    SelectedIndex = -1;
                }
                preItem.Focus();
            }
            else
            {
                if (this.PreviewTab!=null)
                {
                    this.PreviewOpen = false;
                }
                if (!item.IsSelected)
                {
                    SelectedItem = this.ItemContainerGenerator.ItemFromContainer(item);
                    item.Focus();
                }

                Mouse.Capture(this);
            }
        }
        /// <summary>
        /// Releases mouse capture whichever element holds it, including the capture taken in
        /// NotifyTabItemClicked.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            Mouse.Capture(null);
        }
        
        /// <summary>
        /// Data items get a fresh TabBarItem; items that are already TabBarItem act as their own
        /// containers.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TabBarItem();
        }
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is TabBarItem);
        }

        /// <summary>
        /// Does nothing when there is no selection or its container has not been generated.
        /// </summary>
        public void FocusSelectedItem()
        {
            TabBarItem tabItem = ItemContainerGenerator.ContainerFromItem(this.SelectedItem) as TabBarItem;
            if (tabItem != null)
            {
                tabItem.Focus();
            }
        }

        /// <summary>
        /// The panel is looked up on first access and cached; if the template has no such part,
        /// null is returned and the lookup is tried again on the next access.
        /// </summary>
        internal TabBarPanel TabBarPanel
        {
            get
            {
                if (_tabBarPanel == null)
                {
                    _tabBarPanel = FindTabBarPanel();
                }
                return _tabBarPanel;
            }
        }
        /// <summary>
        /// Throws NotSupportedException when the named part exists but is not a TabBarPanel;
        /// returns null when the part is absent.
        /// </summary>
        private TabBarPanel FindTabBarPanel()
        {
            DependencyObject element = this.GetTemplateChild(TabBarPanelTemplateName);
            TabBarPanel panel = element as TabBarPanel;
            if (element != null && panel == null)
            {
                throw new NotSupportedException();
            }

            return panel;
        }

        internal ItemsControl TabBarOverflowMenu
        {
            get
            {
                if (_tabBarOverflowMenu == null)
                {
                    _tabBarOverflowMenu = FindTabBarOverflowMenu();
                }
                return _tabBarOverflowMenu;
            }
        }


        /// <summary>
        /// Same caching scheme as TabBarPanel: a missing or wrongly typed part gives null and is
        /// looked up again next time.
        /// </summary>
        public PreviewTabItem PreviewTab
        {
            get
            {
                if (_previewItem == null)
                {
                    var item = this.GetTemplateChild(PreviewTabItemName) as PreviewTabItem; 
                    if (item != null)
                    {
                        _previewItem = item;
                        return _previewItem;
                    }
                }
                return _previewItem;
            }
        }

        /// <summary>
        /// A part of the wrong type throws NotSupportedException; an absent part gives null.
        /// </summary>
        private ItemsControl FindTabBarOverflowMenu()
        {
            DependencyObject element = this.GetTemplateChild(TabBarOverflowMenuTemplateName);
            ItemsControl overflowMenu = element as ItemsControl;
            if (element != null && overflowMenu == null)
            {
                throw new NotSupportedException();
            }

            return overflowMenu;
        }

        /// <summary>
        /// Holds one entry per item, at the item's index in Items. ArrangeIndex is the tab's slot
        /// on the bar, with 0 on the left. OverflowIndex is its slot in overflow order, and the
        /// selected tab takes slot 0. The move methods shift the neighbours of a moved tab, so both
        /// sets of slots stay numbered 0 to n-1 with no gaps or repeats.
        /// </summary>
        public class TabBarItemArranger
        {
            public class TabBarItemData
            {
                public bool IsOverflowed { get; set; }
                public bool IsPinned { get; set; }
                public int ArrangeIndex { get; set; }
                public int OverflowIndex { get; set; }
            }
            private List<TabBarItemData> _tabsData = new List<TabBarItemData>();
            /// <summary>
            /// Item index of the selected tab, or -1 when nothing is selected.
            /// </summary>
            private int _selectedIndex = -1;

            public void ClearData()
            {
                _tabsData.Clear();
                _selectedIndex = -1;
            }
            /// <summary>
            /// The target slot is the number of pinned tabs after the flip, minus one for a tab
            /// just pinned. Pinning a tab at slot 4 while two tabs are pinned moves it to slot 2,
            /// the end of the pinned group; unpinning the tab at slot 0 of three pinned tabs moves
            /// it to slot 2, the first unpinned slot. A tab that is not selected also moves to the
            /// overflow slot right after that.
            /// </summary>
            public void TogglePinTab(int tabIndex)
            {
                TabBarItemData tabData = _tabsData[tabIndex];
                tabData.IsPinned = !tabData.IsPinned;
                int newArrangeIndex = _tabsData.Count(x => x.IsPinned);
                if (tabData.IsPinned) newArrangeIndex--;
                SetArrangeIndex(tabIndex, newArrangeIndex);
                if (tabIndex != _selectedIndex)
                {
                    SetOverflowIndex(tabIndex, newArrangeIndex + 1);
                }
            }
            /// <summary>
            /// When an unpinned tab to the left of the selected tab overflows, it moves to the
            /// selected tab's slot, which shifts the selected tab one slot left. For example, with
            /// the selected tab at slot 3 and a tab at slot 1 overflowing, the overflowing tab
            /// takes slot 3 and the selected tab drops to slot 2.
            /// </summary>
            public void SetIsOverflowed(int tabIndex, bool isOverflowed)
            {
                TabBarItemData tabData = _tabsData[tabIndex];

                if (_selectedIndex >= 0 && isOverflowed && !tabData.IsPinned && tabData.ArrangeIndex < _tabsData[_selectedIndex].ArrangeIndex)
                {
                    SetArrangeIndex(tabIndex, _tabsData[_selectedIndex].ArrangeIndex);
                }
                tabData.IsOverflowed = isOverflowed;
            }
            /// <summary>
            /// The previous selection goes back to an overflow slot: an unpinned tab to the first
            /// slot after the pinned tabs, a pinned tab to its arrange slot. The new selection then
            /// takes overflow slot 0. An index of -1 is accepted; SetOverflowIndex rejects it and
            /// the selection becomes -1.
            /// </summary>
            public void UpdateSelectedTab(int tabIndex)
            {
                if (_selectedIndex >= 0)
                {
                    TabBarItemData tabData = _tabsData[_selectedIndex];
                    if (!tabData.IsPinned)
                    {
                        SetOverflowIndex(_selectedIndex, _tabsData.Count(x => x.IsPinned));
                    }
                    else
                    {
                        SetOverflowIndex(_selectedIndex, tabData.ArrangeIndex);
                    }
                }
                _selectedIndex = tabIndex;
                SetOverflowIndex(tabIndex, 0);
            }
            /// <summary>
            /// The new entry starts with both slots equal to the old count, the highest free
            /// number, so the numbering stays complete when it is inserted. It then moves to the
            /// slot right after the tabs counted as visible before the insert. A selection at or
            /// after the insert point shifts up by one.
            /// </summary>
            public void AddTab(int tabIndex)
            {
                var tabData = new TabBarItemData { ArrangeIndex = _tabsData.Count, OverflowIndex = _tabsData.Count };
                int arrangeIndex = _tabsData.Count(x => !x.IsOverflowed);
                _tabsData.Insert(tabIndex, tabData);
                if (tabIndex <= _selectedIndex)
                {
                    _selectedIndex++;
                }
                SetArrangeIndex(tabIndex, arrangeIndex);
            }
            /// <summary>
            /// Every slot above the removed tab's slot is lowered by one to close the gap. Removing
            /// the selected tab clears the selection, and removing an earlier tab moves the
            /// selection down by one.
            /// </summary>
            public void RemoveTab(int tabIndex)
            {
                TabBarItemData tabData = _tabsData[tabIndex];
                foreach (var item in _tabsData.Where(x => x.ArrangeIndex > tabData.ArrangeIndex))
                {
                    item.ArrangeIndex--;
                }
                foreach (var item in _tabsData.Where(x => x.OverflowIndex > tabData.OverflowIndex))
                {
                    item.OverflowIndex--;
                }
                if (tabIndex < _selectedIndex)
                {
                    _selectedIndex--;
                }
                else if (tabIndex == _selectedIndex)
                {
                    _selectedIndex = -1;
                }
                _tabsData.RemoveAt(tabIndex);
            }

            /// <summary>
            /// Returns item indices ordered by arrange slot, leaving out overflowed tabs when
            /// onlyVisible is set. The query runs lazily, so it reflects the data at the moment it
            /// is enumerated.
            /// </summary>
            public IEnumerable<int> ArrangeOrder(bool onlyVisible = false)
            {
                var data = _tabsData.Select((x, i) => new { ArrangeIndex = x.ArrangeIndex, IsVisible = !x.IsOverflowed, Index = i });
                if (onlyVisible)
                {
                    data = data.Where(x => x.IsVisible);
                }
                return data.OrderBy(x => x.ArrangeIndex).Select(x => x.Index);
            }
            /// <summary>
            /// The same as ArrangeOrder but ordered by overflow slot.
            /// </summary>
            public IEnumerable<int> OverflowOrder(bool onlyVisible = false)
            {
                var queery = _tabsData.Select((x, i) => new { OverflowIndex = x.OverflowIndex, IsVisible = !x.IsOverflowed, Index = i });
                if (onlyVisible)
                {
                    queery = queery.Where(x => x.IsVisible);
                }
                return queery.OrderBy(x => x.OverflowIndex).Select(x => x.Index);
            }

            /// <summary>
            /// Moves one tab and shifts every tab between the old and new slots by one toward the
            /// freed slot. For example, with A, B, C, D at slots 0 to 3, moving A to slot 2 gives B
            /// 0, C 1, A 2, D 3. The moved tab is caught by the shift as well, but is then
            /// overwritten. Returns false for an out-of-range index or when the tab is already in
            /// that slot.
            /// </summary>
            public bool SetArrangeIndex(int itemIndex, int arrangeIndex)
            {
                if (itemIndex < 0 || itemIndex >= _tabsData.Count) return false;
                int currentIndex = _tabsData[itemIndex].ArrangeIndex;

                if (arrangeIndex == currentIndex) return false;

                int direction = arrangeIndex > currentIndex ? -1 : 1; // 1 = to right, -1 = to left 
                int bottomIndex = Math.Min(arrangeIndex, currentIndex);
                int topIndex = Math.Max(arrangeIndex, currentIndex);

                foreach (TabBarItemData item in _tabsData.Where(x => x.ArrangeIndex >= bottomIndex && x.ArrangeIndex <= topIndex))
                {
                    item.ArrangeIndex += direction;
                }

                _tabsData[itemIndex].ArrangeIndex = arrangeIndex;
                return true;
            }
            /// <summary>
            /// The same algorithm as SetArrangeIndex, applied to the overflow slots.
            /// </summary>
            public bool SetOverflowIndex(int itemIndex, int overflowIndex)
            {
                if (itemIndex < 0 || itemIndex >= _tabsData.Count) return false;
                int currentIndex = _tabsData[itemIndex].OverflowIndex;

                if (overflowIndex == currentIndex) return false;

                int direction = overflowIndex > currentIndex ? -1 : 1; // 1 = to right, -1 = to left 
                int bottomIndex = Math.Min(overflowIndex, currentIndex);
                int topIndex = Math.Max(overflowIndex, currentIndex);

                foreach (TabBarItemData item in _tabsData.Where(x => x.OverflowIndex >= bottomIndex && x.OverflowIndex <= topIndex))
                {
                    item.OverflowIndex += direction;
                }

                _tabsData[itemIndex].OverflowIndex = overflowIndex;
                return true;
            }

            /// <summary>
            /// Places the insertion mark in the middle of the gap next to the target: +gapSize/2
            /// after it and -gapSize/2 before it. With an 8-unit gap, the result is 4 or -4. At the
            /// ends of the visible run it is 0, and slot Count minus overflowCount minus 1 counts
            /// as the last visible slot.
            /// </summary>
            public double CalculateMarkOffset(int tabIndex, double gapSize, bool insertAfter)
            {
                int arrangeIndex = _tabsData[tabIndex].ArrangeIndex;
                int overflowCount = _tabsData.Count(x => x.IsOverflowed);
                if (insertAfter ? arrangeIndex == _tabsData.Count - overflowCount - 1 : arrangeIndex == 0)
                {
                    return 0d;
                }
                return (insertAfter ? gapSize : -gapSize) / 2d;
            }
            /// <summary>
            /// Converts the drop target into the arrange slot the dragged tab should end up in,
            /// allowing for the slot its own removal frees. With the dragged tab at slot 1 and the
            /// target at slot 4, dropping before gives 3 and dropping after gives 4; with the
            /// dragged tab at slot 4 and the target at slot 1, dropping after gives 2 and dropping
            /// before gives 1.
            /// </summary>
            public int CalculateInsertIndex(int tabIndex, int dragOverIndex, bool insertAfter)
            {
                int currentIndex = _tabsData[tabIndex].ArrangeIndex;
                int dragIndex = _tabsData[dragOverIndex].ArrangeIndex;
                if (insertAfter)
                {
                    if (dragIndex < currentIndex)
                    {
                        dragIndex++;
                    }
                }
                else
                {
                    if (dragIndex > currentIndex)
                    {
                        dragIndex--;
                    }
                }
                return dragIndex;
            }

            /// <summary>
            /// When the dragged tab and the target are in different pin groups, the target is moved
            /// to the border of the dragged tab's group. A pinned tab targets the last visible
            /// pinned slot and is inserted after it; an unpinned tab targets the first slot after
            /// the visible pinned tabs and is inserted before it. Returns true when it moved the
            /// target, so the caller must look up the container again.
            /// </summary>
            public bool CheckPinGroupIndex(int tabIndex, ref int dragOverIndex, ref bool insertAfter)
            {
                TabBarItemData tabData = _tabsData[tabIndex];
                TabBarItemData dragTabData = _tabsData[dragOverIndex];
                if (tabData.IsPinned != dragTabData.IsPinned)
                {
                    int pinnedVisibleCount = _tabsData.Count(x => x.IsPinned && !x.IsOverflowed);
                    if (tabData.IsPinned)
                    {
                        dragOverIndex = _tabsData.FindIndex(x => x.ArrangeIndex == pinnedVisibleCount-1);
                    }
                    else
                    {
                        dragOverIndex = _tabsData.FindIndex(x => x.ArrangeIndex == pinnedVisibleCount);
                    }
                    insertAfter = tabData.IsPinned; 

                    return true;
                }
                return false;
            }
        }
        public TabBarItemArranger TabArranger
        {
            get { return _tabArranger; }
        }

        /// <summary>
        /// The arranger is updated before base runs. Each added item inserts an entry at
        /// NewStartingIndex. A Reset clears the data and builds it again from Items in order.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            NotifyCollectionChangedAction action = e.Action;
            switch (action)
            {
                case NotifyCollectionChangedAction.Add:
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        _tabArranger.AddTab(e.NewStartingIndex);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    for (int i = e.OldStartingIndex; i < e.OldStartingIndex + e.OldItems.Count; i++)
                    {
                        _tabArranger.RemoveTab(i);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    _tabArranger.ClearData();
                    for (int i = 0; i < this.Items.Count; i++)
                    {
                        _tabArranger.AddTab(i);
                    }
                    break;
            }
            base.OnItemsChanged(e);
        }

        /// <summary>
        /// Runs after base, so SelectedIndex already holds the new value; -1 is passed through when
        /// the selection is cleared.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            _tabArranger.UpdateSelectedTab(this.SelectedIndex);
        }

        [Serializable]
        private struct TabDragData
        {
            public readonly int TabIndex;

            public TabDragData(int tabIndex)
            {
                TabIndex = tabIndex;
            }
        }

        /// <summary>
        /// Once DoDragDrop returns a move that was dropped on this control, the tab moves to the
        /// reported slot. Arrange is invalidated only if the slot actually changed. Any pending
        /// page-switch timer is cancelled either way.
        /// </summary>
        private void OnTabDragInitiated(object sender, DragSourceHelper.DragInitiatedEventArgs e)
        {
            if (e.ContainerElement != null)
            {
                FrameworkElement tabItem = e.ContainerElement;
                if (tabItem != null)
                {
                    int tabIndex = ItemContainerGenerator.IndexFromContainer(tabItem);

                    TabDragData tabDragData = new TabDragData(tabIndex);
                    DataObject dataObject = new DataObject(typeof(TabDragData), tabDragData);

                    DragSourceHelper.DragDropResult dragResult = e.DoDragDrop(dataObject, DragDropEffects.Move);
                    if (dragResult.SelfDropIndex != null && dragResult.Effect == DragDropEffects.Move)
                    {
                        if (TabArranger.SetArrangeIndex(tabIndex, dragResult.SelfDropIndex.Value))
                        {
                            TabBarPanel.InvalidateArrange();
                        }
                    }

                    UpdatePageSwitchOnDragOverTimer(-1);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// During a drag of this control's own tab, the insertion mark is positioned, either over
        /// the hovered tab or, between tabs, by hit-testing. During a foreign drag, entering a tab
        /// starts the page-switch timer, and leaving or dropping cancels it.
        /// </summary>
        private void OnTabDragDropLocation(object sender, ItemsControlDragDropHelper.DropTargetLocationEventArgs e)
        {
            int tabIndex = TryGetDraggedIndex(e);
            TabBarItem tabItem = e.OriginalSourceOrVisualParent<TabBarItem>(this);
            if (tabItem != null)
            {
                int dragOverIndex = this.ItemContainerGenerator.IndexFromContainer(tabItem);
                if (tabIndex < 0)
                {
                    if (e.EventType == ItemsControlDragDropHelper.DragEventType.Enter)
                    {
                        UpdatePageSwitchOnDragOverTimer( dragOverIndex );
                        return;
                    }
                    if (ItemsControlDragDropHelper.IsLeaveOrDrop(e.EventType)) // Leave or Drop
                    {
                        UpdatePageSwitchOnDragOverTimer( -1 );
                        return;
                    }
                }
                else
                {
                    SetDropTargetLocationArgs(tabIndex, tabItem, dragOverIndex, e);
                    return;
                }
            }
            else if (tabIndex >= 0)
            {
                int insertIndex = CalculateInsertIndex(e);

                tabItem = this.ItemContainerGenerator.ContainerFromIndex(insertIndex) as TabBarItem;

                SetDropTargetLocationArgs(tabIndex, tabItem, insertIndex, e);
            }
        }

        /// <summary>
        /// Only drags of this control's own tabs are accepted, as moves; other data is left for
        /// other handlers.
        /// </summary>
        private void OnTabDropCheck(object sender, ItemsControlDragDropHelper.DropTargetDropEventArgs e)
        {
            int tabIndex = TryGetDraggedIndex(e);
            if (tabIndex >= 0)
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
        }

        /// <summary>
        /// A drop is checked and accepted the same way; the reordering itself happens in
        /// OnTabDragInitiated once DoDragDrop returns.
        /// </summary>
        private void OnTabDrop(object sender, ItemsControlDragDropHelper.DropTargetDropEventArgs e)
        {
            OnTabDropCheck(sender, e);
        }
        /// <summary>
        /// Returns -1 unless the drag started in this control and carries TabDragData.
        /// </summary>
        private int TryGetDraggedIndex(ItemsControlDragDropHelper.DropTargetArgs e)
        {
            if (e.SelfDrop && e.Data.HasData<TabDragData>())
            {
                TabDragData tabData = e.Data.TryGetData<TabDragData>(default(TabDragData));
                return tabData.TabIndex;
            }
            return -1;
        }


        /// <summary>
        /// Walks the visible tabs in arrange order, adding each tab's width plus the gap, and
        /// returns the item index of the last tab whose right edge is left of the pointer. With
        /// 100-wide tabs, a gap of 10 and X at 250, the second tab ends at 210 and the third at
        /// 320, so the second tab's index is returned. If the pointer is within the first tab, item
        /// index 0 is returned.
        /// </summary>
        private int CalculateInsertIndex(ItemsControlDragDropHelper.DropTargetLocationEventArgs e)
        {
            Point dragOverPoint = e.GetPosition(this);
            var visibleData = _tabArranger.ArrangeOrder(true);
            double width = 0;
            int index = 0;
            foreach (int i in visibleData)
            {
                TabBarItem tabItem = ItemContainerGenerator.ContainerFromIndex(i) as TabBarItem;
                width += tabItem.ActualWidth;
                if (width > dragOverPoint.X) break;
                width += this.TabGapSize;
                index = i;
            }
            return index;
        }

        /// <summary>
        /// The drop goes after the target when the pointer is past the middle of the target. The
        /// pin-group check may change the target, so the container is fetched again before the
        /// insert slot and the mark offset are calculated.
        /// </summary>
        private void SetDropTargetLocationArgs(int tabIndex, TabBarItem tabItem, int dragOverIndex, ItemsControlDragDropHelper.DropTargetLocationEventArgs e)
        {
            Point dragOverPoint = e.GetPosition(tabItem);
            bool insertAfter = dragOverPoint.X > tabItem.ActualWidth / 2;

            // Keep the tab within its pinned or unpinned group
            if (_tabArranger.CheckPinGroupIndex(tabIndex, ref dragOverIndex, ref insertAfter))
            {
                tabItem = ItemContainerGenerator.ContainerFromIndex(dragOverIndex) as TabBarItem;
            }

            int insertIndex = _tabArranger.CalculateInsertIndex(tabIndex, dragOverIndex, insertAfter);
            double offset = _tabArranger.CalculateMarkOffset(dragOverIndex, this.TabGapSize, insertAfter);

            e.InsertAfterTarget = insertAfter;
            e.InsertIndex = insertIndex;
            e.TargetElement = tabItem;
            e.Offset = offset;
            e.Handled = true;
        }
        /// <summary>
        /// A negative index cancels and disposes the timer. A valid index records the target and
        /// starts, or restarts, a one-shot 350 ms timer; a period of -1 stops it from repeating, so
        /// moving onto another tab starts the wait over.
        /// </summary>
        private void UpdatePageSwitchOnDragOverTimer(int tabIndex)
        {
            if (tabIndex < 0)
            {
                _dragOverTabIndex = tabIndex;
                if (_dragSwitchPageTimer != null)
                {
                    _dragSwitchPageTimer.Dispose();
                    _dragSwitchPageTimer = null;
                }
            }
            else
            {
                _dragOverTabIndex = tabIndex;
                if (_dragSwitchPageTimer == null)
                {
                    _dragSwitchPageTimer = new System.Threading.Timer(OnPageSwitchOnDragOverTimerCallback, this, 350, -1);
                }
                else
                {
                    _dragSwitchPageTimer.Change(350, -1);
                }
            }
        }

        /// <summary>
        /// The target is read before the cancel, because the cancel resets it to -1. The tab is
        /// selected only if the index is still valid and not already selected.
        /// </summary>
        void OnPageSwitchOnDragOverTimer()
        {
            int dragOverIndex = _dragOverTabIndex;
            UpdatePageSwitchOnDragOverTimer(-1);
            if (dragOverIndex >= 0 && this.SelectedIndex != dragOverIndex && dragOverIndex < Items.Count)
            {
                this.SelectedIndex = dragOverIndex;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the selection change is posted to the control's
        /// dispatcher rather than made here.
        /// </summary>
        void OnPageSwitchOnDragOverTimerCallback(object state)
        {
            ((TabBarSelector)state).Dispatcher.BeginInvoke(new Action(OnPageSwitchOnDragOverTimer));
        }

        private TabBarPanel _tabBarPanel;
        private ItemsControl _tabBarOverflowMenu;
        private TabBarItemArranger _tabArranger = new TabBarItemArranger();
        /// <summary>
        /// Exists only while foreign drag data hovers over a tab; it is disposed and set to null on
        /// cancel.
        /// </summary>
        private System.Threading.Timer _dragSwitchPageTimer;
        /// <summary>
        /// -1 means no tab is waiting to be switched to.
        /// </summary>
        private int _dragOverTabIndex = -1;
        /// <summary>
        /// Template part names looked up through GetTemplateChild.
        /// </summary>
        private const string TabBarPanelTemplateName = "PART_TabBarPanel";
        private const string TabBarOverflowMenuTemplateName = "PART_TabBarOverflowMenu";
        private const string PreviewTabItemName = "PART_PreviewTab";
    }
}
