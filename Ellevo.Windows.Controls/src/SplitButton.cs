namespace Ellevo.Windows.Controls;

using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Ellevo.Presentation;
using Ellevo.Theming;
using QuadeRex;

/// <summary>
/// Represents a control that consists of a command button and a secondary
/// drop-down button that retains the last command that executed.
/// </summary>
[TemplatePart(Name="PART_DropDown", Type = typeof(System.Windows.Controls.Button))]
[ContentProperty("Items")]
[DefaultProperty("Items")]
public class SplitButton : System.Windows.Controls.Button
{
    private readonly ActiveProperty<SplitButton, bool> _isMouseOverProperty;
    
    /// <summary>
    /// Identifies the SplitButton.HorizontalOffset dependency property.
    /// </summary>
    public static readonly DependencyProperty HorizontalOffsetProperty;

    /// <summary>
    /// Identifies the SplitButton.IsContextMenuOpen dependency property.
    /// </summary>
    public static readonly DependencyProperty IsContextMenuOpenProperty;

    /// <summary>
    /// Identifies the SplitButton.Mode dependency property.
    /// </summary>
    public static readonly DependencyProperty ModeProperty;

    /// <summary>
    /// Identifies the SplitButton.Placement dependency property.
    /// </summary>
    public static readonly DependencyProperty PlacementProperty;

    /// <summary>
    /// Identifies the SplitButton.PlacementRectangle dependency property.
    /// </summary>
    public static readonly DependencyProperty PlacementRectangleProperty;

    /// <summary>
    /// Identifies the SplitButton.VerticalOffset dependency property.
    /// </summary>
    public static readonly DependencyProperty VerticalOffsetProperty;

    /// <summary>
    /// Identifies the SplitButton.ItemsSource dependency property.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty;

    /// <summary>
    /// Identifies the SplitButton.IsMouseOverButton dependency property key.
    /// </summary>
    public static readonly DependencyPropertyKey IsMouseOverButtonPropertyKey;

    /// <summary>
    /// Identifies the SplitButton.IsMouseOverButton dependency property.
    /// </summary>
    public static readonly DependencyProperty IsMouseOverButtonProperty;

    /// <summary>
    /// Identifies the SplitButton.IsMouseOverDropDownButton dependency property.
    /// </summary>
    public static readonly DependencyProperty IsMouseOverDropDownButtonProperty;

    /// <summary>
    /// Identifies the SplitButton.DropDownBorderBrush dependency property.
    /// </summary>
    public static readonly DependencyProperty DropDownBorderBrushProperty;

    public delegate void ContextMenuOpenedEventHandler(SplitButton sender, ContextMenu contextMenu);

    public delegate void DropDownCheckedEventHandler(SplitButton sender, RoutedEventArgs e);

    public event ContextMenuOpenedEventHandler? ContextMenuOpened;

    public event DropDownCheckedEventHandler? DropDownChecked;

    static SplitButton()
    {
        FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SplitButton), new FrameworkPropertyMetadata(typeof(SplitButton)));
        IsContextMenuOpenProperty = DependencyProperty.Register("IsContextMenuOpen", typeof(bool), typeof(SplitButton), new FrameworkPropertyMetadata(false, OnIsContextMenuOpenChanged));
        ModeProperty = DependencyProperty.Register("Mode", typeof(SplitButtonMode), typeof(SplitButton), new FrameworkPropertyMetadata(SplitButtonMode.Split));
        PlacementProperty = ContextMenuService.PlacementProperty.AddOwner(typeof(SplitButton), new FrameworkPropertyMetadata(PlacementMode.Bottom, OnPlacementChanged));
        PlacementRectangleProperty = ContextMenuService.PlacementRectangleProperty.AddOwner(typeof(SplitButton), new FrameworkPropertyMetadata(Rect.Empty, OnPlacementRectangleChanged));
        HorizontalOffsetProperty = ContextMenuService.HorizontalOffsetProperty.AddOwner(typeof(SplitButton), new FrameworkPropertyMetadata(0.0, OnHorizontalOffsetChanged));
        VerticalOffsetProperty = ContextMenuService.VerticalOffsetProperty.AddOwner(typeof(SplitButton), new FrameworkPropertyMetadata(0.0, OnVerticalOffsetChanged));
        ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(SplitButton), new FrameworkPropertyMetadata(null, OnItemsSourceChanged));
        IsMouseOverButtonPropertyKey = DependencyProperty.RegisterReadOnly("IsMouseOverButton", typeof(bool), typeof(SplitButton), new FrameworkPropertyMetadata(false) { CoerceValueCallback = CoerceIsMouseOverPropertyValue });
        IsMouseOverButtonProperty = IsMouseOverButtonPropertyKey.DependencyProperty;
        IsMouseOverDropDownButtonProperty = DependencyProperty.Register("IsMouseOverDropDownButton", typeof(bool), typeof(SplitButton), new FrameworkPropertyMetadata(false, OnIsMouseOverDropDownPropertyChanged));
        DropDownBorderBrushProperty = DependencyProperty.Register("DropDownBorderBrush", typeof(Brush), typeof(SplitButton), new FrameworkPropertyMetadata(Theme.Menu.Border.Brush, FrameworkPropertyMetadataOptions.None));
    }
    
    /// <summary>
    /// Initializes a new instance of the SplitButton class.
    /// </summary>
    public SplitButton()
    {
        Unloaded += OnUnloaded;
        _isMouseOverProperty = new ActiveProperty<SplitButton, bool>(this, IsMouseOverProperty);
        _isMouseOverProperty.ValueChanged += OnIsMouseOverChanged;
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        IsContextMenuOpen = false;
    }

    /// <summary>
    /// Invoked when the SplitButton::IsContextMenuOpen property
    /// has changed value to a new valid value. The IsContextMenuOpen property has
    /// changed value when a new valid value is assigned to it.
    /// </summary>
    /// <param name="d">The System.Windows.DependencyObject that the property exists on.</param>
    /// <param name="e">The argument that contains old and new values for the property.</param>
    static void OnIsContextMenuOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var splitButton = (SplitButton)d;
        if (!splitButton.SafeContextMenu.HasItems)
        {
            return;
        }

        var isOpen = (bool)e.NewValue;
        if (isOpen != splitButton.SafeContextMenu.IsOpen)
        {
            // Decouple the relationship from the caller.
            // Toggling the property does not always open/close the context menu.
            splitButton.SafeContextMenu.IsOpen = isOpen;
        }

        VisualStateManager.GoToState(splitButton, isOpen ? "Pressed" : "Normal", false);
    }

    /// <summary>
    /// Invoked when the SplitButton::ItemsSource property has
    /// changed value to a new valid value. The ItemsSource
    /// property has changed value when a new valid value is assigned to it.
    /// </summary>
    /// <param name="d">The System.Windows.DependencyObject that the property exists on.</param>
    /// <param name="e">The argument that contains old and new values for the property.</param>
    static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var splitButton = (SplitButton)d;

        var oldSource = (IEnumerable?)e.OldValue;
        var newSource = (IEnumerable?)e.NewValue;

        if (oldSource is null)
        {
            // Clear out any previous items the context menu
            splitButton.SafeContextMenu.Items.Clear();
        }

        splitButton.SafeContextMenu.ItemsSource = newSource;
    }

    static void OnPlacementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SplitButton splitButton)
        {
            splitButton.SafeContextMenu.Placement = (PlacementMode)e.NewValue;
        }
    }

    static void OnPlacementRectangleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SplitButton splitButton)
        {
            return;
        }
        splitButton.SafeContextMenu.PlacementRectangle = (Rect)e.NewValue;
    }

    static void OnHorizontalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SplitButton splitButton)
        {
            return;
        }
        splitButton.SafeContextMenu.HorizontalOffset = (double)e.NewValue;
    }

    static void OnVerticalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SplitButton splitButton)
        {
            return;
        }
        splitButton.SafeContextMenu.VerticalOffset = (double)e.NewValue;
    }

    /// <summary>
    /// Coerces the base property value by re-evaluating it when the status of the drop down
    /// button's mouse over property value has been changed.
    /// </summary>
    /// <param name="d">The object where this callback is attached for the dependency object.</param>
    /// <param name="e">Event data for the changed event.</param>
    static void OnIsMouseOverDropDownPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.CoerceValue(IsMouseOverButtonProperty);
    }

    /// <summary>
    /// Gets the System.Windows.Controls.ContextMenu that specifies potential command options.
    /// </summary>
    private ContextMenu SafeContextMenu
    {
        get
        {
            if (ContextMenu is null)
            {
                ContextMenu = new DropDownMenu();
                ContextMenu.Opened += (s, e) => 
                {
                    IsContextMenuOpen = true;
                    OnContextMenuOpened();
                };
                ContextMenu.Closed += (s, e) =>
                {
                    IsContextMenuOpen = false;
                };
                ContextMenu.SetBinding(MinWidthProperty, new Binding { Path = new PropertyPath(ActualWidthProperty), Mode = BindingMode.OneWay, Source = this });
                ContextMenu.SetBinding(BorderBrushProperty, new Binding { Path = new PropertyPath(DropDownBorderBrushProperty), Mode = BindingMode.OneWay, Source = this });
            }
            ContextMenu.PlacementTarget = this;
            ContextMenu.Placement = Placement;
            return ContextMenu;
        }
    }

    /// <summary>
    /// Gets the collection used to generate the content of the SplitButton control.
    /// </summary>
    public ItemCollection Items => SafeContextMenu.Items;

    /// <summary>
    /// Gets or sets a collection used to generate the content of the SplitButton control.
    /// </summary>
    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty) as IEnumerable;
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the context menu associated with this SplitButton is opened or not.
    /// </summary>
    public bool IsContextMenuOpen
    {
        get => (bool)GetValue(IsContextMenuOpenProperty);
        set => SetValue(IsContextMenuOpenProperty, value);
    }

    /// <summary>
    /// Gets or sets the placement position of this context menu.
    /// </summary>
    public PlacementMode Placement
    {
        get => (PlacementMode)GetValue(PlacementProperty);
        set => SetValue(PlacementProperty, value);
    }

    /// <summary>
    /// Gets or sets the rectangular location within which the context menu should be opened.
    /// </summary>
    public Rect PlacementRectangle
    {
        get => (Rect)GetValue(PlacementRectangleProperty);
        set => SetValue(PlacementRectangleProperty, value);
    }

    /// <summary>
    /// Gets or sets the horizontal distance between the target origin and the popup alignment point.
    /// </summary>
    public double HorizontalOffset
    {
        get => (double)GetValue(HorizontalOffsetProperty);
        set => SetValue(HorizontalOffsetProperty, value);
    }

    /// <summary>
    /// Gets or sets the vertical distance between the target origin and the popup alignment point.
    /// </summary>
    public double VerticalOffset
    {
        get => (double)GetValue(VerticalOffsetProperty);
        set => SetValue(VerticalOffsetProperty, value);
    }

    /// <summary>
    /// Gets or sets mode of operation of the split button.
    /// </summary>
    public SplitButtonMode Mode
    {
        get => (SplitButtonMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    /// <summary>
    /// Gets or sets the outer border brush of the drop-down Context Menu.
    /// </summary>
    public Brush? DropDownBorderBrush
    {
        get => GetValue(DropDownBorderBrushProperty) as Brush;
        set => SetValue(DropDownBorderBrushProperty, value);
    }

    /// <summary>
    /// Gets a value indicating whether the mouse is over a control.
    /// </summary>
    public bool IsMouseOverButton
    {
        get => (bool)GetValue(IsMouseOverButtonProperty);
        private set => SetValue(IsMouseOverButtonPropertyKey, value);
    }

    /// <summary>
    /// Gets a value indicating whether the mouse is over the drop down button.
    /// </summary>
    public bool IsMouseOverDropDownButton
    {
        get => (bool)GetValue(IsMouseOverDropDownButtonProperty);
    }

    void OnIsMouseOverChanged(SplitButton sender, bool oldValue, bool newValue)
    {
        CoerceValue(IsMouseOverButtonProperty);
    }

    private ButtonBase? _dropDownButton;

    /// <summary>
    /// Gets or sets ButtonBase for which is the drop down button part.
    /// </summary>
    ButtonBase? DropDownButton
    {
        get => _dropDownButton;
        set
        {
            if (value != _dropDownButton)
            {
                // Remove handler for oldItem.Click
                if (_dropDownButton is not null)
                    _dropDownButton.Click -= OnDropDownClick;

                _dropDownButton = value;

                // Add handler for newItem.Click
                if (_dropDownButton is not null)
                {
                    _dropDownButton.Click += OnDropDownClick;

                    SetBinding(IsMouseOverDropDownButtonProperty, new Binding
                    {
                        Path = new PropertyPath(IsMouseOverProperty),
                        Mode = BindingMode.OneWay,
                        Source = _dropDownButton,
                    });
                }
                else
                {
                    BindingOperations.ClearBinding(this, IsMouseOverDropDownButtonProperty);
                }
            }
        }
    }

    /// <summary>
    ///  Builds the visual tree for the SplitButton control
    ///  when a new template is applied.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        DropDownButton = GetTemplateChild("PART_DropDown") as ButtonBase;
    }

    protected override void OnPreviewMouseRightButtonUp(MouseButtonEventArgs e)
    {
        OnDropDownClick(this, e);
    }

    protected override void OnClick()
    {
        if (Mode == SplitButtonMode.Button)
        {
            OnDropDownClick(this, new RoutedEventArgs(ButtonBase.ClickEvent, this));
        }
        else
        {
            base.OnClick();
        }
    }

    void OnDropDownClick(object sender, RoutedEventArgs e)
    {
        OnDropDownChecked(e);

        if (!e.Handled)
        {
            var contextMenu = SafeContextMenu;
            if (contextMenu.HasItems)
            {
                contextMenu.IsOpen = !IsContextMenuOpen;
            }

            e.Handled = true;
        }
    }

    void OnContextMenuOpened()
    {
        var eh = ContextMenuOpened;
        eh?.Invoke(this, ContextMenu!);
    }

    void OnDropDownChecked(RoutedEventArgs e)
    {
        var eh = DropDownChecked;
        eh?.Invoke(this, e);
    }

    /// <summary>
    /// Coerces the base property value by evaluating whether the mouse is over the
    /// button but not over the drop down button.
    /// </summary>
    object? CoerceIsMouseOver(object baseValue)
    {
        return BooleanBoxes.Box(IsMouseOver && !IsMouseOverDropDownButton);
    }

    /// <summary>
    /// Coerces the IsMouseOverButton property value of the given split button.
    /// </summary>
    /// <param name="d">The object where this coercion callback is attached for the dependency object.</param>
    /// <param name="baseValue">The value of the property prior to coercion.</param>
    static object? CoerceIsMouseOverPropertyValue(DependencyObject d, object baseValue)
    {
        return ((SplitButton)d).CoerceIsMouseOver(baseValue);
    }
}
