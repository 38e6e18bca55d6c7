/*
 * Tracks whether a sidebar beside the main content is pinned or hovered, and turns clicks on the
 * sidebar's list items into routed events. OnApplyTemplate looks up the template parts, and each
 * part's property setter moves the mouse and click handlers from the old part to the new one. On
 * Loaded, the stored sidebar width and pin state are restored from the window's persistent store.
 * After that, pointer movement over the float button, the sidebar or the splitter recomputes
 * IsHovering. A press and release on one list item, within the drag threshold, raises ItemClicked
 * and then ItemClickedFeedback on that item, using state kept between the two mouse handlers.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using QuadeRex;
using Ellevo.Presentation;
using Ellevo.Theming;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    [TemplatePart(Name = "PART_MainGrid", Type = typeof(Grid))]
    [TemplatePart(Name = "PART_SidebarSplitter", Type = typeof(GridSplitter))]
    [TemplatePart(Name = "PART_ContentContainer", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_SidebarContainer", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_PinButton", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_FloatButton", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_ItemsList", Type = typeof(ItemsControl))]
    [ContentProperty("Content")]
    public class FloatingSidebar : ContentControl
    {
        #region Child Elements

        /// <summary>
        /// Template parts are fetched with "as" casts, so any of them is null when the template
        /// lacks it or gives another type; every use checks for null first.
        /// </summary>
        private Grid _mainGrid;
        private GridSplitter _sidebarSplitter;
        private FrameworkElement _contentContainer;
        private FrameworkElement _sidebarContainer;
        private ButtonBase _pinButton;
        private ButtonBase _floatButton;
        private ItemsControl _itemsListControl;

        #endregion

        #region Dependency Properties

        static FloatingSidebar()
        {
            // Both properties default to false and are flagged AffectsMeasure, so each change
            // requests a new measure pass. Their callbacks pass the new value on to the virtual
            // OnIsPinnedChanged and OnIsHoveringChanged hooks.
            default(PropertyHelper<FloatingSidebar>).
                Register(ref IsPinnedProperty, nameof(IsPinned), false, FrameworkPropertyMetadataOptions.AffectsMeasure,
                         OnIsPinnedPropertyChanged).
                Register(ref IsHoveringProperty, nameof(IsHovering), false, FrameworkPropertyMetadataOptions.AffectsMeasure,
                         OnIsHoveringPropertyChanged);
            // Bubbles, so any ancestor of the sidebar can handle a click on an item.
            ItemClickedEvent =
                EventManager.RegisterRoutedEvent(nameof(ItemClicked),
                                                 RoutingStrategy.Bubble,
                                                 typeof(FloatingSidebarItemClickedEventHandler),
                                                 typeof(FloatingSidebar));
            // Direct, and raised on the clicked ListBoxItem itself rather than on the sidebar, so
            // only handlers attached to that item through AddItemClickedFeedbackHandler see it.
            ItemClickedFeedbackEvent =
                EventManager.RegisterRoutedEvent("ItemClickedFeedback",
                                                 RoutingStrategy.Direct,
                                                 typeof(RoutedEventHandler),
                                                 typeof(FloatingSidebar));
        }

        public static readonly DependencyProperty IsPinnedProperty;
        public static readonly DependencyProperty IsHoveringProperty;

        public static readonly IValueConverter ThicknessRightConverter = ThicknessConverters.ToRightThickness;

        #endregion

        #region Routed Events

        public static RoutedEvent ItemClickedEvent;
        public static RoutedEvent ItemClickedFeedbackEvent;

        public event FloatingSidebarItemClickedEventHandler ItemClicked
        {
            add => AddHandler(ItemClickedEvent, value);
            remove => RemoveHandler(ItemClickedEvent, value);
        }

        #endregion
        
        #region Protected Fields

        /// <summary>
        /// Set by the mouse-down handler and read by the mouse-up handler; _mouseDownHandled is
        /// cleared after every mouse-up.
        /// </summary>
        private ListBoxItem _mouseDownItem;
        private bool _mouseDownHandled;
        private Point _itemsListMouseDownPoint;

        #endregion

        #region Constructor

        public FloatingSidebar()
        {
            // Loaded is hooked only outside the designer, so InitializeSidebar, which reads the
            // window's persistent store, never runs at design time.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += OnLoadedInternal;
            }
        }

        #endregion

        #region Public Properties

        public bool IsPinned
        {
            get => (bool) GetValue(IsPinnedProperty);
            set => SetValue(IsPinnedProperty, value);
        }

        public bool IsHovering
        {
            get => (bool) GetValue(IsHoveringProperty);
            set => SetValue(IsHoveringProperty, value);
        }

        /// <summary>
        /// Prefers the grid's second column: with two or more columns it returns column 1's actual
        /// width, for example 180. Otherwise it uses the sidebar container's actual width, and 135
        /// when there is no container either.
        /// </summary>
        public double SidebarWidth => _mainGrid?.ColumnDefinitions.Count > 1 ? _mainGrid.ColumnDefinitions[1].ActualWidth : _sidebarContainer?.ActualWidth ?? 135;

        /// <summary>
        /// With a main grid, its own visibility decides. Without one, a missing container yields
        /// false, because null never equals Visible.
        /// </summary>
        public bool IsSidebarVisible => _mainGrid != null ? _mainGrid.Visibility == Visibility.Visible : _sidebarContainer?.Visibility == Visibility.Visible;

        #endregion

        #region Protected Properties

        /// <summary>
        /// Like the other part setters, it detaches handlers from the previous part before
        /// attaching them to the new one, so a reapplied template leaves no handlers on discarded
        /// elements.
        /// </summary>
        protected ButtonBase FloatButton
        {
            get => _floatButton;
            private set
            {
                if (value != _floatButton)
                {
                    if (_floatButton != null)
                    {
                        _floatButton.Click -= OnFloatButtonClick;
                        _floatButton.MouseEnter -= OnFloatButtonMouseEnter;
                    }
                    _floatButton = value;
                    if (_floatButton != null)
                    {
                        _floatButton.MouseEnter += OnFloatButtonMouseEnter;
                        _floatButton.Click += OnFloatButtonClick;
                    }
                }
            }
        }

        protected ButtonBase PinButton
        {
            get => _pinButton;
            private set
            {
                if (value != _pinButton)
                {
                    if (_pinButton != null)
                    {
                        _pinButton.Click -= OnPinButtonClick;
                    }
                    _pinButton = value;
                    if (_pinButton != null)
                    {
                        _pinButton.Click += OnPinButtonClick;
                    }
                }
            }
        }

        /// <summary>
        /// The main grid carries no handlers; it is only read for the sidebar width and visibility,
        /// and written when a stored width is restored.
        /// </summary>
        protected Grid MainGrid
        {
            get => _mainGrid;
            private set => _mainGrid = value;
        }

        /// <summary>
        /// Shares the sidebar container's enter/leave handler, so pointing at or dragging the
        /// splitter counts as hovering the sidebar.
        /// </summary>
        protected GridSplitter SidebarSplitter
        {
            get => _sidebarSplitter;
            private set
            {
                if (value != _sidebarSplitter)
                {
                    if (_sidebarSplitter != null)
                    {
                        _sidebarSplitter.MouseEnter -= OnSidebarMouseEnterOrLeave;
                        _sidebarSplitter.MouseLeave -= OnSidebarMouseEnterOrLeave;
                    }
                    _sidebarSplitter = value;
                    if (_sidebarSplitter != null)
                    {
                        _sidebarSplitter.MouseEnter += OnSidebarMouseEnterOrLeave;
                        _sidebarSplitter.MouseLeave += OnSidebarMouseEnterOrLeave;
                    }
                }
            }
        }

        protected FrameworkElement ContentContainer
        {
            get => _contentContainer;
            private set
            {
                if (value != _contentContainer)
                {
                    if (_contentContainer != null)
                    {
                        _contentContainer.MouseEnter -= OnContentMouseEnter;
                    }
                    _contentContainer = value;
                    if (_contentContainer != null)
                    {
                        _contentContainer.MouseEnter += OnContentMouseEnter;
                    }
                }
            }
        }

        protected FrameworkElement SidebarContainer
        {
            get => _sidebarContainer;
            private set
            {
                if (value != _sidebarContainer)
                {
                    if (_sidebarContainer != null)
                    {
                        _sidebarContainer.MouseEnter -= OnSidebarMouseEnterOrLeave;
                        _sidebarContainer.MouseLeave -= OnSidebarMouseEnterOrLeave;
                    }
                    _sidebarContainer = value;
                    if (_sidebarContainer != null)
                    {
                        _sidebarContainer.MouseEnter += OnSidebarMouseEnterOrLeave;
                        _sidebarContainer.MouseLeave += OnSidebarMouseEnterOrLeave;
                    }
                }
            }
        }

        /// <summary>
        /// Handlers are added with handledEventsToo set to true because ListBoxItem marks
        /// left-button presses as handled while selecting; without it, a press on an item would
        /// never reach OnItemsListControlMouseDown.
        /// </summary>
        protected ItemsControl ItemsListControl
        {
            get => _itemsListControl;
            private set
            {
                if (value != _itemsListControl)
                {
                    if (_itemsListControl != null)
                    {
                        _itemsListControl.RemoveHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnItemsListControlMouseDown));
                        _itemsListControl.RemoveHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnItemsListControlMouseUp));
                    }
                    _itemsListControl = value;
                    if (_itemsListControl != null)
                    {
                        _itemsListControl.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnItemsListControlMouseDown), true);
                        _itemsListControl.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnItemsListControlMouseUp), true);
                    }
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Attached-event style helpers for the feedback event; any object that is not a UIElement
        /// is silently ignored.
        /// </summary>
        public static void AddItemClickedFeedbackHandler(DependencyObject obj, RoutedEventHandler handler)
        {
            if (obj is UIElement uie) uie.AddHandler(ItemClickedFeedbackEvent, handler);
        }

        public static void RemoveItemClickedFeedbackHandler(DependencyObject obj, RoutedEventHandler handler)
        {
            if (obj is UIElement uie) uie.RemoveHandler(ItemClickedFeedbackEvent, handler);
        }

        #endregion

        #region Public Methods: Overrides

        /// <summary>
        /// Each assignment goes through a setter that rewires handlers, so calling this again after
        /// a template change swaps subscriptions over to the new parts.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            MainGrid = GetTemplateChild("PART_MainGrid") as Grid;
            SidebarSplitter = GetTemplateChild("PART_SidebarSplitter") as GridSplitter;
            ContentContainer = GetTemplateChild("PART_ContentContainer") as FrameworkElement;
            SidebarContainer = GetTemplateChild("PART_SidebarContainer") as FrameworkElement;
            PinButton = GetTemplateChild("PART_PinButton") as ButtonBase;
            FloatButton = GetTemplateChild("PART_FloatButton") as ButtonBase;
            ItemsListControl = GetTemplateChild("PART_ItemsList") as ItemsControl;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Subclasses can override this; skipping the base call also skips restoring the saved
        /// width and pin state.
        /// </summary>
        protected virtual void OnLoaded() => InitializeSidebar();

        protected virtual void OnIsPinnedChanged(bool isPinned)
        {
        }

        protected virtual void OnIsHoveringChanged(bool isHovering)
        {
        }

        #endregion

        #region Event Handlers

        private static void OnIsPinnedPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
            => ((FloatingSidebar) obj).OnIsPinnedChanged((bool) args.NewValue);

        private static void OnIsHoveringPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
            => ((FloatingSidebar) obj).OnIsHoveringChanged((bool) args.NewValue);

        private void OnLoadedInternal(object sender, RoutedEventArgs e) => OnLoaded();

        /// <summary>
        /// Pinning and unpinning is a plain toggle with no effect on IsHovering here.
        /// </summary>
        private void OnPinButtonClick(object sender, RoutedEventArgs e) => IsPinned = !IsPinned;

        /// <summary>
        /// While pinned the button does nothing, so hover can only be toggled for an unpinned
        /// sidebar.
        /// </summary>
        private void OnFloatButtonClick(object sender, RoutedEventArgs e) 
        {
            if(!IsPinned) IsHovering = !IsHovering;
        }

        private void OnFloatButtonMouseEnter(object sender, RoutedEventArgs e) => UpdateHoverState();

        private void OnSidebarMouseEnterOrLeave(object sender, MouseEventArgs e) => UpdateHoverState();

        /// <summary>
        /// Moving into the content area dismisses a hovering sidebar, unless it is pinned.
        /// </summary>
        private void OnContentMouseEnter(object sender, RoutedEventArgs e) 
        {
            if (!IsPinned) IsHovering = false;
        }

        /// <summary>
        /// Returns whether the press starts a click. The default accepts any non-null data, and the
        /// caller only invokes it when the item has a DataContext.
        /// </summary>
        protected virtual bool OnItemMouseDown(object item) => item != null;

        private void OnItemsListControlMouseDown(object sender, MouseEventArgs e)
        {
            if (sender != _itemsListControl) return;
            _mouseDownHandled = false;
            _itemsListMouseDownPoint = e.GetPosition(_itemsListControl); 
            // Only a ListBoxItem is kept as the pressed item; if the resolved Control is any other
            // kind, _mouseDownItem becomes null and no click follows.
            _mouseDownItem = VisualTreeUtils.OriginalSourceOrVisualParent<Control>(e, _itemsListControl) as ListBoxItem;
            if (_mouseDownItem != null && _mouseDownItem.DataContext != null)
            {
                _mouseDownHandled = OnItemMouseDown(_mouseDownItem.DataContext);
            }
        }

        /// <summary>
        /// Lets subclasses swap the data reported as ItemData. The default passes the item through
        /// and confirms only if the press was accepted.
        /// </summary>
        protected virtual bool OnItemMouseUp(object item, out object itemData)
        {
            itemData = item;
            return _mouseDownHandled;
        }

        private void OnItemsListControlMouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                if (_mouseDownItem != null && _mouseDownHandled)
                {
                    // The release point is measured against the same list as the press point, so
                    // the two points can be compared for the drag threshold.
                    var position = e.GetPosition(_itemsListControl);
                    // A release farther than the drag threshold from the press is treated as a
                    // drag, not a click, and raises nothing.
                    if (!DragSourceHelper.IsMouseMovementOverDragThreshold(_itemsListMouseDownPoint, position))
                    {
                        // The item under the pointer at release is resolved again; its DataContext
                        // and the data from OnItemMouseUp go into the event arguments.
                        var item = VisualTreeUtils.OriginalSourceOrVisualParent<Control>(e, _itemsListControl) as ListBoxItem;
                        if (item != null && OnItemMouseUp(item.DataContext, out var itemData))
                        {
                            RaiseEvent(new FloatingSidebarItemClickedEventArgs(itemData, item.DataContext, item));
                            // Feedback is raised only after ItemClicked, and only on the released
                            // item.
                            item.RaiseEvent(new RoutedEventArgs(ItemClickedFeedbackEvent, item));
                        }
                    }
                }
                else if (_mouseDownHandled && OnItemMouseUp(null, out _))
                {
                    RaiseEvent(new FloatingSidebarItemClickedEventArgs(null, null));
                }
            }
            finally
            {
                // Clearing the flag in finally means that neither an exception nor a second
                // release can reuse an earlier press.
                _mouseDownHandled = false;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The stored value is keyed by the window's type name under "SidebarWidths" and has the
        /// form "width,pinned". For example, "180.5,True" sets the sidebar column to 180.5 and pins
        /// it.
        /// </summary>
        private void InitializeSidebar()
        {
            // Hover always starts off, whatever the stored pin state.
            IsHovering = false; 
            try
            {
                var window = Window.GetWindow(this);
                var storeInfo = PersistentStore.ForThis(window)["SidebarWidths"];
                var str = storeInfo.GetValue<string>(window.GetType().Name);
                if (str != null)
                {
                    int idx = str.IndexOf(',');
                    // Parses with the invariant culture and AllowDecimalPoint, so "180.5" reads
                    // the same in every locale. A sign or exponent fails the parse, and the stored
                    // value is then ignored.
                    if (idx >= 0 && 
                        double.TryParse(str.Substring(0, idx), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double width) &&
                        bool.TryParse(str.Substring(idx + 1), out bool isPinned))
                    {
                        if (_mainGrid != null)
                        {
                            // Column 1 is the column SidebarWidth reads. A grid with fewer than
                            // two columns throws here, and the catch below leaves the sidebar
                            // unpinned.
                            _mainGrid.ColumnDefinitions[1].Width = new GridLength(width);
                        }
                        else if (_sidebarContainer != null)
                        {
                            _sidebarContainer.Width = width;
                        }
                        IsPinned = isPinned;
                    }
                }
            }
            catch
            {
                // Any failure, such as having no window or no store entry path, falls back to
                // unpinned without rethrowing.
                IsPinned = false;
            }
        }

        /// <summary>
        /// Pinned always forces hovering off. Otherwise hovering is true while the pointer is over,
        /// or mouse capture is within, the float button, the sidebar or the splitter. Checking
        /// capture keeps hover on during a splitter drag even after the pointer leaves. Returns the
        /// value it assigned.
        /// </summary>
        private bool UpdateHoverState() 
            => IsHovering = IsPinned ? false
                : ((_floatButton?.IsMouseOver ?? false) ||
                   (_floatButton?.IsMouseCaptureWithin ?? false) ||
                   (_sidebarContainer?.IsMouseOver ?? false) ||
                   (_sidebarContainer?.IsMouseCaptureWithin ?? false) ||
                   (_sidebarSplitter?.IsMouseOver ?? false) ||
                   (_sidebarSplitter?.IsMouseCaptureWithin ?? false));
                    
        #endregion
    }
}
