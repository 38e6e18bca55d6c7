/*
 * Defines a tab strip control that turns clicks on parts of its template (a new-tab split button
 * and its menu items) and on buttons inside tab containers into bubbling routed events owned by
 * TabBar. Hosts can then react to new, import, paste and close requests without touching the
 * template parts. OnApplyTemplate wires the parts by name. Container preparation applies the tab
 * item style resource and turns on drag-over monitoring, so a tab that a drag hovers over without
 * moving becomes selected. TabBarItem is a content control whose IsSelected changes raise the
 * selector Selected and Unselected events, and which reports clicks and context menu closing to
 * its parent TabBarSelector.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Provides a tab bar control, a radio-button-like selection among a
    /// mutually-exclusive group of options.
    /// </summary>
    public class TabBar : TabsControl
    {
        /// <summary>
        /// Identifies the <see cref="NewTabClicked"/> routed event.
        /// </summary>
        public static readonly RoutedEvent NewTabClickedEvent;
        /// <summary>
        /// Raised by OnCloseButtonClicked with a CloseButtonEventArgs that carries the index of the
        /// tab container whose templated button was clicked.
        /// </summary>
        public static readonly RoutedEvent CloseButtonClickedEvent;
        /// <summary>
        /// Raised when the template's import menu item is clicked.
        /// </summary>
        public static readonly RoutedEvent ImportTabClickedEvent;
        /// <summary>
        /// Raised only when the click comes from an enabled paste menu item; see
        /// OnNewTabPasteClick.
        /// </summary>
        public static readonly RoutedEvent PasteTabClickedEvent;
        /// <summary>
        /// Registered in the static constructor as a bool with a default of false.
        /// </summary>
        public static readonly DependencyProperty PasteEnabledProperty;

        /// <summary>
        /// Set in OnApplyTemplate from the "_newTabButton" part; null when the template has no such
        /// part or the part is not a SplitButton.
        /// </summary>
        private SplitButton _newTabButton;
        /// <summary>
        /// Resolved in OnApplyTemplate; when non-null, InvalidateOnSelectionChange re-measures this
        /// container instead of using the base behavior.
        /// </summary>
        private TabsContainer _tabsContainer;

        /// <summary>
        /// Plain CLR event, not routed: it is raised with the menu passed by the split button's
        /// ContextMenuOpened, and the button itself is dropped.
        /// </summary>
        public event Action<ContextMenu> AddTabButtonContextMenuOpened;


	    public bool PasteEnabled
	    {
		    get => (bool)GetValue(PasteEnabledProperty);
		    set => SetValue(PasteEnabledProperty, value);
	    }

        /// <summary>
        /// Resource key for the style given to generated tab containers that have no more specific
        /// Style; assigned once in the static constructor.
        /// </summary>
        public static ComponentResourceKey TabItemStyleKey { get; }

        /// <summary>
        /// Occurs when the "NewTab" button is clicked.
        /// </summary>
        public event RoutedEventHandler NewTabClicked
        {
            // CLR wrapper over the routed event; because the event is registered with Bubble
            // routing, handlers on ancestors of the TabBar also receive it.
            add { AddHandler(NewTabClickedEvent, value); }
            remove { RemoveHandler(NewTabClickedEvent, value); }
        }


        public event RoutedEventHandler CloseButtonClicked
        {
            add { AddHandler(CloseButtonClickedEvent, value); }
            remove { RemoveHandler(CloseButtonClickedEvent, value); }
        }
        public event RoutedEventHandler ImportTabClicked
        {
            add { AddHandler(ImportTabClickedEvent, value); }
            remove { RemoveHandler(ImportTabClickedEvent, value); }
        }

        public event RoutedEventHandler PasteTabClicked
        {
            add { AddHandler(PasteTabClickedEvent, value); }
            remove { RemoveHandler(PasteTabClickedEvent, value); }
        }

        #region Class Constructor

        /// <summary>
        /// Initializes static members of the <see cref="TabBar"/> class.
        /// </summary>
        static TabBar()
        {
            // These static readonly fields have no initializers, so they must be assigned here;
            // all four events use Bubble routing and RoutedEventHandler.
            NewTabClickedEvent = EventManager.RegisterRoutedEvent(
                "NewTabClicked", 
                RoutingStrategy.Bubble, 
                typeof( RoutedEventHandler ), 
                typeof( TabBar));

            CloseButtonClickedEvent = EventManager.RegisterRoutedEvent(
                "CloseButtonClicked", 
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), 
                typeof(TabBar));

            ImportTabClickedEvent = EventManager.RegisterRoutedEvent(
                "ImportTabClicked", 
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), 
                typeof(TabBar));

            PasteTabClickedEvent = EventManager.RegisterRoutedEvent(
                "PasteTabClicked", 
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), 
                typeof(TabBar));

			PasteEnabledProperty = DependencyProperty.Register(
				nameof( PasteEnabled ),
				typeof( bool ),
				typeof( TabBar ),
				new PropertyMetadata( false ) );

			// A ComponentResourceKey scoped to TabBar lets a theme dictionary supply the container
			// style under "TabBarContainerItemStyle".
			TabItemStyleKey = new ComponentResourceKey( typeof( TabBar ), "TabBarContainerItemStyle" );

            // Makes default style lookup use TabBar's own type, so the theme style for TabBar
            // applies rather than the base class style.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(TabBar),
                new FrameworkPropertyMetadata(typeof(TabBar)));
        }

        #endregion  // class constructor

        #region Protected Methods

        #region Events

        /// <summary>
        /// Runs each time a template is applied; every named part is optional, and a missing one
        /// only skips its wiring.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Turned on here so that drag events reach this control, matching the AllowDrop set on
            // each container in PrepareContainerForItemOverride.
            AllowDrop = true;
            // The "as" cast yields null for a missing or wrongly typed part, so the wiring below
            // is skipped instead of throwing.
            _newTabButton = GetTemplateChild("_newTabButton") as SplitButton;
            if (_newTabButton != null)
            {
                _newTabButton.Click += OnNewTabButtonClick;
                // The right-button release is marked handled in OnNewTabButtonRightClick, so later
                // handlers that honor Handled skip it.
                _newTabButton.MouseRightButtonUp += new MouseButtonEventHandler( OnNewTabButtonRightClick );
                _newTabButton.ContextMenuOpened += ( SplitButton btn, ContextMenu menu ) =>
                {
                    AddTabButtonContextMenuOpened?.Invoke( menu );
                };
            }

            // Uses ItemsContainerElement when it is a TabsContainer and otherwise falls back to
            // the named part; both lookups may fail, leaving the field null.
            _tabsContainer = ( ItemsContainerElement as TabsContainer ) ?? GetTemplateChild( "_tabsContainer" ) as TabsContainer;
            
            // Menu items of the split button; the new-tab item shares OnNewTabButtonClick with the
            // button itself, so both raise NewTabClicked.
            var newTabItem = GetTemplateChild( "_splitButtonItemNewTab" ) as MenuItem;
            var importTabItem = GetTemplateChild( "_splitButtonItemImportTab" ) as MenuItem;
            var pasteTabItem = GetTemplateChild( "_splitButtonPasteTab" ) as MenuItem;

            if( newTabItem != null )
                newTabItem.Click += OnNewTabButtonClick;

            if( importTabItem != null )
                importTabItem.Click += OnNewTabImportClick;

            if( pasteTabItem != null )
                pasteTabItem.Click += OnNewTabPasteClick;

		    
            // Registered on this control for Button.ClickEvent, so any button click that bubbles
            // up from inside, such as a button in a tab container's template, reaches
            // OnCloseButtonClicked unless something earlier on the route marked it handled.
            AddHandler(Button.ClickEvent, new RoutedEventHandler(OnCloseButtonClicked));
        }

        private void OnNewTabButtonRightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }


        /// <summary>
        /// The source click is marked handled first so it stops bubbling; the import event is then
        /// raised with this control as its source.
        /// </summary>
        private void OnNewTabImportClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            RaiseEvent(new RoutedEventArgs(ImportTabClickedEvent, this));
        }

        /// <summary>
        /// Serves both the split button and the new-tab menu item; the original click is consumed
        /// and replaced by NewTabClicked.
        /// </summary>
        private void OnNewTabButtonClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            RaiseEvent(new RoutedEventArgs(NewTabClickedEvent, this));
        }

        private void OnNewTabPasteClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Handled is already set, so a click from a sender that is not an enabled MenuItem is
            // swallowed without raising PasteTabClicked.
            if( !( sender is MenuItem menuItem ) || !menuItem.IsEnabled )
                return;

            RaiseEvent( new RoutedEventArgs( PasteTabClickedEvent, this ) );
        }


        /// <summary>
        /// Override of the TabsControl hook; re-measuring the container lets its layout react to
        /// the new selection, and without a container the base behavior runs instead.
        /// </summary>
        protected override void InvalidateOnSelectionChange()
        {
            if (_tabsContainer != null)
            {
                _tabsContainer.InvalidateMeasure();
            }
            else
            {
                base.InvalidateOnSelectionChange();
            }
        }

        /// <summary>
        /// The press is looked up as a ListBoxItem from the original source, with a predicate
        /// matching ButtonBase elements and this control; the event is not marked handled, so it
        /// keeps tunneling to the children.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            var container = VisualTreeUtils.OriginalSourceOrVisualParent<ListBoxItem>(e, (obj) => obj is ButtonBase || obj == this);
            if (container != null)
            {
                // IndexFromContainer returns -1 for an element that is not one of this control's
                // generated containers, so the selection is left unchanged.
                var selectedIndex = ItemContainerGenerator.IndexFromContainer(container);
                if (selectedIndex >= 0)
                {
                    SelectedIndex = selectedIndex;
                }
            }
        }

        /// <summary>
        /// Only buttons whose TemplatedParent is a ListBoxItem (buttons placed directly in a
        /// container's template) count; any other click returns without setting Handled and keeps
        /// bubbling.
        /// </summary>
        private void OnCloseButtonClicked(object sender, RoutedEventArgs e)
        {
            var container = (e.OriginalSource as FrameworkElement)?.TemplatedParent as ListBoxItem;
            if (container is null) return;
            var index = ItemContainerGenerator.IndexFromContainer(container);


            e.Handled = true;

            this.RaiseEvent(new CloseButtonEventArgs(CloseButtonClickedEvent, index));
        }

        /// <summary>
        /// The base runs first so the container is fully prepared before its Style value source is
        /// checked.
        /// </summary>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            var listBoxItem = element as ListBoxItem;
            if (listBoxItem != null)
            {
                // BaseValueSource values above ImplicitStyleReference (parent template values and
                // local values) are more specific; a Style from such a source is kept, and
                // anything weaker is replaced by the tab item style.
                if (DependencyPropertyHelper.GetValueSource(listBoxItem, StyleProperty).BaseValueSource <= BaseValueSource.ImplicitStyleReference)
                {
                    // A resource reference keeps the style updated when the resource changes;
                    // DefaultStyleKey is set to the same key so the container's default style
                    // lookup uses it too.
                    listBoxItem.SetResourceReference(StyleProperty, TabItemStyleKey);
                    listBoxItem.SetValue(DefaultStyleKeyProperty, TabItemStyleKey);
                }

                listBoxItem.AllowDrop = true;

                // Turns on drag-over monitoring for this container and subscribes to its state
                // changes; this runs each time the container is prepared.
                DragOverMonitor.SetMonitorDragOver(listBoxItem, true);
                DragOverMonitor.AddDragOverStateChangedHandler(listBoxItem, OnDragOverStateChangedForListBoxItem);
            }
        }

        /// <summary>
        /// Only the Stationary state acts, and only if no earlier handler took the args; marking
        /// them handled keeps later handlers from acting on the same hover.
        /// </summary>
        private void OnDragOverStateChangedForListBoxItem(object sender, DragOverMonitorStateEventArgs args)
        {
            if (!args.Handled && args.State == DragOverMonitorState.Stationary)
            {
                args.Handled = true;
                // Resolves the ListBoxItem from the event's source, bounded by this control;
                // selecting it makes a tab hovered during a drag become the active one.
                var lbItem = VisualTreeUtils.OriginalSourceOrVisualParent<ListBoxItem>(args, this);
                if (lbItem != null)
                {
                    lbItem.IsSelected = true;
                }
            }
        }

        #endregion  // Events

        #endregion  // Protected Methods
    }

    /// <summary>
    /// IsSelected reuses Selector.IsSelectedProperty through AddOwner, so code that reads or writes
    /// the selector's IsSelected on a container works the same on a TabBarItem.
    /// </summary>
    public class TabBarItem : ContentControl
    {
        #region Public Fields
        /// <summary>
        /// Identifies the <see cref="Selected"/> routed event.
        /// </summary>
        public readonly static RoutedEvent SelectedEvent =
            Selector.SelectedEvent.AddOwner(typeof(TabBarItem));

        /// <summary>
        /// Identifies the <see cref="Unselected"/> routed event.
        /// </summary>
        public readonly static RoutedEvent UnselectedEvent =
            Selector.UnselectedEvent.AddOwner(typeof(TabBarItem));
        #endregion  // Public Fields

        #region Class Constructor

        /// <summary>
        /// Initializes static members of the <see cref="TabBarItem"/> class.
        /// </summary>
        static TabBarItem()
        {
            // TabBarItem.IsSelectedProperty is attached to Selector.IsSelectedProperty
            IsSelectedProperty = Selector.IsSelectedProperty.AddOwner(typeof(TabBarItem),
                    new FrameworkPropertyMetadata(
                            false, OnIsSelectedChanged));

            // IsPinned and IsPreview default to false and have no change callbacks; this class
            // only stores them.
            IsPinnedProperty =
                DependencyProperty.Register( "IsPinned", typeof( Boolean ), typeof( TabBarItem ),
                    new FrameworkPropertyMetadata( false ) );

            IsPreviewProperty =
                DependencyProperty.Register( "IsPreview", typeof( Boolean ), typeof( TabBarItem ),
                    new FrameworkPropertyMetadata( false ) );

            // Points default style lookup at TabBarItem so its theme style applies rather than the
            // ContentControl style.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(TabBarItem),
                new FrameworkPropertyMetadata(typeof(TabBarItem)));
        }

        #endregion  // class constructor

        #region Public Events
        /// <summary>
        /// Occurs when this TabBarItem is selected.
        /// </summary>
        public event RoutedEventHandler Selected
        {
            // AddOwner returns the same RoutedEvent instance, so handlers added here receive the
            // Selector.SelectedEvent that OnIsSelectedChanged raises.
            add { AddHandler(SelectedEvent, value); }
            remove { RemoveHandler(SelectedEvent, value); }
        }

        /// <summary>
        /// Occurs when this TabBarItem is unselected.
        /// </summary>
        public event RoutedEventHandler Unselected
        {
            add { AddHandler(UnselectedEvent, value); }
            remove { RemoveHandler(UnselectedEvent, value); }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Identifies the <see cref="IsSelected"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty;


        /// <summary>
        /// Identifies the <see cref="IsPinned"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsPinnedProperty;


        /// <summary>
        /// Identifies the <see cref="IsPreview"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsPreviewProperty;


        public bool IsPreview { get => (bool)GetValue(IsPreviewProperty); set => SetValue( IsPreviewProperty, value ); }

        /// <summary>
        /// Gets or sets a value indicating whether this TabBarItem is selected within
        /// its parent TabBarSelector (if any).
        /// </summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this TabBarItem is pinned.
        /// </summary>
        public bool IsPinned
        {
            get { return (bool)GetValue(IsPinnedProperty); }
            set { SetValue(IsPinnedProperty, value); }
        }
        #endregion  // Public Properties

        #region Protected Callbacks
        /// <summary>
        /// IsSelectedProperty property changed handler.
        /// </summary>
        /// <param name="target">TabBarItem that changed its IsSelected.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnIsSelectedChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered in TabBarItem's own metadata, so the target is a
            // TabBarItem or a derived type.
            TabBarItem item = target as TabBarItem;
            // True raises Selected and false raises Unselected, both from the item itself, so they
            // bubble up toward the containing selector.
            if ((bool)e.NewValue)
            {
                item.RaiseEvent(new RoutedEventArgs(Selector.SelectedEvent, item));
            }
            else
            {
                item.RaiseEvent(new RoutedEventArgs(Selector.UnselectedEvent, item));
            }
        }
        #endregion  // Protected Callbacks

        #region Non-Public Properties

        /// <summary>
        /// Tries the generated-container route first and then walks visual parents with no depth
        /// limit; the result is null when neither route finds a TabBarSelector.
        /// </summary>
        internal TabBarSelector ParentTabBar => (ItemsControl.ItemsControlFromItemContainer( this ) as TabBarSelector) ??
                                                VisualTreeUtils.FindVisualParent<TabBarSelector>( this, int.MaxValue, null );

        #endregion  // Non-Public Properties

        #region Protected Methods

        #region Events
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // The press is marked handled even when there is no parent tab bar, so it does not
            // continue to the controls above.
            var tabBar = ParentTabBar;

            tabBar?.NotifyTabItemClicked( this );
            e.Handled = true;
        }

        protected override void OnContextMenuOpening( ContextMenuEventArgs e )
        {
            base.OnContextMenuOpening( e );
            // Moves keyboard focus to the tab whose context menu is opening.
            Focus();
        }

        protected override void OnContextMenuClosing( ContextMenuEventArgs e )
        {
            base.OnContextMenuClosing( e );

            // Once the menu closes, the parent moves focus back to its selected item; with no
            // parent, focus is left where it is.
            var tabBar = ParentTabBar;
            tabBar?.FocusSelectedItem();
            
        }
		#endregion  // Events

		#endregion  // Methods


	    #region Constructors
	    public TabBarItem()
	    {
	    }
	    #endregion  // Constructors
	}

	/// <summary>
	/// Adds one object-valued property, PreviewTabData, to a tab item.
	/// </summary>
	public class PreviewTabItem : TabBarItem
	{
		public static readonly DependencyProperty PreviewTabDataProperty;

		public object PreviewTabData
		{
			get { return GetValue(PreviewTabDataProperty); }
			set { SetValue(PreviewTabDataProperty, value); }
		}

		static PreviewTabItem()
		{
			// Registers PreviewTabData for PreviewTabItem through the ref field, with a null
			// default and AffectsParentArrange, so changing it triggers a new arrange pass on the
			// parent panel.
			var helper = new PropertyHelper<PreviewTabItem>();
			helper.Register<object>( ref PreviewTabDataProperty, "PreviewTabData", null, FrameworkPropertyMetadataOptions.AffectsParentArrange );
		}
	}
}
