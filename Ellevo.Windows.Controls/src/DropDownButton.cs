/*
 * A button that shows a context menu as a drop-down, by default below itself. It opens on a click
 * or on the usual context-menu gesture. The menu lives in the inherited ContextMenu property.
 * Reading Items creates a DropDownMenu there when none is set, so items added in markup land in
 * that menu. When ContextMenu changes, OnContextMenuChanged moves the Opened/Closed handlers and
 * the IsOpen and MinWidth bindings to the new menu, which keeps IsDropDownOpen and the menu's open
 * state in step. Every opening path goes through ShowDropDownInternal, which copies the placement
 * settings onto the menu and first raises a cancellable DropDownMenuOpening event.
 */
namespace Ellevo.Windows.Controls
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Markup;
    using Ellevo.Presentation;

    /// <summary>
    ///     A control that is capable of displaying a list of commands in a dropdown (contextmenu).
    /// </summary>
    [ContentProperty("Items")]
    [DefaultProperty("Items")]
    public class DropDownButton : ButtonBase
    {
        public static readonly DependencyProperty IsDropDownOpenProperty;
        public static readonly DependencyProperty DropArrowMarginProperty;
        public static readonly DependencyProperty PlacementProperty;
        public static readonly DependencyProperty PlacementRectangleProperty;
        public static readonly DependencyProperty HorizontalOffsetProperty;
        public static readonly DependencyProperty VerticalOffsetProperty;
        public static readonly DependencyProperty CustomPopupPlacementCallbackProperty;
        public static readonly RoutedEvent DropDownMenuOpeningEvent;

        static DropDownButton ()
        {
            // A bubbling event raised just before each opening attempt. A handler that marks it
            // handled keeps the menu closed for that attempt.
            DropDownMenuOpeningEvent =
                EventManager.RegisterRoutedEvent("DropDownMenuOpening", RoutingStrategy.Bubble,
                                                 typeof(RoutedEventHandler), typeof(DropDownButton));


            // Reflects the current menu's open state: it is bound to the menu's IsOpen and also
            // set from the menu's Opened and Closed events. Changing it makes the button
            // re-render.
            IsDropDownOpenProperty =
                DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(DropDownButton),
                                            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));


            // Registered as attached, so GetDropArrowMargin/SetDropArrowMargin work on any
            // element, while the instance property reads the same value on this button. A change
            // triggers a new measure pass.
            DropArrowMarginProperty =
                DependencyProperty.RegisterAttached("DropArrowMargin", typeof(Thickness), typeof(DropDownButton),
                                                    new FrameworkPropertyMetadata(new Thickness(), FrameworkPropertyMetadataOptions.AffectsMeasure));

            // This property and the next four reuse the ContextMenuService placement properties
            // and the Popup placement callback under this type, with Bottom as the default
            // placement. They are only stored here and are copied onto the menu each time
            // ShowDropDownInternal runs, so changing them while the menu is open has no effect
            // until it next opens.
            PlacementProperty =
                ContextMenuService.PlacementProperty.AddOwner(typeof(DropDownButton),
                                                              new FrameworkPropertyMetadata(PlacementMode.Bottom));

            PlacementRectangleProperty =
                ContextMenuService.PlacementRectangleProperty.AddOwner(typeof(DropDownButton),
                                                                       new FrameworkPropertyMetadata(Rect.Empty));

            HorizontalOffsetProperty =
                ContextMenuService.HorizontalOffsetProperty.AddOwner(typeof(DropDownButton),
                                                                     new FrameworkPropertyMetadata(0.0));

            VerticalOffsetProperty =
                ContextMenuService.VerticalOffsetProperty.AddOwner(typeof(DropDownButton),
                                                                   new FrameworkPropertyMetadata(0.0));

            CustomPopupPlacementCallbackProperty =
                Popup.CustomPopupPlacementCallbackProperty.AddOwner(typeof(DropDownButton),
                                                                    new FrameworkPropertyMetadata((PropertyChangedCallback)null));

            // Makes the theme look up a style keyed by DropDownButton instead of the ButtonBase
            // one.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownButton), new FrameworkPropertyMetadata(typeof(DropDownButton)));
        }

        public DropDownButton()
        {
            // Hands ActiveProperty the ContextMenu property together with a callback that takes
            // the old and new menu. The field keeps this instance referenced for as long as the
            // button lives.
            _contextMenuProperty =
                new ActiveProperty<DropDownButton, ContextMenu>(this,
                                                                FrameworkElement.ContextMenuProperty,
                                                                OnContextMenuChangedThunk);
        }

        #region Properties

        public ItemCollection Items
        {
            // Goes through ContextMenuSafe, so merely reading Items installs a DropDownMenu when
            // ContextMenu is null. A menu assigned later replaces it along with any items added so
            // far.
            get { return ContextMenuSafe.Items; }
        }

        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        public Thickness DropArrowMargin
        {
            get { return (Thickness)GetValue(DropArrowMarginProperty); }
            set { SetValue(DropArrowMarginProperty, value); }
        }

        public PlacementMode Placement
        {
            get { return (PlacementMode)GetValue(PlacementProperty); }
            set { SetValue(PlacementProperty, value); }
        }

        public Rect PlacementRectangle
        {
            get { return (Rect)GetValue(PlacementRectangleProperty); }
            set { SetValue(PlacementRectangleProperty, value); }
        }

        public double HorizontalOffset
        {
            get { return (double)GetValue(HorizontalOffsetProperty); }
            set { SetValue(HorizontalOffsetProperty, value); }
        }

        public double VerticalOffset
        {
            get { return (double)GetValue(VerticalOffsetProperty); }
            set { SetValue(VerticalOffsetProperty, value); }
        }

        public CustomPopupPlacementCallback CustomPopupPlacementCallback
        {
            get { return GetValue(CustomPopupPlacementCallbackProperty) as CustomPopupPlacementCallback; }
            set { SetValue(CustomPopupPlacementCallbackProperty, value); }
        }

        #endregion // Properties

        #region Events

        public event RoutedEventHandler DropDownOpening
        {
            add { AddHandler(DropDownMenuOpeningEvent, value); }
            remove { RemoveHandler(DropDownMenuOpeningEvent, value); }
        }

        #endregion // Events

        #region Methods
        public void CloseDropDown()
        {
            // Closes the menu only through the IsOpen binding set up in OnContextMenuChanged. With
            // no menu assigned it just resets the flag.
            IsDropDownOpen = false;
        }

        public void ShowDropDown()
        {
            // Unlike Items, this does not create a menu: with ContextMenu null nothing happens.
            ShowDropDownInternal(ContextMenu);
        }

        /// <summary>
        /// Returns true whenever a menu exists, even when a DropDownOpening handler cancels the
        /// opening. It returns false only for a null menu; the callers shown ignore the result.
        /// </summary>
        private bool ShowDropDownInternal(ContextMenu menu)
        {
            if (menu != null)
            {
                // Setting the target to this button also lets a DropDownMenu bind its border brush
                // to this button's background.
                menu.PlacementTarget = this;
                menu.Placement = Placement;
                menu.PlacementRectangle = PlacementRectangle;
                menu.VerticalOffset = VerticalOffset;
                menu.HorizontalOffset = HorizontalOffset;
                menu.CustomPopupPlacementCallback = CustomPopupPlacementCallback;

                var args = new RoutedEventArgs(DropDownMenuOpeningEvent, this);
                RaiseEvent(args);

                if (!args.Handled)
                {
                    // Opening raises the menu's Opened event, which sets IsDropDownOpen to true
                    // through OnContextMenuOpenedThunk.
                    menu.IsOpen = true;
                }

                return true;
            }

            return false;
        }
        #endregion // Methods

        private ContextMenu ContextMenuSafe
        {
            get
            {
                // Assigning ContextMenu below runs OnContextMenuChanged, so the new menu is wired
                // up before it is returned.
                if (ContextMenu == null)
                {
                    // Create our drop-down menu if it hasn't been created
                    ContextMenu = new DropDownMenu();
                }

                return ContextMenu;
            }
        }

        private readonly ActiveProperty<DropDownButton, ContextMenu> _contextMenuProperty;


        /// <summary>
        /// Toggles the drop-down menu when the button is clicked.
        /// </summary>
        protected override void OnClick()
        {
            // base.OnClick is not called, so a click raises neither the Click event nor any
            // Command; it only toggles the menu. Without a menu a click does nothing.
            ContextMenu menu = ContextMenu;

            if (menu != null)
            {
                ClickMode clickMode = ClickMode;
                if (clickMode == ClickMode.Press)
                {
                    // In Press mode the button holds mouse capture from the press, and releasing
                    // it here stops the button from holding the mouse while the menu is shown.
                    ReleaseMouseCapture();
                }

                // Toggle open state of our drop down menu
                if (IsDropDownOpen)
                {
                    // When IsDropDownOpen is true, this closes the menu through the binding;
                    // otherwise the full opening path runs, including the DropDownOpening event.
                    CloseDropDown();
                }
                else
                {
                    ShowDropDownInternal(menu);
                }
            }
        }

        /// <summary>
        /// Unhooks the old menu before touching the flag, so clearing its IsOpen binding and
        /// resetting IsDropDownOpen cannot reach the menu being replaced.
        /// </summary>
        protected virtual void OnContextMenuChanged(ContextMenu oldValue, ContextMenu newValue)
        {
            if (oldValue != null)
            {
                oldValue.Opened -= OnContextMenuOpenedThunk;
                oldValue.Closed -= OnContextMenuClosedThunk;
                BindingOperations.ClearBinding(oldValue, MinWidthProperty);
                BindingOperations.ClearBinding(oldValue, ContextMenu.IsOpenProperty);
            }

            // Reset while no menu is bound, so the new menu receives false through the IsOpen
            // binding below and starts closed.
            IsDropDownOpen = false;

            if (newValue != null)
            {
                newValue.Opened += OnContextMenuOpenedThunk;
                newValue.Closed += OnContextMenuClosedThunk;
                // The binding uses ContextMenu.IsOpen's default mode. Even apart from that, the
                // Opened/Closed handlers above write the menu's actual state back into
                // IsDropDownOpen.
                newValue.SetBinding(ContextMenu.IsOpenProperty, new Binding(IsDropDownOpenProperty.Name){ Source = this });
                // Keeps the menu at least as wide as the button; ActualWidth only flows from the
                // button to the menu.
                newValue.SetBinding(MinWidthProperty, new Binding(ActualWidthProperty.Name){ Source = this, Mode = BindingMode.OneWay });
            }
        }

        /// <summary>
        /// Marking the event handled stops WPF's own context-menu opening, so a right click goes
        /// through the same placement copying and cancellable DropDownOpening event as a left
        /// click.
        /// </summary>
        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            // Never want ContextMenu to open the normal way.
            e.Handled = true;
            ShowDropDownInternal(ContextMenu);
        }

        protected virtual void OnContextMenuOpened(RoutedEventArgs e)
        {
            IsDropDownOpen = true;
        }

        protected virtual void OnContextMenuClosed(RoutedEventArgs e)
        {
            IsDropDownOpen = false;
        }

        private void OnContextMenuOpenedThunk(object sender, RoutedEventArgs e)
        {
            // A menu that has been replaced may still raise Opened. Only the current ContextMenu
            // updates the flag, and any other menu has this handler removed on its first event.
            if (sender == ContextMenu)
            {
                OnContextMenuOpened(e);
            }
            else
            {
                var menu = sender as ContextMenu;
                if (menu != null)
                {
                    menu.Opened -= OnContextMenuOpenedThunk;
                }
            }
        }

        private void OnContextMenuClosedThunk(object sender, RoutedEventArgs e)
        {
            // Same rule as the opened handler: only the current menu clears IsDropDownOpen, and a
            // replaced menu is unsubscribed on its first event.
            if (sender == ContextMenu)
            {
                OnContextMenuClosed(e);
            }
            else
            {
                var menu = sender as ContextMenu;
                if (menu != null)
                {
                    menu.Closed -= OnContextMenuClosedThunk;
                }
            }
        }

        private void OnContextMenuChangedThunk(DropDownButton sender, ContextMenu oldValue, ContextMenu newValue)
        {
            OnContextMenuChanged(oldValue, newValue);
        }

        /// <summary>
        /// Accepts any DependencyObject because the property is attached, so it can be read from
        /// elements other than a DropDownButton.
        /// </summary>
        public static Thickness GetDropArrowMargin(DependencyObject obj)
        {
            return (Thickness)obj.GetValue(DropArrowMarginProperty);
        }

        public static void SetDropArrowMargin(DependencyObject obj, Thickness value)
        {
            obj.SetValue(DropArrowMarginProperty, value);
        }
    }
}
