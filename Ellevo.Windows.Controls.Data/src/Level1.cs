/*
 * Shows live quote data for one symbol as a templated WPF control, driven by a single
 * BindableQuote that the control creates and owns. Symbol and MarketConnection values set on the
 * control are pushed into that quote. The quote's change and symbol events flow back as
 * PropertyChanged notifications, a tracked security type and a coerced UseColoredBackground flag.
 * Which fields show is held in one bit-flag dependency property that the many Is*Visible
 * properties read and write. The control also hooks two named template parts, letting the user
 * edit a caption that is stored on the quote as its user comment.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using QuadeRex;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    ///
    /// <example>
    /// To use the <see cref="Level1"/> control in XAML:
    /// <code>
    /// xmlns:mvw="clr-namespace:Ellevo.Windows.Controls.Data;assembly=Ellevo.Windows.Controls.Data"
    /// </code>
    ///
    /// The standalone version is as follows:
    /// <code>
    /// <mvw:Level1 MarketConnection="{Binding ActiveMarketConnection, Mode=OneWay}"
    ///             Symbol="{Binding SelectedSymbol}" />
    /// </code>
    ///
    /// A more complicated implementation using a <see cref="Grid"/> explicitly follows:
    /// <code>
    /// <Grid>
    ///     <Grid.RowDefinitions>
    ///         <RowDefinition Height="Auto" />
    ///         <RowDefinition Height="*" />
    ///     </Grid.RowDefinitions>
    ///
    ///     <StackPanel Orientation="Horizontal">
    ///         <TextBlock Text="{Binding ActiveMarketConnection.Name}" />
    ///         <TextBlock Text=" : "
    ///                    Visibility="{Binding ActiveMarketConnection, Converter={x:Static Converters:ObjectToVisibilityConverter.Instance}}" />
    ///         <TextBlock Text="{Binding SelectedSymbol.Name}" />
    ///     </StackPanel>
    ///
    ///     <mvw:Level1 Grid.Row="1"
    ///                 MarketConnection="{Binding ActiveMarketConnection, Mode=OneWay}"
    ///                 Symbol="{Binding SelectedSymbol}" />
    /// </Grid>
    /// </code>
    /// </example>
    /// </summary>
    public class Level1 : Control, WithSynchronizationStatus, INotifyPropertyChanged
    {
        /// <summary>
        /// Command to allow user-editing of the caption, if supported.
        /// </summary>
        public static RoutedUICommand EditCaption { get; } =
            new RoutedUICommand("Edit caption", nameof(EditCaption), typeof(Level1));

        /// <summary>
        /// The key of the PART_CaptionTextBox TemplatePart.
        /// </summary>
        public static string CaptionTextBoxPartKey { get; } = "PART_CaptionTextBox";

        /// <summary>
        /// The key of the PART_SymbolText TemplatePart.
        /// </summary>
        public static string SymbolTextBlockPartKey { get; } = "PART_SymbolText";

        /// <summary>
        /// Typed as object so each property holds one boxed double. The d suffix forces
        /// floating-point division: 7d / 6 is about 1.1667 and 2d / 3 about 0.6667, whereas integer
        /// 7 / 6 would give 1.
        /// </summary>
        public static object DefaultSymbolTextScaleFactor { get; } = 1.25;
        public static object DefaultSymbolDescriptionScaleFactor { get; } = 0.75;
        public static object DefaultTradePriceScaleFactor { get; } = 2.25;
        public static object DefaultTradeSizeScaleFactor { get; } = 7d / 6;
        public static object DefaultSideSizeScaleFactor { get; } = 2d / 3;

        /// <summary>
        /// Identifies the <see cref="Symbol"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SymbolProperty;

        /// <summary>
        /// Identifies the <see cref="MarketConnection"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MarketConnectionProperty;

        /// <summary>
        /// Identifies the <see cref="Quote"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty QuoteProperty;

        /// <summary>
        /// Identifies the <see cref="UseColoredBackground"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty UseColoredBackgroundProperty;

        /// <summary>
        /// Identifies the <see cref="FieldVisibilityToggles"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty FieldVisibilityTogglesProperty;

        /// <summary>
        /// Identifies the <see cref="IsEditingCaption"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsEditingCaptionProperty;

        /// <summary>
        /// Identifies the <see cref="IsBidAskSectionVisible"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsBidAskSectionVisibleProperty;

        /// <summary>
        /// One bit per field, so any set of fields fits in one uint and is stored in
        /// FieldVisibilityToggles. GetToggle and SetToggle test and change a single bit at a time.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "Toggle",
            Justification = "This is in fact the preferred term."), Flags]
        public enum FieldToggles : uint
        {
            Description = 1 << 0,
            LastTrade = 1 << 1,
            TradeSize = 1 << 2,
            Aggregate = 1 << 3,
            PeakAggregate = 1 << 4,
            OffPeakAggregate = 1 << 5,
            NetChange = 1 << 6,
            PercentChange = 1 << 7,
            OhlcSection = 1 << 8,
            BidAskSection = 1 << 9,
            TicksHighlighting = 1 << 10,
            /// <summary>
            /// An alias for the highest defined bit, 1 &lt;&lt; 10 = 1024, not a separate field.
            /// </summary>
            _max = TicksHighlighting
        }

        /// <summary>
        /// The default set of field toggles (Description, LastTrade, NetChange, and PercentChange).
        /// </summary>
        public const FieldToggles DefaultFieldToggles =
            FieldToggles.Description | FieldToggles.LastTrade |
            FieldToggles.NetChange | FieldToggles.PercentChange;

        /// <summary>
        /// The read-only <see cref="Quote"/> dependency property key.
        /// </summary>
        private static readonly DependencyPropertyKey __quotePropertyKey;

        /// <summary>
        /// The read-only <see cref="IsEditingCaption"/> dependency property key.
        /// </summary>
        private static readonly DependencyPropertyKey __isEditingCaptionPropertyKey;

        /// <summary>
        /// Runs once before any instance is built, so every dependency property identifier is
        /// assigned before a constructor or template touches it.
        /// </summary>
        static Level1()
        {
            // Points the default style key at this type, so the theme style declared for Level1
            // supplies the template rather than the base Control style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Level1),
                new FrameworkPropertyMetadata(typeof(Level1)));

            // The control itself is not focusable by default; keyboard focus goes to the caption
            // TextBox when editing.
            FocusableProperty.OverrideMetadata(typeof(Level1),
                new FrameworkPropertyMetadata(BooleanBoxes.FalseBox));

            // Each Register call writes its identifier through a ref argument, so every static
            // readonly field above is filled by this chain. The read-only ones also fill the
            // private key that SetValue needs.
            new PropertyHelper<Level1>()
                .Register<SymbolEntity>(ref SymbolProperty, nameof(Symbol),
                    new FrameworkPropertyMetadata
                    {
                        PropertyChangedCallback = SymbolPropertyChangedCallback,
                    }
                )
                .Register<MarketConnection>(ref MarketConnectionProperty, nameof(MarketConnection),
                    new FrameworkPropertyMetadata
                    {
                        PropertyChangedCallback = MarketConnectionPropertyChangedCallback,
                    }
                )
                .RegisterReadOnly<BindableQuote>(ref __quotePropertyKey, ref QuoteProperty, nameof(Quote))
                .RegisterReadOnly<bool>(ref __isEditingCaptionPropertyKey, ref IsEditingCaptionProperty,
                    nameof(IsEditingCaption),
                    new FrameworkPropertyMetadata(BooleanBoxes.FalseBox)
                    {
                        PropertyChangedCallback = IsEditingCaptionPropertyChangedCallback,
                    }
                )
                .Register<bool>(ref UseColoredBackgroundProperty, nameof(UseColoredBackground),
                    new FrameworkPropertyMetadata(BooleanBoxes.TrueBox)
                    {
                        CoerceValueCallback = CoerceUseColoredBackgroundCallback,
                    }
                )
                .Register<FieldToggles>(ref FieldVisibilityTogglesProperty, nameof(FieldVisibilityToggles),
                    new FrameworkPropertyMetadata(DefaultFieldToggles)
                    {
                        PropertyChangedCallback =
                            FieldVisibilityTogglesPropertyChangedCallback,
                    }
                )
                .Register<bool>(ref IsBidAskSectionVisibleProperty, nameof(IsBidAskSectionVisible),
                    new FrameworkPropertyMetadata(
                        BooleanBoxes.Box(
                            DefaultFieldToggles.HasFlag(FieldToggles.BidAskSection)
                        )
                    )
                    {
                        // The default for IsBidAskSectionVisible comes from DefaultFieldToggles,
                        // which lacks BidAskSection, so it starts false and agrees with the
                        // initial flags.
                        PropertyChangedCallback = IsBidAskSectionVisiblePropertyChangedCallback,
                    }
                )
            ;
        }

        /// <summary>
        /// The control's own settings. They are used whenever QuoteSettingsOverride is null.
        /// </summary>
        private readonly BindableQuoteSharedSettings _quoteSettings;
        /// <summary>
        /// The quote is given this proxy rather than the settings themselves, so swapping the
        /// proxy's target later redirects the quote without building a new quote.
        /// </summary>
        private readonly BindableQuoteSharedSettingsProxy _quoteSettingsProxy;

        private IBindableQuoteSharedSettings _quoteSettingsOverride = null;

        private TextBox _captionTextBox;
        private TextBlock _symbolTextBlock;
        /// <summary>
        /// Position of a left press on the symbol text, relative to that TextBlock. It is null when
        /// there is no pending click, and a mouse-up only counts as a click while it holds a value.
        /// </summary>
        private Point? _symbolTextMouseDownPoint;

        /// <summary>
        /// True only while SetSymbol is assigning a symbol already known to be resolved.
        /// OnSymbolChanged reads it during the synchronous property-changed callback to pick the
        /// quote property to set.
        /// </summary>
        private bool _settingResolved = false;

        /// <summary>
        /// Last status reported by Status that was not the enum's default value. It is cleared
        /// whenever the quote reports a symbol change.
        /// </summary>
        private SynchronizationStatus? _stickyStatus = null;
        /// <summary>
        /// Cached copy of the quote's security type. It is changed only through UpdateSecurityType
        /// so that coercion and notification stay in step.
        /// </summary>
        private string _securityType = default;

        /// <summary>
        /// Build order matters: the settings come first, then the proxy wrapping them, then the
        /// quote wrapping the proxy.
        /// </summary>
        public Level1()
        {
            _quoteSettings = new BindableQuoteSharedSettings();
            _quoteSettingsProxy = new BindableQuoteSharedSettingsProxy(_quoteSettings);

            // In the designer no quote is created, so Quote stays null there; this is why every
            // member below reads it with null checks.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                BindableQuote quote = new BindableQuote((IBindableQuoteSharedSettings)_quoteSettingsProxy);
                // Handlers are attached to the quote that is being stored, and none are ever
                // removed, since the quote lives exactly as long as the control.
                quote.PropertyChanged += OnQuotePropertyChanged;
                SetValue(__quotePropertyKey, quote);
                quote.SymbolChanged += OnQuoteSymbolChanged;
                quote.SymbolResolutionCompleted += OnQuoteSymbolResolutionCompleted;
            }

            // Added in design mode too; OnCanEditCaptionExecute reports it disabled while there is
            // no quote.
            CommandBindings.Add(new CommandBinding(EditCaption, OnEditCaptionExecuted, OnCanEditCaptionExecute));
        }

        /// <summary>
        /// Gets or sets the <see cref="Ellevo.Data.MarketConnection"/> from which <see cref="Symbol"/> stats
        /// should be obtained.
        /// </summary>
        public MarketConnection MarketConnection
        {
            // An as cast, so a value of any other type reads as null instead of throwing.
            get => GetValue(MarketConnectionProperty) as MarketConnection;
            set => SetValue(MarketConnectionProperty, value);
        }

        /// <summary>
        /// Gets or sets the <see cref="SymbolEntity"/> for which stats
        /// should be displayed.
        /// </summary>
        public SymbolEntity Symbol
        {
            get => GetValue(SymbolProperty) as SymbolEntity;
            set => SetValue(SymbolProperty, value);
        }

        /// <summary>
        /// Gets the <see cref="BindableQuote"/> representing the real-time values of <see cref="Symbol"/>.
        /// </summary>
        public BindableQuote Quote
        {
            // Null in design mode. Otherwise it is the one quote created in the constructor, since
            // only this class holds the key to write it.
            get => (BindableQuote)GetValue(QuoteProperty);
        }

        /// <summary>
        /// Reading returns the coerced value. While the quote's percent change is effectively zero
        /// this is false even if true was set, and the value set is restored once coercion is
        /// re-run with a non-zero change.
        /// </summary>
        public bool UseColoredBackground
        {
            get => (bool)GetValue(UseColoredBackgroundProperty);
            set => SetValue(UseColoredBackgroundProperty, BooleanBoxes.Box(value));
        }

        public FieldToggles FieldVisibilityToggles
        {
            get => (FieldToggles)GetValue(FieldVisibilityTogglesProperty);
            set => SetValue(FieldVisibilityTogglesProperty, value);
        }

        public bool IsEditingCaption
        {
            // Written only by this class, through the caption editing methods. Each write to true
            // or false runs OnIsEditingCaptionChanged via the registered callback.
            get => (bool)GetValue(IsEditingCaptionProperty);
            private set => SetValue(__isEditingCaptionPropertyKey, BooleanBoxes.Box(value));
        }

        public bool IsDescriptionVisible
        {
            // Every Is*Visible property follows this pattern. SetToggle writes
            // FieldVisibilityToggles, whose callback has already raised an all-properties
            // PropertyChanged before the setter raises its own name.
            get => GetToggle(FieldToggles.Description);
            set
            {
                if (SetToggle(FieldToggles.Description, value))
                {
                    OnPropertyChanged(nameof(IsDescriptionVisible));
                }
            }
        }

        public bool IsLastTradeVisible
        {
            get => GetToggle(FieldToggles.LastTrade);
            set
            {
                if (SetToggle(FieldToggles.LastTrade, value))
                {
                    OnPropertyChanged(nameof(IsLastTradeVisible));
                }
            }
        }

        public bool IsTradeSizeVisible
        {
            get => GetToggle(FieldToggles.TradeSize);
            set
            {
                if (SetToggle(FieldToggles.TradeSize, value))
                {
                    OnPropertyChanged(nameof(IsTradeSizeVisible));
                }
            }
        }

        public bool IsAggregateVisible
        {
            get => GetToggle(FieldToggles.Aggregate);
            set
            {
                if (SetToggle(FieldToggles.Aggregate, value))
                {
                    OnPropertyChanged(nameof(IsAggregateVisible));
                }
            }
        }

        public bool IsPeakAggregateVisible
        {
            get => GetToggle(FieldToggles.PeakAggregate);
            set
            {
                if (SetToggle(FieldToggles.PeakAggregate, value))
                {
                    OnPropertyChanged(nameof(IsPeakAggregateVisible));
                }
            }
        }

        public bool IsOffPeakAggregateVisible
        {
            get => GetToggle(FieldToggles.OffPeakAggregate);
            set
            {
                if (SetToggle(FieldToggles.OffPeakAggregate, value))
                {
                    OnPropertyChanged(nameof(IsOffPeakAggregateVisible));
                }
            }
        }

        /// <summary>
        /// Shares the NetChange bit with IsNetChangeVisible, so the two always read the same and
        /// setting either changes both. The all-properties notification raised by the flag change
        /// informs listeners of both.
        /// </summary>
        public bool IsChangeSectionVisible
        {
            get => GetToggle(FieldToggles.NetChange);
            set
            {
                if (SetToggle(FieldToggles.NetChange, value))
                {
                    OnPropertyChanged(nameof(IsChangeSectionVisible));
                }
            }
        }

        public bool IsNetChangeVisible
        {
            get => GetToggle(FieldToggles.NetChange);
            set
            {
                if (SetToggle(FieldToggles.NetChange, value))
                {
                    OnPropertyChanged(nameof(IsNetChangeVisible));
                }
            }
        }

        public bool IsPercentChangeVisible
        {
            get => GetToggle(FieldToggles.PercentChange);
            set
            {
                if (SetToggle(FieldToggles.PercentChange, value))
                {
                    OnPropertyChanged(nameof(IsPercentChangeVisible));
                }
            }
        }

        public bool IsOhlcSectionVisible
        {
            get => GetToggle(FieldToggles.OhlcSection);
            set
            {
                if (SetToggle(FieldToggles.OhlcSection, value))
                {
                    OnPropertyChanged(nameof(IsOhlcSectionVisible));
                }
            }
        }

        /// <summary>
        /// Unlike the other visibility properties this is a dependency property of its own, kept
        /// equal to the BidAskSection bit by the two callbacks at the end of the class.
        /// </summary>
        public bool IsBidAskSectionVisible
        {
            get => (bool)GetValue(IsBidAskSectionVisibleProperty);
            set => SetValue(IsBidAskSectionVisibleProperty, BooleanBoxes.Box(value));
        }

        public bool IsTicksHighlightingEnabled
        {
            get => GetToggle(FieldToggles.TicksHighlighting);
            set
            {
                if (SetToggle(FieldToggles.TicksHighlighting, value))
                {
                    OnPropertyChanged(nameof(IsTicksHighlightingEnabled));
                }
            }
        }

        /// <summary>
        /// These three pass through from the quote under the same names. OnQuotePropertyChanged
        /// relies on that and forwards the quote's own event args for them.
        /// </summary>
        public string SymbolName => Quote?.SymbolName;

        public string UserComment => Quote?.UserComment;
        public string Conversions => Quote?.Conversions;

        /// <summary>
        /// A user comment, when one is set, replaces the symbol text entirely. Otherwise the symbol
        /// name is shown, with conversions in brackets when there are any: name "ABC" with
        /// conversions "X" gives "ABC [X]".
        /// </summary>
        public string SymbolText
        {
            get
            {
                var quote = Quote;
                if (quote == null) { return null; }

                string value = quote.UserComment;
                if (value != null) { return value; }

                value = quote.SymbolName;
                if (value != null)
                {
                    var conversions = quote.Conversions;
                    if (string.IsNullOrEmpty(conversions)) { return value; }

                    return value + " [" + conversions + "]";
                }
                return null;
            }
        }

        /// <summary>
        /// False both when there is no quote and when the quote reports an unresolved symbol.
        /// </summary>
        public bool IsResolved => Quote?.IsResolved ?? false;

        public SynchronizationStatus Status
        {
            get
            {
                // A lifted nullable comparison: with no quote, retval is null, which differs from
                // the default value, so the sticky status is cleared to null.
                var retval = Quote?.Status;
                if (retval != default(SynchronizationStatus)) { _stickyStatus = retval; }

                // If the quote falls back to the default value after reporting another status, the
                // earlier status keeps being returned until the next symbol change. With nothing
                // known at all, Synchronizing is returned.
                return _stickyStatus ?? retval ?? SynchronizationStatus.Synchronizing;
            }
        }

        public string ErrorMessage => Quote?.ErrorMessage;

        public string SecurityType
        {
            get => _securityType;
            private set
            {
                // An ordinal comparison where null equals null, so an unchanged value neither
                // re-coerces nor notifies.
                if (!string.Equals(value, _securityType))
                {
                    _securityType = value;
                    // Re-coerced here because the security type changes together with the quote's
                    // data, which coercion inspects.
                    CoerceValue(UseColoredBackgroundProperty);
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SecurityType)));
                }
            }
        }

        /// <summary>
        /// Always the proxy, so callers see the same object even when the override changes.
        /// </summary>
        public IBindableQuoteSharedSettings QuoteSettings => _quoteSettingsProxy;

        /// <summary>
        /// Gets or sets the settings that <see cref="QuoteSettings"/> forwards to.
        /// When null, the control's own settings are used.
        /// </summary>
        public IBindableQuoteSharedSettings QuoteSettingsOverride
        {
            get => _quoteSettingsOverride;
            set
            {
                if (value != _quoteSettingsOverride)
                {
                    _quoteSettingsOverride = value;
                    // Null reverts the proxy to the control's own settings. The quote keeps its
                    // reference to the proxy, so it picks up the new target.
                    _quoteSettingsProxy.Real = _quoteSettingsOverride ?? _quoteSettings;
                }
            }
        }

        /// <summary>
        /// Handlers are removed from the old box before the new box is stored, so a box never
        /// receives them twice and a replaced box stops reacting. Null is accepted and leaves no
        /// box hooked.
        /// </summary>
        private void SetCaptionTextBox(TextBox value)
        {
            if (value != _captionTextBox)
            {
                if (_captionTextBox != null)
                {
                    _captionTextBox.LostKeyboardFocus -= OnCaptionTextBoxLostKeyboardFocus;
                    _captionTextBox.KeyDown -= OnCaptionTextBoxKeyDown;
                }
                _captionTextBox = value;
                if (_captionTextBox != null)
                {
                    _captionTextBox.KeyDown += OnCaptionTextBoxKeyDown;
                    _captionTextBox.LostKeyboardFocus += OnCaptionTextBoxLostKeyboardFocus;
                }
            }
        }

        private void SetSymbolTextBlock(TextBlock value)
        {
            if (value != _symbolTextBlock)
            {
                if (_symbolTextBlock != null)
                {
                    _symbolTextBlock.LostMouseCapture -= OnSymbolTextBlockLostMouseCapture;
                    _symbolTextBlock.MouseDown -= OnSymbolTextBlockMouseDown;
                    _symbolTextBlock.MouseUp -= OnSymbolTextBlockMouseUp;
                }
                _symbolTextBlock = value;
                // Any pending press belonged to the old block, so it is discarded along with it.
                _symbolTextMouseDownPoint = null;
                if (_symbolTextBlock != null)
                {
                    _symbolTextBlock.MouseUp += OnSymbolTextBlockMouseUp;
                    _symbolTextBlock.MouseDown += OnSymbolTextBlockMouseDown;
                    _symbolTextBlock.LostMouseCapture += OnSymbolTextBlockLostMouseCapture;
                }
            }
        }

        /// <summary>
        /// Null when there is no quote or the quote has no value. OnCoerceUseColoredBackground
        /// treats null as "no reason to override".
        /// </summary>
        public double? PercentChangeValue => Quote?.PercentChangeValue;

        public delegate void SymbolChangedEventHandler(object sender, SymbolEntity oldSymbol, SymbolEntity newSymbol,
            bool isResolved);
        /// <summary>
        /// Raised from the quote's symbol change, after the control has reset its own
        /// symbol-dependent state.
        /// </summary>
        public event SymbolChangedEventHandler SymbolChanged;

        /// <summary>
        /// The three-argument overload is driven by the quote. The two-argument overload further
        /// down is driven by the Symbol dependency property.
        /// </summary>
        protected virtual void OnSymbolChanged(SymbolEntity oldSymbol, SymbolEntity newSymbol, bool isResolved)
        {
            // A status remembered for the previous symbol must not be reported for the new one.
            _stickyStatus = null;

            UpdateSecurityType();

            // Coercion depends on the quote's percent change, which belongs to the new symbol now.
            CoerceValue(UseColoredBackgroundProperty);

            SymbolChanged?.Invoke(this, oldSymbol, newSymbol, isResolved);
        }

        public delegate void SymbolResolvedEventHandler(object sender, SymbolEntity originalSymbol,
            SymbolEntity resolvedSymbol, bool isValid);
        /// <summary>
        /// Raised for every completed resolution, valid or not, after the control has possibly
        /// adopted the resolved symbol.
        /// </summary>
        public event SymbolResolvedEventHandler SymbolResolved;

        protected virtual void OnSymbolResolved(SymbolEntity originalSymbol, SymbolEntity resolvedSymbol, bool isValid)
        {
            SymbolResolved?.Invoke(this, originalSymbol, resolvedSymbol, isValid);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="args">The args, which default to "all properties have changed" if unspecified.</param>

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args = null)
        {
            // A null argument becomes the helper's all-properties args, telling bindings to
            // re-read every property.
            PropertyChanged?.Invoke(this, args ?? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">Specifies the property that changed.</param>

        protected virtual void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Editing is possible only when the quote's input symbol is a ParametrizedSymbolEntity and
        /// the template supplied a caption box. The box is prefilled with the current comment, or
        /// an empty string, and fully selected. The return value is the new IsEditingCaption value,
        /// and setting it to true also schedules the focus move.
        /// </summary>
        public bool StartCaptionEdit()
        {
            var quote = Quote;
            if (quote?.InputSymbol is ParametrizedSymbolEntity && _captionTextBox != null)
            {
                _captionTextBox.Text = quote.UserComment ?? string.Empty;
                _captionTextBox.SelectAll();
                return IsEditingCaption = true;
            }
            // Setting false here also ends any edit already in progress when a new one cannot
            // start.
            return IsEditingCaption = false;
        }

        public void CancelCaptionEdit()
        {
            // Clearing the flag first means the focus-moving callback never sees a true value
            // during the cancel.
            IsEditingCaption = false;

            if (_captionTextBox != null) { _captionTextBox.Text = null; }
        }

        /// <summary>
        /// Returns true only when the text was stored as the quote's user comment. The finally
        /// block ends editing whether the write succeeded, was skipped because the quote or text
        /// was null, or threw.
        /// </summary>
        protected bool CommitCaptionEdit()
        {
            if (IsEditingCaption)
            {
                try
                {
                    var quote = Quote;
                    var captionText = _captionTextBox?.Text;
                    if (quote != null && captionText != null)
                    {
                        quote.UserComment = captionText;
                        return true;
                    }
                }
                finally
                {
                    IsEditingCaption = false;
                }
            }
            return false;
        }

        public void SetSymbol(SymbolEntity symbol, bool isResolved)
        {
            // When the symbol is known to be resolved already, it is handed to the quote
            // as its resolved input symbol rather than as a symbol still to be resolved.
            if (isResolved)
            {
                // The finally resets the flag even if the Symbol assignment throws, so a later
                // plain assignment is not mistaken for a resolved one. If the symbol equals the
                // current value, no change callback runs and the flag has no effect.
                try
                {
                    _settingResolved = true;
                    Symbol = symbol;
                }
                finally
                {
                    _settingResolved = false;
                }
            }
            else
            {
                Symbol = symbol;
            }
        }

        protected void OnSymbolTextChanged()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(SymbolText)));
        }

        /// <summary>
        /// Parts from the previous template are released before the base call, then looked up by
        /// name in the new template. A missing part, or one of the wrong type, becomes null and
        /// leaves its feature inactive.
        /// </summary>
        public override void OnApplyTemplate()
        {
            SetSymbolTextBlock(null);
            SetCaptionTextBox(null);

            base.OnApplyTemplate();

            SetCaptionTextBox(GetTemplateChild(CaptionTextBoxPartKey) as TextBox);
            SetSymbolTextBlock(GetTemplateChild(SymbolTextBlockPartKey) as TextBlock);
        }

        /// <summary>
        /// Any press inside the control ends caption editing without saving. A left press on the
        /// symbol text is already marked handled by its own handler, so this class handler does not
        /// run for that press.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            CancelCaptionEdit();
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            // Walks from the original source up through visual parents, bounded by this control,
            // and matches the symbol part by its element Name.
            var textBlock = e.OriginalSourceOrVisualParent<TextBlock>(this);
            if (textBlock?.Name == SymbolTextBlockPartKey)
            {
                e.Handled = true;
                StartCaptionEdit();
            }
        }

        protected virtual void OnMarketConnectionChanged(MarketConnection oldValue, MarketConnection newValue)
        {
            var quote = Quote;
            // The old value is not needed; the quote only takes the new connection. A null
            // connection is passed on as null.
            if (quote != null) { quote.Connection = newValue; }
        }


        protected virtual void OnSymbolChanged(SymbolEntity oldValue, SymbolEntity newValue)
        {
            var quote = Quote;
            if (quote != null)
            {
                // Assigning ResolvedInputSymbol hands the quote a symbol that needs no resolution.
                // InputSymbol is the ordinary path.
                if (_settingResolved) { quote.ResolvedInputSymbol = newValue; }
                else
                {
                    quote.InputSymbol = newValue;
                }
            }

            // Raised even when there is no quote, so bindings to SymbolText re-read it; without a
            // quote it reads null.
            OnSymbolTextChanged();
        }

        protected virtual void OnIsEditingCaptionChanged(bool newValue)
        {
            if (newValue && _captionTextBox != null)
            {
                // Deferred at DataBind priority so that bindings reacting to the flag get to run
                // first. Focus is moved only if the box is visible by the time the callback runs.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_captionTextBox?.IsVisible ?? false) { _captionTextBox.Focus(); }
                }), System.Windows.Threading.DispatcherPriority.DataBind);
            }
        }

        /// <summary>
        /// Coercion forces a plain background when the percent change is present and equal to zero
        /// within EpsilonCompare's tolerance. For example, 0.0 yields false, while 1.5 or a missing
        /// value returns the value that was set.
        /// </summary>
        private object OnCoerceUseColoredBackground(object baseValue)
        {
            var percentChangeValue = Quote?.PercentChangeValue;
            if (percentChangeValue.HasValue && EpsilonCompare.Equals(percentChangeValue.Value, 0D))
            {
                return BooleanBoxes.FalseBox;
            }
            return baseValue;
        }

        private void OnFieldVisibilityTogglesChanged(FieldToggles oldValue, FieldToggles newValue)
        {
            // XOR isolates the bits that changed; only a change in the BidAskSection bit is copied
            // to the separate property. Copying it back runs SetToggle, which finds the bit
            // already matching and stops there, so the two callbacks never loop.
            if (((oldValue ^ newValue) & FieldToggles.BidAskSection) != 0)
            {
                IsBidAskSectionVisible = newValue.HasFlag(FieldToggles.BidAskSection);
            }
            // Raises an all-properties notification, because every Is*Visible property derives
            // from these flags.
            OnPropertyChanged();
        }

        private void OnIsBidAskSectionVisibleChanged(bool newValue)
        {
            // Writes the bit so the flags follow the property. The flag callback then sets this
            // property to the value it already has, which raises no further change.
            SetToggle(FieldToggles.BidAskSection, newValue);
        }

        private void OnQuoteSymbolChanged(BindableQuote sender, SymbolEntity oldSymbol, SymbolEntity newSymbol,
            bool isResolved)
        {
            OnSymbolChanged(oldSymbol, newSymbol, isResolved);
        }

        private void OnQuoteSymbolResolutionCompleted(BindableQuote sender, SymbolEntity originalSymbol,
            SymbolEntity resolvedSymbol, bool isValid)
        {
            // A resolved symbol is adopted only when resolution succeeded, the control still holds
            // the symbol that was resolved (it was not changed in the meantime), and resolution
            // produced a different entity. Assigning Symbol passes it to the quote through the
            // usual property callback.
            if (isValid && Symbol == originalSymbol && originalSymbol != resolvedSymbol)
            {
                Symbol = resolvedSymbol;
            }

            OnSymbolResolved(originalSymbol, resolvedSymbol, isValid);
        }

        private void OnQuotePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // For a change to everything, the security type is updated silently because the
            // coercion and the all-properties notification that follow cover it.
            if (e.IsAllPropertiesArgs(allowEmptyPropertyName: false))
            {
                UpdateSecurityType(false);
                CoerceValue(UseColoredBackgroundProperty);
                OnPropertyChanged();
            }
            else if (e.MatchesWithAny(nameof(SymbolName), nameof(UserComment), nameof(Conversions)))
            {
                // These names match the control's own pass-through properties, so the quote's args
                // are forwarded unchanged after SymbolText is refreshed.
                OnSymbolTextChanged();
                OnPropertyChanged(e);
            }
            else if (e.MatchesWith(Fields.SecurityType.Name))
            {
                UpdateSecurityType();
            }
            else if (e.MatchesWith(Ellevo.Data.TorriRix.SpecialFields.Legacy.PercentChange.Name))
            {
                // Percent change feeds only the background coercion; no notification is raised for
                // PercentChangeValue here.
                CoerceValue(UseColoredBackgroundProperty);
            }
            else if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e)
                || WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs.MatchesWith(e))
            {
                OnPropertyChanged(e);
            }
        }

        private void OnCanEditCaptionExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            // Enabled only for a parametrized input symbol and disabled with no quote. It does not
            // check for the caption box, so executing can still start no edit.
            e.CanExecute = Quote?.InputSymbol is ParametrizedSymbolEntity;
        }

        private void OnEditCaptionExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            StartCaptionEdit();
        }

        private void OnCaptionTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox captionTextBox && captionTextBox == _captionTextBox)
            {
                // Escape works in two stages. If the text differs from the stored comment it is
                // first reverted and reselected, and a second Escape then cancels editing.
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    var userComment = Quote?.UserComment ?? string.Empty;
                    if (string.Equals(userComment, captionTextBox.Text)) { CancelCaptionEdit(); }
                    else
                    {
                        captionTextBox.Text = userComment;
                        captionTextBox.SelectAll();
                    }
                }
                else if (e.Key == Key.Enter)
                {
                    // Enter is marked handled only when the comment was actually written. Editing
                    // ends either way, because CommitCaptionEdit clears the flag in its finally
                    // block.
                    e.Handled = CommitCaptionEdit();
                }
            }
            else
            {
                ((UIElement)sender).KeyDown -= OnCaptionTextBoxKeyDown;
            }
        }

        /// <summary>
        /// Leaving the box without pressing Enter discards the edit.
        /// </summary>
        private void OnCaptionTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox captionTextBox && captionTextBox == _captionTextBox)
            {
                e.Handled = true;
                CancelCaptionEdit();
            }
            else
            {
                ((UIElement)sender).LostKeyboardFocus -= OnCaptionTextBoxLostKeyboardFocus;
            }
        }

        /// <summary>
        /// Only a left press records a position. Any other button clears a pending press, so a
        /// press-release pair counts only when both are left-button.
        /// </summary>
        private void OnSymbolTextBlockMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBlock symbolTextBlock && symbolTextBlock == _symbolTextBlock)
            {
                _symbolTextMouseDownPoint = null;
                if (e.ChangedButton == MouseButton.Left)
                {
                    e.Handled = true;
                    _symbolTextMouseDownPoint = e.GetPosition(symbolTextBlock);
                }
            }
            else
            {
                ((UIElement)sender).MouseDown -= OnSymbolTextBlockMouseDown;
            }
        }

        private void OnSymbolTextBlockMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBlock symbolTextBlock && symbolTextBlock == _symbolTextBlock)
            {
                // A release counts as a click only if a left press was recorded on this block and
                // the pointer moved less than the drag threshold. A drag therefore never opens the
                // editor.
                if (e.ChangedButton == MouseButton.Left && _symbolTextMouseDownPoint.HasValue)
                {
                    var position = e.GetPosition(symbolTextBlock);
                    if (!DragSourceHelper.IsMouseMovementOverDragThreshold(_symbolTextMouseDownPoint.Value, position))
                    {
                        e.Handled = true;
                        _symbolTextMouseDownPoint = null;
                        StartCaptionEdit();
                    }
                }
            }
            else
            {
                ((UIElement)sender).MouseUp -= OnSymbolTextBlockMouseUp;
            }
        }

        /// <summary>
        /// Losing capture, for example to another element, abandons the pending click so a later
        /// release cannot start an edit.
        /// </summary>
        private void OnSymbolTextBlockLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (sender is TextBlock symbolTextBlock && symbolTextBlock == _symbolTextBlock)
            {
                _symbolTextMouseDownPoint = null;
            }
            else
            {
                ((UIElement)sender).LostMouseCapture -= OnSymbolTextBlockLostMouseCapture;
            }
        }

        /// <summary>
        /// Returns whether the bit changed, so callers raise their own notification only on a real
        /// change. For example, the default flags 195 with TradeSize (4) set to true become 199;
        /// setting it again returns false.
        /// </summary>
        private bool SetToggle(FieldToggles toggle, bool state)
        {
            var value = FieldVisibilityToggles;
            if (state != value.HasFlag(toggle))
            {
                FieldVisibilityToggles = state ? value | toggle : value & ~toggle;
                return true;
            }
            return false;
        }

        private bool GetToggle(FieldToggles toggle)
        {
            // True only when every bit of the mask is set. For the single-bit masks used here this
            // equals HasFlag.
            return toggle == (FieldVisibilityToggles & toggle);
        }

        /// <summary>
        /// With notification allowed, the value goes through SecurityType, which re-coerces and
        /// raises on a change. Without it, the field is written directly and the caller is
        /// responsible for both.
        /// </summary>
        private void UpdateSecurityType(bool allowNotification = true)
        {
            if (allowNotification) { SecurityType = Quote?.SecurityType; }
            else
            {
                _securityType = Quote?.SecurityType;
            }
        }

        #region Dependency Property wiring

        /// <summary>
        /// Dependency property callbacks are static; each one casts to Level1 and forwards to the
        /// instance method.
        /// </summary>
        private static void SymbolPropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ((Level1)obj).OnSymbolChanged(e.OldValue as SymbolEntity, e.NewValue as SymbolEntity);
        }

        private static void MarketConnectionPropertyChangedCallback(DependencyObject obj,
            DependencyPropertyChangedEventArgs e)
        {
            ((Level1)obj).OnMarketConnectionChanged(e.OldValue as MarketConnection, e.NewValue as MarketConnection);
        }

        private static void IsEditingCaptionPropertyChangedCallback(DependencyObject obj,
            DependencyPropertyChangedEventArgs e)
        {
            ((Level1)obj).OnIsEditingCaptionChanged((bool)e.NewValue);
        }

        private static object CoerceUseColoredBackgroundCallback(DependencyObject d, object baseValue)
        {
            return ((Level1)d).OnCoerceUseColoredBackground(baseValue);
        }

        private static void FieldVisibilityTogglesPropertyChangedCallback(DependencyObject obj,
            DependencyPropertyChangedEventArgs args)
        {
            var oldValue = (FieldToggles)args.OldValue;
            var newValue = (FieldToggles)args.NewValue;
            // An unchanged value is ignored, so OnFieldVisibilityTogglesChanged only ever sees a
            // real difference.
            if (newValue != oldValue)
            {
                ((Level1)obj).OnFieldVisibilityTogglesChanged(oldValue, newValue);
            }
        }

        private static void IsBidAskSectionVisiblePropertyChangedCallback(DependencyObject obj,
            DependencyPropertyChangedEventArgs args)
        {
            var newValue = (bool)args.NewValue;
            // Same guard for the bid/ask flag. It helps end the two-way sync with
            // FieldVisibilityToggles after one round.
            if (newValue != (bool)args.OldValue)
            {
                ((Level1)obj).OnIsBidAskSectionVisibleChanged(newValue);
            }
        }

        #endregion
    }
}
