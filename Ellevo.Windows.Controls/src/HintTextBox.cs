/*
 * Extends the WPF TextBox with a hint text and with optional go, clear and help buttons plus
 * looking-glass and filter icons, all supplied by the control template. The static constructor
 * registers the dependency properties and routed events. OnApplyTemplate then finds the named
 * template parts, hooks the buttons' Click handlers and adjusts z-order so the hint sits under the
 * text host. Changes to Text, IsReadOnly and the Enable* properties feed the Update*Visibility
 * methods, which recompute visibility for whichever parts exist. Focus changes and the two opacity
 * properties drive CurrentHintTextOpacity, and HintTextColor drives CurrentHintTextBrush through
 * coercion, so templates bind to these read-only Current* values.
 */
namespace Ellevo.Windows.Controls
{
    using Ellevo;
    using Ellevo.Presentation;
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// The control template is expected to supply these named parts; a part that is absent or of
    /// the wrong type is left null, and its feature then does nothing.
    /// </summary>
    [TemplatePart(Name = "PART_HintTextBlock", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_ClearButton", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_GoButton", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_HelpButton", Type = typeof(FrameworkElement))]
    public class HintTextBox : TextBox
    {
        /// <summary>
        /// Names passed to GetTemplateChild in OnApplyTemplate; a template must use these exact
        /// names for its parts to be found.
        /// </summary>
        public const string GoButtonTemplateName = "PART_GoButton";
        public const string ClearButtonTemplateName = "PART_ClearButton";
        public const string HelpButtonTemplateName = "PART_HelpButton";
        public const string HintTextBlockTemplateName = "PART_HintTextBlock";
        /// <summary>
        /// The two icon parts are looked up as Viewbox rather than ButtonBase, so any other element
        /// type under these names is ignored.
        /// </summary>
        public const string LookingGlassIconTemplateName = "PART_LookingGlassIcon";
        public const string FilterIconTemplateName = "PART_FilterIcon";

        public static readonly DependencyProperty HintTextProperty;
        public static readonly DependencyProperty HintTextColorProperty;
        public static readonly DependencyProperty HintTextFontStyleProperty;
        public static readonly DependencyProperty HintTextFontWeightProperty;
        public static readonly DependencyProperty HintTextOpacityProperty;
        /// <summary>
        /// Default for HintTextOpacity and also the starting value of CurrentHintTextOpacity until
        /// a focus change recomputes it.
        /// </summary>
        public const double DefaultHintTextOpacity = 0.4;

        public static readonly DependencyProperty HintTextOpacityWhenFocusedProperty;
        /// <summary>
        /// Applied while the control or a descendant holds keyboard focus; being lower than the
        /// unfocused default, it draws the hint fainter during editing.
        /// </summary>
        public const double DefaultHintTextOpacityWhenFocused = 0.2;

        public static readonly DependencyProperty EnableGoButtonProperty;
        public static readonly DependencyProperty EnableClearButtonProperty;
        public static readonly DependencyProperty EnableLookingGlassIconProperty;
        public static readonly DependencyProperty EnableHelpButtonProperty;
        public static readonly DependencyProperty EnableFilterIconProperty;

        public static readonly DependencyProperty GoButtonStyleProperty;
        public static readonly DependencyProperty GoButtonContentProperty;

        public static readonly DependencyProperty ClearButtonStyleProperty;
        public static readonly DependencyProperty ClearButtonContentProperty;

        public static readonly DependencyProperty LookingGlassMarginProperty;

        public static readonly DependencyProperty HelpButtonStyleProperty;
        public static readonly DependencyProperty HelpButtonLinkProperty;
        public static readonly DependencyProperty HelpButtonContentProperty;

        /// <summary>
        /// Read-only outputs for the template to bind to; they can only be set through the private
        /// keys below, so outside code cannot assign them.
        /// </summary>
        public static readonly DependencyProperty IsHintTextVisibleProperty;
        public static readonly DependencyProperty CurrentHintTextOpacityProperty;
        public static readonly DependencyProperty CurrentHintTextBrushProperty;

        private static readonly DependencyPropertyKey __isHintTextVisiblePropertyKey;
        private static readonly DependencyPropertyKey __currentHintTextOpacityPropertyKey;
        private static readonly DependencyPropertyKey __currentHintTextBrushPropertyKey;

        public static readonly DependencyProperty VerticalHintAlignmentProperty;
        public static readonly DependencyProperty HorizontalHintAlignmentProperty;

        public static readonly RoutedEvent HintTextChangedEvent;
        public static readonly RoutedEvent GoButtonClickedEvent;
        public static readonly RoutedEvent ClearButtonClickedEvent;
        public static readonly RoutedEvent HelpButtonClickedEvent;

        /// <summary>
        /// Registers every property through a PropertyHelper value that is threaded through the
        /// calls by reassignment, filling the static fields by ref. The read-only properties are
        /// registered first, together with their keys. The Enable* properties use AffectsArrange
        /// because toggling them changes which parts take up space.
        /// </summary>
        static HintTextBox()
        {
            var propertyHelper = default(PropertyHelper<HintTextBox>);

            propertyHelper = propertyHelper.RegisterReadOnly(ref __isHintTextVisiblePropertyKey, ref IsHintTextVisibleProperty, "IsHintTextVisible", false);
            propertyHelper = propertyHelper.RegisterReadOnly(ref __currentHintTextOpacityPropertyKey, ref CurrentHintTextOpacityProperty, "CurrentHintTextOpacity", DefaultHintTextOpacity);
            // The default brush is black; the coerce callback replaces it with a brush of
            // HintTextColor whenever the colors differ, and OnHintTextColorPropertyChanged forces
            // this coercion on every color change.
            propertyHelper = propertyHelper.RegisterReadOnly<Brush>(ref __currentHintTextBrushPropertyKey, ref CurrentHintTextBrushProperty, "CurrentHintTextBrush", new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender) { CoerceValueCallback = OnCoerceCurrentHintTextBrushProperty });
            propertyHelper = propertyHelper.Register(ref HintTextProperty, "HintText", (string)null, FrameworkPropertyMetadataOptions.AffectsRender, OnHintTextPropertyChanged);
            propertyHelper = propertyHelper.Register(ref HintTextColorProperty, "HintTextColor", Colors.Black, FrameworkPropertyMetadataOptions.AffectsRender, OnHintTextColorPropertyChanged);
            propertyHelper = propertyHelper.Register(ref HintTextFontStyleProperty, "HintTextFontStyle", FontStyles.Italic, FrameworkPropertyMetadataOptions.AffectsRender);
            propertyHelper = propertyHelper.Register(ref HintTextFontWeightProperty, "HintTextFontWeight", FontWeights.Normal, FrameworkPropertyMetadataOptions.AffectsRender);
            propertyHelper = propertyHelper.Register(ref HintTextOpacityProperty, "HintTextOpacity", DefaultHintTextOpacity, FrameworkPropertyMetadataOptions.AffectsRender, OnHintTextOpacityPropertyChanged);
            // Both opacity properties share one callback, because a change to either can alter the
            // value CurrentHintTextOpacity should hold.
            propertyHelper = propertyHelper.Register(ref HintTextOpacityWhenFocusedProperty, "HintTextOpacityWhenFocused", DefaultHintTextOpacityWhenFocused, FrameworkPropertyMetadataOptions.AffectsRender, OnHintTextOpacityPropertyChanged);
            propertyHelper = propertyHelper.Register(ref EnableGoButtonProperty, "EnableGoButton", false, FrameworkPropertyMetadataOptions.AffectsArrange, OnEnableGoButtonPropertyChanged);
            propertyHelper = propertyHelper.Register(ref EnableClearButtonProperty, "EnableClearButton", false, FrameworkPropertyMetadataOptions.AffectsArrange, OnEnableClearButtonPropertyChanged);
            propertyHelper = propertyHelper.Register(ref EnableLookingGlassIconProperty, "EnableLookingGlassIcon", false, FrameworkPropertyMetadataOptions.AffectsArrange, OnEnableLookingGlassIconPropertyChanged);
            propertyHelper = propertyHelper.Register(ref EnableHelpButtonProperty, "EnableHelpButton", false, FrameworkPropertyMetadataOptions.AffectsArrange, OnEnableHelpButtonPropertyChanged);
            propertyHelper = propertyHelper.Register(ref EnableFilterIconProperty, "EnableFilterIcon", false, FrameworkPropertyMetadataOptions.AffectsArrange, OnEnableFilterIconPropertyChanged);
            propertyHelper = propertyHelper.Register<object>(ref GoButtonContentProperty, "GoButtonContent", FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender);
            propertyHelper = propertyHelper.Register<object>(ref ClearButtonContentProperty, "ClearButtonContent", FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender);
            propertyHelper = propertyHelper.Register<Thickness>(ref LookingGlassMarginProperty, "LookingGlassMargin", FrameworkPropertyMetadataOptions.AffectsArrange);
            propertyHelper = propertyHelper.Register<object>(ref HelpButtonContentProperty, "HelpButtonContent", FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender);
            propertyHelper = propertyHelper.Register(ref GoButtonStyleProperty, "GoButtonStyle", (Style)null, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender);
            propertyHelper = propertyHelper.Register(ref ClearButtonStyleProperty, "ClearButtonStyle", (Style)null, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender);
            propertyHelper = propertyHelper.Register(ref HelpButtonStyleProperty, "HelpButtonStyle", (Style)null, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender);
            propertyHelper = propertyHelper.Register(ref HelpButtonLinkProperty, "HelpButtonLink", (string)null, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender);
            propertyHelper = propertyHelper.Register<VerticalAlignment>(ref VerticalHintAlignmentProperty, "VerticalHintAlignment", FrameworkPropertyMetadataOptions.AffectsArrange);
            // The returned helper is not needed after this final registration, so it is not
            // reassigned.
            propertyHelper.Register<HorizontalAlignment>(ref HorizontalHintAlignmentProperty, "HorizontalHintAlignment", FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender);

            // All four events bubble, so a parent element can handle clicks from any HintTextBox
            // inside it.
            HintTextChangedEvent = EventManager.RegisterRoutedEvent("HintTextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HintTextBox));
            GoButtonClickedEvent = EventManager.RegisterRoutedEvent("GoButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HintTextBox));
            ClearButtonClickedEvent = EventManager.RegisterRoutedEvent("ClearButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HintTextBox));
            HelpButtonClickedEvent = EventManager.RegisterRoutedEvent("HelpButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HintTextBox));

            // Makes WPF look up a default style keyed to HintTextBox instead of TextBox's, so the
            // template carrying the PART_ elements has to come from a style for this type.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(HintTextBox), new FrameworkPropertyMetadata(typeof(HintTextBox)));
            // Hooks the inherited IsReadOnly property so that toggling it re-evaluates the parts
            // that hide in read-only mode.
            OverridePropertyHelpers.OverrideMetadata(TextBoxBase.IsReadOnlyProperty, typeof(HintTextBox), new PropertyChangedCallback(OnIsReadOnlyPropertyChanged));
        }

        /// <summary>
        /// Raised after every HintText change, whether or not the hint's visibility changed.
        /// </summary>
        public event RoutedEventHandler HintTextChanged
        {
            add => AddHandler(HintTextChangedEvent, value);
            remove => RemoveHandler(HintTextChangedEvent, value);
        }

        public event RoutedEventHandler GoButtonClicked
        {
            add => AddHandler(GoButtonClickedEvent, value);
            remove => RemoveHandler(GoButtonClickedEvent, value);
        }

        /// <summary>
        /// Raised before the text is cleared; a handler that sets Handled keeps the text.
        /// </summary>
        public event RoutedEventHandler ClearButtonClicked
        {
            add => AddHandler(ClearButtonClickedEvent, value);
            remove => RemoveHandler(ClearButtonClickedEvent, value);
        }

        /// <summary>
        /// Raised before HelpButtonLink is opened; setting Handled does not stop the link from
        /// opening.
        /// </summary>
        public event RoutedEventHandler HelpButtonClicked
        {
            add => AddHandler(HelpButtonClickedEvent, value);
            remove => RemoveHandler(HelpButtonClickedEvent, value);
        }

        public VerticalAlignment VerticalHintAlignment { get => (VerticalAlignment)GetValue(VerticalHintAlignmentProperty); set => SetValue(VerticalHintAlignmentProperty, value); }
        public HorizontalAlignment HorizontalHintAlignment { get => (HorizontalAlignment)GetValue(HorizontalHintAlignmentProperty); set => SetValue(HorizontalHintAlignmentProperty, value); }
        public string HintText { get => GetValue(HintTextProperty) as string; set => SetValue(HintTextProperty, value); }

        public Color HintTextColor { get => (Color)GetValue(HintTextColorProperty); set => SetValue(HintTextColorProperty, value); }
        public FontStyle HintTextFontStyle { get => (FontStyle)GetValue(HintTextFontStyleProperty); set => SetValue(HintTextFontStyleProperty, value); }
        public FontWeight HintTextFontWeight { get => (FontWeight)GetValue(HintTextFontWeightProperty); set => SetValue(HintTextFontWeightProperty, value); }
        public double HintTextOpacity { get => (double)GetValue(HintTextOpacityProperty); set => SetValue(HintTextOpacityProperty, value); }
        public double HintTextOpacityWhenFocused { get => (double)GetValue(HintTextOpacityWhenFocusedProperty); set => SetValue(HintTextOpacityWhenFocusedProperty, value); }
        public string HelpButtonLink { get => (string)GetValue(HelpButtonLinkProperty); set => SetValue(HelpButtonLinkProperty, value); }

        public bool EnableGoButton { get => (bool)GetValue(EnableGoButtonProperty); set => SetValue(EnableGoButtonProperty, value); }
        public bool EnableClearButton { get => (bool)GetValue(EnableClearButtonProperty); set => SetValue(EnableClearButtonProperty, value); }
        public bool EnableHelpButton { get => (bool)GetValue(EnableHelpButtonProperty); set => SetValue(EnableHelpButtonProperty, value); }

        public Style GoButtonStyle { get => GetValue(GoButtonStyleProperty) as Style; set => SetValue(GoButtonStyleProperty, value); }
        public bool EnableLookingGlassIcon
        {
            get => (bool)GetValue(EnableLookingGlassIconProperty);
            set => SetValue(EnableLookingGlassIconProperty, value);
        }

        public bool EnableFilterIcon
        {
            get => (bool)GetValue(EnableFilterIconProperty);
            set => SetValue(EnableFilterIconProperty, value);
        }

        public Style HelpButtonStyle { get => GetValue(HelpButtonStyleProperty) as Style; set => SetValue(HelpButtonStyleProperty, value); }

        public object GoButtonContent { get => GetValue(GoButtonContentProperty); set => SetValue(GoButtonContentProperty, value); }
        public Style ClearButtonStyle { get => GetValue(ClearButtonStyleProperty) as Style; set => SetValue(ClearButtonStyleProperty, value); }
        public object ClearButtonContent { get => GetValue(ClearButtonContentProperty); set => SetValue(ClearButtonContentProperty, value); }
        public object HelpButtonContent { get => GetValue(HelpButtonContentProperty); set => SetValue(HelpButtonContentProperty, value); }
        public Thickness LookingGlassMargin { get => (Thickness)GetValue(LookingGlassMarginProperty); set => SetValue(LookingGlassMarginProperty, value); }

        /// <summary>
        /// True only when HintText is non-empty and Text is empty; recomputed on each text change
        /// and whenever HintText switches between empty and non-empty.
        /// </summary>
        public bool IsHintTextVisible { get => (bool)GetValue(IsHintTextVisibleProperty); private set => SetValue(__isHintTextVisiblePropertyKey, value); }

        /// <summary>
        /// Holds HintTextOpacityWhenFocused while keyboard focus is on the control or inside it,
        /// and HintTextOpacity otherwise.
        /// </summary>
        public double CurrentHintTextOpacity { get => (double)GetValue(CurrentHintTextOpacityProperty); private set => SetValue(__currentHintTextOpacityPropertyKey, value); }

        /// <summary>
        /// Coerced so that it matches HintTextColor; see OnCoerceCurrentHintTextBrushProperty.
        /// </summary>
        public Brush CurrentHintTextBrush { get => GetValue(CurrentHintTextBrushProperty) as Brush; private set => SetValue(__currentHintTextBrushPropertyKey, value); }

        private ButtonBase _goButton;
        protected ButtonBase GoButton
        {
            get => _goButton;
            // Swapping the part moves the Click subscription from the old button to the new one,
            // so a re-applied template leaves no handler on a discarded button. The equality check
            // stops the same instance from being subscribed twice, and a null value just unhooks
            // the old button.
            private set
            {
                if (value != _goButton)
                {
                    if (_goButton != null) _goButton.Click -= OnGoButtonClick;

                    _goButton = value;

                    if (_goButton != null)
                    {
                        _goButton.Click += OnGoButtonClick;
                        // A new button starts with whatever visibility its template gave it, so it
                        // is brought in line with EnableGoButton and the current text straight
                        // away.
                        UpdateGoButtonVisibility(EnableGoButton);
                    }
                }
            }
        }

        private ButtonBase _clearButton;
        protected ButtonBase ClearButton
        {
            get => _clearButton;
            // Same swap pattern as GoButton: unhook the old button, hook the new one, then set its
            // initial visibility.
            private set
            {
                if (value != _clearButton)
                {
                    if (_clearButton != null) _clearButton.Click -= OnClearButtonClick;

                    _clearButton = value;

                    if (_clearButton != null)
                    {
                        _clearButton.Click += OnClearButtonClick;
                        UpdateClearButtonVisibility(EnableClearButton);
                    }
                }
            }
        }

        private ButtonBase _helpButton;
        protected ButtonBase HelpButton
        {
            get => _helpButton;
            // Same swap pattern as GoButton, applied to the help button.
            private set
            {
                if (value != _helpButton)
                {
                    if (_helpButton != null) _helpButton.Click -= OnHelpButtonClick;

                    _helpButton = value;

                    if (_helpButton != null)
                    {
                        _helpButton.Click += OnHelpButtonClick;
                        UpdateHelpButtonVisibility(EnableHelpButton);
                    }
                }
            }
        }

        private Viewbox _lookingGlassIcon;
        protected Viewbox LookingGlassIcon
        {
            get => _lookingGlassIcon;
            // Icons have no click handling, so a new icon part only needs its visibility
            // refreshed.
            private set
            {
                if (value != _lookingGlassIcon)
                {
                    _lookingGlassIcon = value;

                    if (_lookingGlassIcon != null)
                    {
                        UpdateLookingGlassIconVisibility(EnableLookingGlassIcon);
                    }
                }
            }
        }

        private Viewbox _filterIcon;
        protected Viewbox FilterIcon
        {
            get => _filterIcon;
            // Same as LookingGlassIcon: no events to rewire, only the initial visibility.
            private set
            {
                if (value != _filterIcon)
                {
                    _filterIcon = value;

                    if (_filterIcon != null)
                    {
                        UpdateFilterIconVisibility(EnableFilterIcon);
                    }
                }
            }
        }

        /// <summary>
        /// Example: HintText "Search" with Text "" gives true; typing "a" gives false; a null or
        /// empty HintText gives false whatever the text.
        /// </summary>
        protected void UpdateIsHintTextVisible(string hintText, string text)
        {
            IsHintTextVisible = !string.IsNullOrEmpty(hintText) && string.IsNullOrEmpty(text);
        }

        private void UpdateCurrentHintTextOpacity()
        {
            // IsKeyboardFocusWithin also counts focus on a descendant such as a template button.
            // With the default values this yields 0.2 when focused and 0.4 otherwise.
            CurrentHintTextOpacity = IsKeyboardFocused || IsKeyboardFocusWithin ? HintTextOpacityWhenFocused : HintTextOpacity;
        }

        /// <summary>
        /// Each Update*Visibility method takes the Enable value as a parameter so change callbacks
        /// can pass in the new value. None of them does anything until its template part exists.
        /// </summary>
        protected void UpdateGoButtonVisibility(bool enableGoButton)
        {
            if (_goButton != null)
            {
                // The go button needs text to act on, but unlike the clear button it stays visible
                // in read-only mode.
                _goButton.Visibility = SimpleVisibleCollapsedConverter.Convert(enableGoButton && !string.IsNullOrEmpty(Text), false);
            }
        }

        protected void UpdateClearButtonVisibility(bool enableClearButton)
        {
            if (_clearButton != null)
            {
                // Hidden when there is nothing to clear or when the text cannot be edited, because
                // clearing works by setting Text.
                _clearButton.Visibility = SimpleVisibleCollapsedConverter.Convert(enableClearButton && !string.IsNullOrEmpty(Text) && !IsReadOnly, false);
            }
        }

        protected void UpdateHelpButtonVisibility(bool enableHelpButton)
        {
            if (_helpButton != null)
            {
                // Help, looking glass and filter depend only on their flag and on IsReadOnly,
                // never on the text.
                _helpButton.Visibility = SimpleVisibleCollapsedConverter.Convert(enableHelpButton && !IsReadOnly, false);
            }
        }

        protected void UpdateLookingGlassIconVisibility(bool enableLookingGlass)
        {
            if (_lookingGlassIcon != null)
            {
                _lookingGlassIcon.Visibility = SimpleVisibleCollapsedConverter.Convert(enableLookingGlass && !IsReadOnly, false);
            }
        }

        protected void UpdateFilterIconVisibility(bool enableFilterIcon)
        {
            if (_filterIcon != null)
            {
                _filterIcon.Visibility = SimpleVisibleCollapsedConverter.Convert(enableFilterIcon && !IsReadOnly, false);
            }
        }

        /// <summary>
        /// Keeps PART_HintTextBlock rendered beneath PART_ContentHost by giving it a lower z-index.
        /// </summary>
        private void SetPARTZorder()
        {
            // Does nothing unless both PART_ContentHost and the hint part are FrameworkElements,
            // and changes z-indexes only when the hint is not already below the host.
            if (GetTemplateChild("PART_ContentHost") is FrameworkElement PART_ContentHost)
            {
                if (GetTemplateChild(HintTextBlockTemplateName) is FrameworkElement PART_HintTextBlock)
                {
                    var zorder_PART_ContentHost = Panel.GetZIndex(PART_ContentHost);
                    var zorder_PART_HintTextBlock = Panel.GetZIndex(PART_HintTextBlock);
                    if (zorder_PART_HintTextBlock >= zorder_PART_ContentHost)
                    {
                        // Example: with both at 0, the hint becomes max(0, -1) = 0 and then the
                        // host, since 0 <= 0, becomes 1. With host 5 and hint 7, the hint becomes
                        // 4 and the host keeps 5. The clamp at 0 is why the host may need raising.
                        zorder_PART_HintTextBlock = Math.Max(0,
                            zorder_PART_ContentHost - 1);
                        zorder_PART_ContentHost = zorder_PART_ContentHost <= zorder_PART_HintTextBlock
                            ? zorder_PART_HintTextBlock + 1
                            : zorder_PART_ContentHost;
                        Panel.SetZIndex(PART_HintTextBlock, zorder_PART_HintTextBlock);
                        Panel.SetZIndex(PART_ContentHost, zorder_PART_ContentHost);
                    }
                }
            }
        }

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods")]
        public override void OnApplyTemplate()
        {
            // The base call comes first so the template is applied and GetTemplateChild can find
            // the parts.
            base.OnApplyTemplate();

            // Each assignment goes through the property setters above, which rewire click handlers
            // and set initial visibility; a missing or wrongly typed part yields null.
            GoButton = GetTemplateChild(GoButtonTemplateName) as ButtonBase;
            ClearButton = GetTemplateChild(ClearButtonTemplateName) as ButtonBase;
            HelpButton = GetTemplateChild(HelpButtonTemplateName) as ButtonBase;
            LookingGlassIcon = GetTemplateChild(LookingGlassIconTemplateName) as Viewbox;
            FilterIcon = GetTemplateChild(FilterIconTemplateName) as Viewbox;
            SetPARTZorder();
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            // Runs on every edit, because the hint shows only for empty text and the go and clear
            // buttons depend on whether any text is present.
            UpdateIsHintTextVisible(HintText, Text);
            UpdateGoButtonVisibility(EnableGoButton);
            UpdateClearButtonVisibility(EnableClearButton);
            UpdateHelpButtonVisibility(EnableHelpButton);
            UpdateLookingGlassIconVisibility(EnableLookingGlassIcon);
            UpdateFilterIconVisibility(EnableFilterIcon);
        }

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods")]
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);

            // Focus entering the control switches the hint to its focused opacity.
            UpdateCurrentHintTextOpacity();
        }

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods")]
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);

            // Leaving focus recomputes as well; if focus only moved to a descendant,
            // IsKeyboardFocusWithin keeps the focused opacity.
            UpdateCurrentHintTextOpacity();
        }

        protected virtual void OnGoButtonClick(object sender, RoutedEventArgs e)
        {
            // Only notifies listeners; the go button has no built-in action of its own.
            RaiseEvent(new RoutedEventArgs(GoButtonClickedEvent, this));
        }

        protected virtual void OnClearButtonClick(object sender, RoutedEventArgs e)
        {
            var args = new RoutedEventArgs(ClearButtonClickedEvent, this);

            // The finally block clears Text unless a handler marked the event handled, and it does
            // so even if a handler throws, after which the exception keeps propagating. Setting
            // Text to empty runs OnTextChanged, which recomputes the hint and hides the go and
            // clear buttons.
            try { RaiseEvent(args); }
            finally { if (!args.Handled) Text = string.Empty; }
        }

        protected virtual void OnHelpButtonClick(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(HelpButtonClickedEvent, this));

            // Surrounding whitespace is trimmed, and a null, empty or all-whitespace link opens
            // nothing.
            var link = HelpButtonLink?.Trim();

            // UseShellExecute hands the string to the operating system shell, which opens it with
            // whatever handler is registered for it, such as a browser for a web address.
            if (!string.IsNullOrEmpty(link)) Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
        }

        protected virtual void OnHintTextChanged(string oldValue, string newValue)
        {
            // Hint visibility depends on HintText only through whether it is empty, so it is
            // recomputed only when that flips. For example, "Search" to "Find" keeps the current
            // value, while "Search" to "" hides the hint.
            if (string.IsNullOrEmpty(newValue) ^ string.IsNullOrEmpty(oldValue))
                UpdateIsHintTextVisible(newValue, Text);

            RaiseEvent(new RoutedEventArgs(HintTextChangedEvent, this));
        }

        protected virtual void OnHintTextOpacityChanged(double oldValue, double newValue)
        {
            // The old and new values are not needed, because the current focus state decides which
            // of the two opacity properties applies.
            UpdateCurrentHintTextOpacity();
        }

        /// <summary>
        /// Virtual hooks for subclasses; each base version refreshes only its matching part, using
        /// the new value passed in from the change callback.
        /// </summary>
        protected virtual void OnEnableGoButtonChanged(bool value)
        {
            UpdateGoButtonVisibility(value);
        }

        protected virtual void OnEnableClearButtonChanged(bool value)
        {
            UpdateClearButtonVisibility(value);
        }

        protected virtual void OnEnableHelpButtonChanged(bool value)
        {
            UpdateHelpButtonVisibility(value);
        }

        protected virtual void OnEnableLookingGlassIconChanged(bool value)
        {
            UpdateLookingGlassIconVisibility(value);
        }

        protected virtual void OnEnableFilterIconChanged(bool value)
        {
            UpdateFilterIconVisibility(value);
        }

        protected virtual void OnIsReadOnlyChanged(bool value)
        {
            // The go button is left out here because its visibility does not depend on IsReadOnly.
            UpdateClearButtonVisibility(EnableClearButton);
            UpdateHelpButtonVisibility(EnableHelpButton);
            UpdateLookingGlassIconVisibility(EnableLookingGlassIcon);
            UpdateFilterIconVisibility(EnableFilterIcon);
        }

        /// <summary>
        /// These static callbacks forward to the instance's virtual methods, so subclasses can
        /// override the response.
        /// </summary>
        private static void OnHintTextPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((HintTextBox)obj).OnHintTextChanged(args.OldValue as string, args.NewValue as string);
        }

        /// <summary>
        /// Keeps the existing brush when its color already matches HintTextColor, returning a
        /// frozen copy if it is not frozen yet; otherwise builds a new solid brush of
        /// HintTextColor. Example: with color Black and the default Brushes.Black, the same brush
        /// is returned; after switching to Red, BrushFactory.Solid(Red) is returned.
        /// </summary>
        private static object OnCoerceCurrentHintTextBrushProperty(DependencyObject d, object baseValue)
        {
            var textColor = ((HintTextBox)d).HintTextColor;

            if (baseValue is SolidColorBrush brush && brush.Color == textColor)
                return !brush.IsFrozen ? brush.GetAsFrozen() : brush;

            return BrushFactory.Solid(textColor);
        }

        /// <summary>
        /// Coercion reruns OnCoerceCurrentHintTextBrushProperty against the current base value,
        /// which is then compared with the new HintTextColor.
        /// </summary>
        private static void OnHintTextColorPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // Force CurrentHintTextBrushProperty value coercion
            obj.CoerceValue(CurrentHintTextBrushProperty);
        }

        /// <summary>
        /// Also fires for HintTextOpacityWhenFocused, because both opacity properties register this
        /// callback.
        /// </summary>
        private static void OnHintTextOpacityPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((HintTextBox)obj).OnHintTextOpacityChanged((double)args.OldValue, (double)args.NewValue);
        }

        private static void OnEnableGoButtonPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((HintTextBox)obj).OnEnableGoButtonChanged((bool)args.NewValue);
        }

        private static void OnEnableClearButtonPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((HintTextBox)obj).OnEnableClearButtonChanged((bool)args.NewValue);
        }

        private static void OnEnableHelpButtonPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((HintTextBox)obj).OnEnableHelpButtonChanged((bool)args.NewValue);
        }

        private static void OnEnableLookingGlassIconPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((HintTextBox)obj).OnEnableLookingGlassIconChanged((bool)args.NewValue);
        }

        private static void OnEnableFilterIconPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((HintTextBox)obj).OnEnableFilterIconChanged((bool)args.NewValue);
        }

        /// <summary>
        /// Registered on the inherited IsReadOnly property through the metadata override in the
        /// static constructor.
        /// </summary>
        private static void OnIsReadOnlyPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((HintTextBox)obj).OnIsReadOnlyChanged((bool)args.NewValue);
        }
    }
}
