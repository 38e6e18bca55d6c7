/*
 * Supplies the option lists, XML serialization, display converter and WPF controls used to edit
 * and show prices. PriceUpDown keeps a double Value that is clamped to MinPrice/MaxPrice and
 * snapped to an Increment, which is derived from PriceFormat, FormatType and
 * EffectivePriceFormatOverride. Text travels through the FormattedPrice property, which is bound
 * two-way to the templated UpDownTextBox. UpdateTextBox writes Value out as text and guards itself
 * with a flag, while OnTextChanged parses edited text back into Value. The text box is wired up
 * only once OnApplyTemplate finds the named template part, so the editing path stays idle until
 * the template is applied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    #region PriceFormatTypes

    /// <summary>
    /// Display lists for PriceFormatType pickers: Values pairs each member with a display name and
    /// description, and PriceFormatTypeValues holds the same three members, bare and in the same
    /// order.
    /// </summary>
    public static class PriceFormatTypes
    {
        public const PriceFormatType Default = PriceFormatType.Default;

        public static System.Collections.ObjectModel.ReadOnlyCollection<QuadeRex.Reflection.NamedValue<PriceFormatType>> Values { get; } =
            new System.Collections.ObjectModel.ReadOnlyCollection<QuadeRex.Reflection.NamedValue<PriceFormatType>>(
                                new QuadeRex.Reflection.NamedValue<PriceFormatType>[]
                                {
                                    new QuadeRex.Reflection.NamedValue<PriceFormatType>(
                                                                    PriceFormatType.Default,
                                                                    "Default",
                                                                    description: "Use automatic best fit formatting."),
                                    new QuadeRex.Reflection.NamedValue<PriceFormatType>(
                                                                    PriceFormatType.ForceDecimal,
                                                                    "Force decimal",
                                                                    description: "Use decimal formatting for all prices."),
                                    new QuadeRex.Reflection.NamedValue<PriceFormatType>(
                                                                    PriceFormatType.ForceFractions,
                                                                    "Force fractions",
                                                                    description: "Use fractions for fractional prices.")
                                });

        public static System.Collections.ObjectModel.ReadOnlyCollection<PriceFormatType> PriceFormatTypeValues { get; } =
                        new System.Collections.ObjectModel.ReadOnlyCollection<PriceFormatType>(
                                        new PriceFormatType[]
                                        {
                                            PriceFormatType.Default,
                                            PriceFormatType.ForceDecimal,
                                            PriceFormatType.ForceFractions
                                        });
    }

    #endregion

    #region

    /// <summary>
    /// Decimal-place format strings for overriding price display. In both Values and
    /// ValuesWithSeparators, index 0 means "no override" (null) and index i holds the format with i
    /// - 1 decimals, so the two lists can be indexed in parallel.
    /// </summary>
    public static class PriceFormatOverrides
    {
        /// <summary>
        /// Defines the maximum number of decimal places allowed.
        /// </summary>
        public const int MaxDecimalPlaces = 12;

        /// <summary>
        /// Maps a format string to an index into Values/ValuesWithSeparators. Null or empty gives
        /// 0. A leading 'N' gives the following number plus one, and a bare "N" gives 1, so "N3"
        /// gives 4. Any other string is looked up in Values by exact ordinal match, so "0.00" gives
        /// 3.
        /// </summary>
        public static int? TryGetIndexOfFormat(string format)
        {
            if (string.IsNullOrEmpty(format))
            {
                return 0;
            }
            else
            {
                // The trimmed copy is used only for the 'N' test; the Values loop below compares
                // the untrimmed string.
                var f = format.Trim();
                if (f[0] == 'N')
                {
                    if (f.Length == 1)
                    {
                        return 1;
                    }
                    else
                    {
                        // The number after 'N' is used as it stands, so "N20" gives 21, which lies
                        // past the end of both lists.
                        if (int.TryParse(f.Substring(1), out var idx))
                        {
                            return idx + 1;
                        }
                    }
                }
                else
                {
                    // Starts at 1 because entry 0 holds null, which a non-empty string can never
                    // equal.
                    for (int i = 1; i < Values.Count; i++)
                    {
                        if (string.Equals(Values[i].Value, format))
                        {
                            return i;
                        }
                    }
                }
            }
            // Reached for an 'N' followed by a non-integer (such as "Nx") and for a string not
            // found in Values (such as "#.##").
            return null;
        }

        /// <summary>
        /// Throwing form of TryGetIndexOfFormat, for callers that treat an unrecognized override as
        /// an argument error.
        /// </summary>
        public static int IndexOfFormat(string format)
        {
            var idx = TryGetIndexOfFormat(format);
            if (idx == null)
            {
                // The helper is declared to return int only so it can sit in a return expression;
                // it always throws.
                return ThrowArgumentException($"Unable to recognize format override - {format}.", format);
            }
            return idx.Value;
        }

        static private int ThrowArgumentException(string errMessage, string paramName)
        {
            throw new ArgumentException(errMessage, paramName);
        }

        /// <summary>
        /// Each Value is a .NET custom numeric format string, and its display name is a sample
        /// showing how many digits that format keeps. The null entry at index 0 is shown as
        /// "Default".
        /// </summary>
        public static System.Collections.ObjectModel.ReadOnlyCollection<QuadeRex.Reflection.NamedValue<string>> Values { get; } =
                        new System.Collections.ObjectModel.ReadOnlyCollection<QuadeRex.Reflection.NamedValue<string>>(
                                        new QuadeRex.Reflection.NamedValue<string>[]
                                        {
                                            new QuadeRex.Reflection.NamedValue<string>(null, "Default"),
                                            new QuadeRex.Reflection.NamedValue<string>("0", "0"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.0", "0.1"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.00", "0.12"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.000", "0.123"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.0000", "0.1234"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.00000", "0.12345"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.000000", "0.123456"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.0000000", "0.1234567"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.00000000", "0.12345678"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.000000000", "0.123456789"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.0000000000", "0.1234567890"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.00000000000", "0.12345678901"),
                                            new QuadeRex.Reflection.NamedValue<string>("0.000000000000", "0.123456789012"),
                                        });
        
        /// <summary>
        /// Same indices as Values, but with the standard "N" formats, which also add group
        /// separators; index 0 stays null.
        /// </summary>
        public static string[] ValuesWithSeparators { get; } = new string[]
        {

            null, "N0", "N1", "N2", "N3", "N4", "N5", "N6", "N7", "N8", "N9", "N10",
            "N11", "N12",
        };
    }

    #endregion
    #region PriceFormatSerialization

    /// <summary>
    /// Stores a PriceFormatType in XML as a "PriceFormat" element that carries a "FormatType"
    /// attribute.
    /// </summary>
    public static class PriceFormatSerialization
    {
        public const string Tag = "PriceFormat";
        private const string __formatTypeAttribute = "FormatType";

        public static System.Xml.Linq.XElement Serialize(this PriceFormatType priceFormat)
        {
            // Default produces no element, so callers can leave the element out of the document
            // when nothing differs from the default.
            if (priceFormat == PriceFormatType.Default)
            {
                return null;
            }
            return new System.Xml.Linq.XElement(Tag)
                            .AddAttribute(__formatTypeAttribute, priceFormat);
        }

        /// <summary>
        /// Reads back the attribute written by Serialize, using the same attribute name.
        /// </summary>
        public static PriceFormatType? TryDeserialize(System.Xml.Linq.XElement element)
        {
            return element.GetAttributeAsEnum<PriceFormatType>(__formatTypeAttribute);
        }
    }

    #endregion

    #region PriceSelections

    /// <summary>
    /// Display list for choosing which aggregated price (average or last) to show.
    /// </summary>
    public static class PriceSelections
    {

        public static System.Collections.ObjectModel.ReadOnlyCollection<QuadeRex.Reflection.NamedValue<Ellevo.Data.AggregatedPriceSelection>> Values { get; }
                        = new System.Collections.ObjectModel.ReadOnlyCollection<QuadeRex.Reflection.NamedValue<Ellevo.Data.AggregatedPriceSelection>>(
                                                        new QuadeRex.Reflection.NamedValue<Ellevo.Data.AggregatedPriceSelection>[]
                                                        {
                                                            new QuadeRex.Reflection.NamedValue<Ellevo.Data.AggregatedPriceSelection>(
                                                                                                    Ellevo.Data.AggregatedPriceSelection.Average,
                                                                                                    "Average Price"),
                                                            new QuadeRex.Reflection.NamedValue<Ellevo.Data.AggregatedPriceSelection>(
                                                                                                    Ellevo.Data.AggregatedPriceSelection.Last,
                                                                                                    "Last Price"),
                                                        });
    }

    #endregion

    #region PriceFormatOverridesConverter : IValueConverter

    /// <summary>
    /// One-way converter that turns an override format string into its display name from
    /// PriceFormatOverrides.Values. For example, null becomes "Default" and "0.00" becomes "0.12".
    /// "N2" is not in that list, so it gets no name.
    /// </summary>
    public class PriceFormatOverridesConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Shared stateless instance, so XAML can refer to it without creating its own.
        /// </summary>
        public static System.Windows.Data.IValueConverter Default
        {
            get;
        } = new PriceFormatOverridesConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null is allowed through because the "Default" entry's value is null; any non-string
            // value skips the lookup.
            if (value == null || value is string)
            {
                string f = value as string;
                foreach (var t in PriceFormatOverrides.Values)
                {
                    if (string.Equals(f, t.Value))
                    {
                        return t.DisplayName;
                    }
                }
            }
            // UnsetValue tells the WPF binding engine that no value was produced, so the binding
            // falls back to its fallback or default value.
            return DependencyProperty.UnsetValue;
        }
        /// <summary>
        /// Implemented explicitly and always throws, so the converter works only in one-way
        /// bindings.
        /// </summary>
        object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }

    #endregion

    #region PriceUpDown : Control

    /// <summary>
    /// Represents the base class to allow user to adjust a price in fraction, decimal or other numeric prices.
    /// </summary>
    [TemplatePart(Name = UpDownTextBoxPartName, Type = typeof(LongUpDown))]
    public class PriceUpDown : System.Windows.Controls.Control
    {
        #region Dependency properties

        /// <summary>
        /// Name of the template part that must be an UpDownTextBox; if it is missing or of another
        /// type, the control has no editor, and the increment, decrement and text paths never run.
        /// </summary>
        private const string UpDownTextBoxPartName = "PART_UpDownTextBox";

        public static readonly DependencyPropertyKey HasValidationErrorPropertyKey;
        public static readonly DependencyProperty PriceFormatProperty;
        public static readonly DependencyProperty PriceFormatTypeProperty;
        public static readonly DependencyProperty EffectivePriceFormatOverrideProperty;
        public static readonly DependencyProperty ValueProperty;
        public static readonly DependencyProperty FormattedPriceProperty;
        public static readonly DependencyProperty HasValidationErrorProperty;
        public static readonly DependencyProperty MinPriceProperty;
        public static readonly DependencyProperty MaxPriceProperty;
        public static readonly RoutedEvent ValueChangedEvent;
        protected static readonly DependencyPropertyKey IsEditingPropertyKey;
        protected static readonly DependencyPropertyKey IncrementPropertyKey;
        protected static readonly DependencyProperty IsEditingProperty;
        protected static readonly DependencyProperty IncrementProperty;

        #endregion

        #region public event RoutedPropertyChangedEventHandler<double> ValueChanged

        /// <summary>
        /// Bubbling routed event raised by OnValueChanged after every change to Value, carrying the
        /// old and new values.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Registers the default style key and every dependency property and the routed event, once
        /// for the type.
        /// </summary>
        static PriceUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PriceUpDown), 
                new FrameworkPropertyMetadata(typeof(PriceUpDown)));

            // Value defaults to 0 and binds two-way by default, and every value passes through
            // OnCoerceValue. MinPrice and MaxPrice coerce against each other and re-coerce Value
            // when they change. Increment is read-only, and its change handler re-coerces Value.
            // The format type is registered under the name FormatType, which is the name XAML
            // uses.
            new Ellevo.Presentation.PropertyHelper<PriceUpDown>()
                .Register<double>(ref ValueProperty, nameof(Value),
                        new FrameworkPropertyMetadata(
                                        0d,
                                        FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, 
                                        OnValueChanged,
                                        OnCoerceValue))
                .RegisterReadOnly<double?>(ref IncrementPropertyKey, ref IncrementProperty, nameof(Increment), default(double?), FrameworkPropertyMetadataOptions.None, OnIncrementChanged)
                .Register<double?>(ref MinPriceProperty, nameof(MinPrice),
                            new FrameworkPropertyMetadata(
                                            OnMinPriceChanged,
                                            OnCoerceMinPrice))
                .Register<double?>(ref MaxPriceProperty, nameof(MaxPrice),
                            new FrameworkPropertyMetadata(
                                            OnMaxPriceChanged,
                                            OnCoerceMaxPrice))
                .Register<string>(ref FormattedPriceProperty, nameof(FormattedPrice))

                .Register<Ellevo.Data.LivePriceFormat>(ref PriceFormatProperty, nameof(PriceFormat),
                            new FrameworkPropertyMetadata(OnPriceFormatChanged))
                .Register<Ellevo.Data.PriceFormatType>(ref PriceFormatTypeProperty, nameof(FormatType),
                            new FrameworkPropertyMetadata(OnPriceFormatTypeChanged))
                .Register<string>(ref EffectivePriceFormatOverrideProperty, nameof(EffectivePriceFormatOverride),
                            new FrameworkPropertyMetadata(
                                            OnEffectivePriceFormatOverride))
                .RegisterReadOnly<bool>(ref IsEditingPropertyKey, nameof(IsEditing))
                .RegisterReadOnly<bool>(ref HasValidationErrorPropertyKey, ref HasValidationErrorProperty, nameof(HasValidationError));

            // The IsEditing registration fills in only the key, so the read-only property is taken
            // from it here; Increment and HasValidationError receive both through their overloads.
            IsEditingProperty = IsEditingPropertyKey.DependencyProperty;
            // Bubble routing lets a container handle ValueChanged for several price editors in one
            // place.
            ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble,
                                typeof(RoutedPropertyChangedEventHandler<double>), typeof(PriceUpDown));
        }

        #endregion
        #region Value

        /// <summary>
        /// Always holds the coerced value: first clamped to MinPrice/MaxPrice, then snapped to
        /// Increment when a price format is set.
        /// </summary>
        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        #endregion
        #region MinPrice

        /// <summary>
        /// Null means no lower bound, because a lifted comparison against a null double? is false.
        /// </summary>
        public double? MinPrice
        {
            get => (double?)GetValue(MinPriceProperty);
            set => SetValue(MinPriceProperty, value);
        }
        #endregion
        #region MaxPrice

        /// <summary>
        /// Null means no upper bound, for the same reason as MinPrice.
        /// </summary>
        public double? MaxPrice
        {
            get => (double?)GetValue(MaxPriceProperty);
            set => SetValue(MaxPriceProperty, value);
        }
        #endregion

        #region Increment

        /// <summary>
        /// Step used by the up/down buttons and the grid that Value snaps to. UpdateIncrement sets
        /// it, and it is null while no price format is set. Each change re-coerces Value onto the
        /// new grid.
        /// </summary>
        public double? Increment
        {
            get => (double?)GetValue(IncrementProperty);
            protected set => SetValue(IncrementPropertyKey, value);
        }

        #endregion

        #region Formatted Price

        /// <summary>
        /// Text shown in the editor, bound two-way to the text box. UpdateTextBox writes it from
        /// Value, and ParseUpDownText reads it back.
        /// </summary>
        protected string FormattedPrice
        {
            get => (string)GetValue(FormattedPriceProperty);
            set => SetValue(FormattedPriceProperty, value);
        }
        #endregion
        #region Price Format

        /// <summary>
        /// Setting this detaches from the previous format's change notifications, attaches to the
        /// new one's, and rebuilds both the increment and the text.
        /// </summary>
        public Ellevo.Data.LivePriceFormat PriceFormat
        {
            get => (Ellevo.Data.LivePriceFormat)GetValue(PriceFormatProperty);
            set => SetValue(PriceFormatProperty, value);
        }
        #endregion
        #region Price Format Type

        public Ellevo.Data.PriceFormatType FormatType
        {
            get => (Ellevo.Data.PriceFormatType) GetValue(PriceFormatTypeProperty);
            set => SetValue(PriceFormatTypeProperty, value);
        }

        #endregion
        #region Effective Price Format Override

        /// <summary>
        /// Optional format string such as those in PriceFormatOverrides ("0.000", "N2"). It is
        /// passed to every formatting call, and for decimal formats it also sets the decimal count
        /// behind Increment.
        /// </summary>
        public string EffectivePriceFormatOverride
        {
            get => (string)GetValue(EffectivePriceFormatOverrideProperty);
            set => SetValue(EffectivePriceFormatOverrideProperty, value);
        }

        #endregion

        #region IsEditing

        /// <summary>
        /// True while the inner text box has keyboard focus; UpdateTextBox uses it to pick a
        /// different display for fractional formats.
        /// </summary>
        protected bool IsEditing
        {
            get => (bool)GetValue(IsEditingProperty);
            private set => SetValue(IsEditingPropertyKey, value);
        }

        #endregion

        #region HasValidationError

        /// <summary>
        /// Mirrors Validation.HasError of the inner text box; it is reset whenever the text box is
        /// replaced.
        /// </summary>
        public bool HasValidationError
        {
            get => (bool)GetValue(HasValidationErrorProperty);
            private set => SetValue(HasValidationErrorPropertyKey, value);
        }
        #endregion

        /// <summary>
        /// Setter-only property that swaps the template's text box. It detaches every handler, the
        /// binding and the error handler from the old box before attaching them to the new one, so
        /// reapplying the template does not leave duplicate handlers.
        /// </summary>
        private UpDownTextBox PriceTextBox
        {
            set
            {
                if (!ReferenceEquals(_upDownTextBox, value))
                {
                    if(_upDownTextBox != null)
                    {
                        _upDownTextBox.Increment -= OnIncrement;
                        _upDownTextBox.Decrement -= OnDecrement;
                        _upDownTextBox.TextChanged -= OnTextChanged;
                        _upDownTextBox.GotFocus -= EnterEditingMode;
                        _upDownTextBox.LostFocus -= ExitEditingMode;
                        System.Windows.Data.BindingOperations.ClearBinding(_upDownTextBox, UpDownTextBox.TextProperty);
                        Validation.RemoveErrorHandler(_upDownTextBox, OnValidationError);
                    }

                    // Any error state belonged to the old box, so it is cleared before the new box
                    // is attached.
                    HasValidationError = false;
                    _upDownTextBox = value;

                    if(_upDownTextBox != null)
                    {
                        _upDownTextBox.Increment += OnIncrement;
                        _upDownTextBox.Decrement += OnDecrement;
                        _upDownTextBox.TextChanged += OnTextChanged;
                        _upDownTextBox.GotFocus += EnterEditingMode;
                        _upDownTextBox.LostFocus += ExitEditingMode;

                        // The binding's source is this control's FormattedPrice.
                        // NotifyOnValidationError makes the binding raise Validation.Error, which
                        // OnValidationError picks up.
                        var textBinding = new Binding()
                        {
                            Path = new PropertyPath(FormattedPriceProperty),
                            Mode = BindingMode.TwoWay,
                            Source = this,
                            NotifyOnValidationError = true,
                        };
                        // The rule needs its Owner to read the current MinPrice and MaxPrice when
                        // it validates.
                        textBinding.ValidationRules.Add(new PriceFormatValidationRule { Owner = this });
                        _upDownTextBox.SetBinding(UpDownTextBox.TextProperty, textBinding);
                        Validation.AddErrorHandler(_upDownTextBox, OnValidationError);
                    }
                }
            }
        }

        /// <summary>
        /// Validation.Error fires both when an error is added and when one is removed, so reading
        /// GetHasError gives the current state whichever case occurred.
        /// </summary>
        private void OnValidationError(object sender, ValidationErrorEventArgs e)
        {
            HasValidationError = Validation.GetHasError(_upDownTextBox);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The `as` cast yields null for a missing or mistyped part; the setter then only
            // detaches the previous box.
            PriceTextBox = GetTemplateChild(UpDownTextBoxPartName) as UpDownTextBox;
        }

        /// <summary>
        /// The flag is false while UpdateTextBox writes text, so the control does not parse its own
        /// output back into Value.
        /// </summary>
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_shouldHandleTextChanged)
            {
                ParseUpDownText();
            }
        }

        private void OnIncrement(object sender, RoutedEventArgs e)
        {
            // The step falls back to _fallbackIncrement, which is 0.01 whenever no format is set
            // and Increment is therefore null. The result still passes through OnCoerceValue.
            Value += Increment ?? _fallbackIncrement;
            // Selecting the whole text after a step lets the next keystroke replace it.
            SelectAll();
        }

        private void OnDecrement(object sender, RoutedEventArgs e)
        {
            Value -= Increment ?? _fallbackIncrement;
            SelectAll();
        }

        #region SelectAll()

        public void SelectAll()
        {
            _upDownTextBox?.SelectAll();
        }

        #endregion

        #region protected override void OnGotFocus(RoutedEventArgs)

        /// <summary>
        /// Forwards focus to the inner text box, so focusing the control puts the caret straight
        /// into the editor.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            _upDownTextBox?.Focus();
        }

        #endregion

        #region EnterEditingMode / ExitEditingMode

        /// <summary>
        /// Re-renders on entering and leaving edit mode, because UpdateTextBox formats fractional
        /// prices differently while editing.
        /// </summary>
        private void EnterEditingMode(object sender, RoutedEventArgs e)
        {
            IsEditing = true;
            UpdateTextBox();
        }

        private void ExitEditingMode(object sender, RoutedEventArgs e)
        {
            IsEditing = false;
            UpdateTextBox();
        }

        #endregion

        #region private static double GetClosestFraction(double, double)

        /// <summary>
        /// Snaps val to the nearest multiple of inc, with halves rounded away from zero. For
        /// example, val 100.13 with inc 1/32: 100.13 / 0.03125 = 3204.16, which rounds to 3204, and
        /// 3204 * 0.03125 = 100.125.
        /// </summary>
        private static double GetClosestFraction(double val, double inc)
        {
            var quo = Math.Round(val / inc, 0, MidpointRounding.AwayFromZero);
            return quo * inc;
        }

        #endregion


        #region private void OnPriceFormatChanged(PriceFormat, PriceFormat)

        /// <summary>
        /// The handler must come off the old live format before the field is replaced; otherwise
        /// that format's later changes would still reformat this control.
        /// </summary>
        private void OnPriceFormatChanged(Ellevo.Data.PriceFormat oldFormat, Ellevo.Data.PriceFormat newFormat)
        {
            if(oldFormat is Ellevo.Data.LivePriceFormat oldLiveFormat)
            {
                ((System.ComponentModel.INotifyPropertyChanged)oldLiveFormat).PropertyChanged -= OnPriceFormatPropertyChanged;
            }
            _priceFormat = newFormat;
            // Fallback step is one unit of the format's long multiplier, for example 1 / 10000 =
            // 0.0001, or 0.01 when there is no format.
            _fallbackIncrement = _priceFormat != null ? 1.0 / _priceFormat.ToLongMultiplier : 0.01;
            if (_priceFormat is Ellevo.Data.LivePriceFormat newLiveFormat)
            {
                ((System.ComponentModel.INotifyPropertyChanged)newLiveFormat).PropertyChanged += OnPriceFormatPropertyChanged;
            }
            // Runs after _priceFormat is assigned, because UpdateIncrement and UpdateTextBox read
            // the field.
            OnPriceFormattingChanged();
        }

        #endregion

        #region private void OnValueChanged(double, double)

        /// <summary>
        /// Refreshes the text first and then raises ValueChanged, so handlers see the text box
        /// already showing the new value.
        /// </summary>
        private void OnValueChanged(double oldValue, double newValue)
        {
            UpdateTextBox();
            this.RaiseEvent(new RoutedPropertyChangedEventArgs<double>(oldValue, newValue, ValueChangedEvent));
        }

        #endregion

        #region private void OnPriceFormatPropertyChanged(object, PropertyChangedEventArgs)

        /// <summary>
        /// Any property change on a live format (the property name is not checked) recomputes the
        /// increment and the text.
        /// </summary>
        private void OnPriceFormatPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPriceFormattingChanged();
        }

        #endregion
        #region private void OnPriceFormatTypeChanged()

        private void OnPriceFormatTypeChanged()
        {
            OnPriceFormattingChanged();
        }

        #endregion
        #region private void OnEffectivePriceFormatOverride()

        private void OnEffectivePriceFormatOverride()
        {
            OnPriceFormattingChanged();
        }

        #endregion

        #region private void OnPriceFormattingChanged()

        /// <summary>
        /// Increment is updated before the text. Setting Increment re-coerces Value, which may
        /// change Value and render it, and the final UpdateTextBox then renders with the current
        /// format in every case.
        /// </summary>
        private void OnPriceFormattingChanged()
        {
            UpdateIncrement();
            UpdateTextBox();
        }

        #endregion
        #region private void UpdateIncrement()

        /// <summary>
        /// Three cases. With no format, Increment is null. With a fractional format, it is 1 /
        /// (primary * secondary); for example, 32 and 2 give 1/64 = 0.015625. With a decimal
        /// format, it is 1 / ToLongMultiplier, unless an override sets the decimal count. The
        /// override is ignored for fractional formats.
        /// </summary>
        private void UpdateIncrement()
        {
            if (_priceFormat == null)
            {
                Increment = null;
                return;
            }
            if (!_priceFormat.IsDecimal)
            {
                var denominator = _priceFormat.PrimaryDenominator * _priceFormat.SecondaryDenominator;
                _numDecimals = _priceFormat.NumDecimals;
                Increment = 1.0 / denominator;
                return;
            }

            if (string.IsNullOrEmpty(EffectivePriceFormatOverride))
            {
                _numDecimals = _priceFormat.NumDecimals;
                Increment = 1.0 / _priceFormat.ToLongMultiplier;
            }
            else
            {
                // A recognized override gives index - 1 decimals: "0.000" gives index 4 and 3
                // decimals, so Increment is 0.001; "N2" gives index 3 and 2 decimals, so Increment
                // is 0.01. An unrecognized override falls back to its length minus 2, so "#.###"
                // also gives 3 decimals; Math.Max keeps short strings at 0 decimals.
                var overrideIndex = PriceFormatOverrides.TryGetIndexOfFormat(EffectivePriceFormatOverride);
                _numDecimals = overrideIndex.HasValue
                                    ? Math.Max(overrideIndex.Value - 1, 0)
                                    : Math.Max(EffectivePriceFormatOverride.Length - 2, 0);
                Increment = 1.0 / Math.Pow(10, _numDecimals);
            }
        }

        #endregion
        #region private static object OnCoerceValue(DependencyObject, object)

        /// <summary>
        /// Static coerce callback required by the property metadata; it forwards to the instance
        /// overload.
        /// </summary>
        private static object OnCoerceValue(DependencyObject sender, object baseValue)
            => ((PriceUpDown)sender).OnCoerceValue((double)baseValue);
        /// <summary>
        /// Clamps to the bounds first and then snaps to the increment. The else-if checks at most
        /// one bound per call, which is enough because MinPrice/MaxPrice coercion keeps MinPrice no
        /// greater than MaxPrice.
        /// </summary>
        private object OnCoerceValue(double baseValue)
        {
            var value = baseValue;
            if (value < MinPrice)
            {
                value = MinPrice.Value;
            }
            else if (value > MaxPrice)
            {
                value = MaxPrice.Value;
            }
            // Snapping happens only when a price format is set; without one, the clamped value is
            // kept as it is.
            if (_priceFormat != null && Increment.HasValue)
            {
                value = GetClosestFraction(value, Increment.Value);
            }
            return value;
        }
        #endregion
        #region private static object OnCoerceMaxPrice(DependencyObject, object)

        /// <summary>
        /// A MaxPrice below MinPrice is raised to MinPrice, and null passes through unchanged. For
        /// example, with MinPrice 10, setting MaxPrice to 8 stores 10.
        /// </summary>
        private static object OnCoerceMaxPrice(DependencyObject sender, object baseValue)
        {
            var obj = (PriceUpDown)sender;
            if (baseValue is double val)
            {
                return val < obj.MinPrice ? obj.MinPrice.Value : val;
            }
            return baseValue;
        }

        /// <summary>
        /// After MaxPrice changes, MinPrice is re-coerced so it cannot exceed the new maximum, and
        /// Value is re-clamped.
        /// </summary>
        private static void OnMaxPriceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            sender.CoerceValue(MinPriceProperty);
            sender.CoerceValue(ValueProperty);
        }
        #endregion
        #region private static object OnCoerceMinPrice(DependencyObject, object)

        /// <summary>
        /// A MinPrice above MaxPrice is lowered to MaxPrice, and null passes through. For example,
        /// with MaxPrice 10, setting MinPrice to 12 stores 10.
        /// </summary>
        private static object OnCoerceMinPrice(DependencyObject sender, object baseValue)
        {
            var obj = (PriceUpDown)sender;
            if (baseValue is double val)
            {
                return val > obj.MaxPrice ? obj.MaxPrice.Value : val;
            }
            return baseValue;
        }

        /// <summary>
        /// Mirror of OnMaxPriceChanged: it re-coerces the other bound and Value.
        /// </summary>
        private static void OnMinPriceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            sender.CoerceValue(MaxPriceProperty);
            sender.CoerceValue(ValueProperty);
        }

        #endregion
        private static void OnPriceFormatTypeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
            => ((PriceUpDown)sender).OnPriceFormatTypeChanged();

        #region private static void OnPriceFormatChanged(DependencyObject, DependencyPropertyChangedEventArgs)

        private static void OnPriceFormatChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
            => ((PriceUpDown)sender).OnPriceFormatChanged((Ellevo.Data.PriceFormat)args.OldValue, (Ellevo.Data.PriceFormat)args.NewValue);

        #endregion
        #region private static void OnEffectivePriceFormatOverride(DependencyObject, DependencyPropertyChangedEventArgs)

        private static void OnEffectivePriceFormatOverride(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((PriceUpDown)sender).OnEffectivePriceFormatOverride();
        }

        #endregion

        #region private static void OnValueChanged(DependencyObject, DependencyPropertyChangedEventArgs)

        private static void OnValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
            => ((PriceUpDown)sender).OnValueChanged((double)args.OldValue, (double)args.NewValue);

        #endregion
        #region private static void OnIncrementChanged(DependencyObject, DependencyPropertyChangedEventArgs)

        /// <summary>
        /// A new Increment moves Value onto the new grid through OnCoerceValue.
        /// </summary>
        private static void OnIncrementChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
            => ((PriceUpDown)sender).CoerceValue(ValueProperty);

        #endregion

        #region private void UpdateTextBox()

        /// <summary>
        /// Renders Value into FormattedPrice. The flag suppresses parsing of this self-written
        /// text, and the caret position is saved and restored so a refresh during typing keeps the
        /// cursor where it was.
        /// </summary>
        private void UpdateTextBox()
        {
            _shouldHandleTextChanged = false;

            var caretIndex = _upDownTextBox?.CaretIndex;
            if (_priceFormat != null)
            {
                // While editing a fractional format that has ForceFractions, the text uses Default
                // formatting, so the user edits a different text form than the one shown when not
                // editing.
                if (IsEditing && !_priceFormat.IsDecimal && FormatType == PriceFormatType.ForceFractions)
                {
                    FormattedPrice = ((Ellevo.Data.IPriceFormattable)_priceFormat).Format(Value, PriceFormatType.Default, EffectivePriceFormatOverride);
                }
                else
                {
                    FormattedPrice = ((Ellevo.Data.IPriceFormattable)_priceFormat).Format(Value, FormatType, EffectivePriceFormatOverride);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(EffectivePriceFormatOverride))
                {
                    // With no format and no override, the value uses the current culture's general
                    // format.
                    FormattedPrice = Value.ToString();
                }
                else
                {
                    // The override is used directly as a .NET format string; for example, 1.5 with
                    // "0.000" becomes "1.500".
                    FormattedPrice = Value.ToString(EffectivePriceFormatOverride);
                }
            }
            if (caretIndex.HasValue)
            {
                _upDownTextBox.CaretIndex = caretIndex.Value;
            }

            _shouldHandleTextChanged = true;
        }

        #endregion
        #region private void ParseUpDownText()

        /// <summary>
        /// Converts FormattedPrice back into Value. A decimal format whose text parses as a double
        /// sets Value directly. ForceDecimal, or having no format, uses the same parse and leaves
        /// Value unchanged on failure. Any other case is read as a fraction. Every assignment goes
        /// through OnCoerceValue.
        /// </summary>
        private void ParseUpDownText()
        {
            //
            // When there is no price format, we are probably editing a number that represents ratios.
            // Therefore, we can ignore the FormatType and parse it as a double.
            //
            if ((_priceFormat?.IsDecimal ?? false) &&
                double.TryParse(FormattedPrice, out var val))
            {
                Value = val;
                return;
            }
            if (FormatType == PriceFormatType.ForceDecimal || _priceFormat == null)
            {
                if (double.TryParse(FormattedPrice, out val))
                {
                    Value = val;
                }
                return;
            }
            // The sign comes from the trimmed text's leading '-', because the regex keeps the '-'
            // outside the quotient group.
            var formattedPrice = FormattedPrice.Trim();
            var isNegative = formattedPrice.StartsWith("-");
            // The pattern is unanchored, so Match takes the first matching run anywhere in the
            // text.
            var match = _fractionalPriceFormat.Match(FormattedPrice);
            if (match.Success)
            {
                var groups = match.Groups;
                // A fraction is computed as quotient + primary / primaryDenominator + secondary /
                // (primary * secondary denominators). For example, with 32 and 2, "101'16.5" gives
                // 101 + 16/32 + 5/64 = 101.578125.
                if (MatchedGroup(groups, "quotient", out var quotient) &&
                                    double.TryParse(quotient, out var q))
                {
                    if (MatchedGroup(groups, "primary_numerator", out var pnumerator) &&
                                                    double.TryParse(pnumerator, out var pn))
                    {
                        q += pn / _priceFormat.PrimaryDenominator;
                        if (MatchedGroup(groups, "secondary_numerator", out var snumerator) &&
                                                            double.TryParse(snumerator.Substring(1), out var sn))
                        {
                            q += sn / (_priceFormat.PrimaryDenominator * _priceFormat.SecondaryDenominator);
                        }
                    }
                    Value = isNegative ? -q : q;
                }
            }
        }
        /// <summary>
        /// Returns whether the named group took part in the match, and its text, or an empty string
        /// when it did not.
        /// </summary>
        private bool MatchedGroup(System.Text.RegularExpressions.GroupCollection groups, string groupName, out string value)
        {
            var g = groups[groupName];
            value = g.Success ? g.Value : string.Empty;
            return g.Success;
        }
        #endregion

        #region PriceFormatValidationRule : ValidationRule

        /// <summary>
        /// Accepts text that parses as a double with NumberStyles.Float in the current culture,
        /// which allows no thousands separators, or that matches the fraction pattern, such as
        /// "101'16" or "-101'16.5". Bounds are checked only for text that parses as a double, so
        /// fraction text is never range-checked. Non-string, empty or whitespace input is rejected.
        /// </summary>
        public class PriceFormatValidationRule : ValidationRule
        {
            /// <summary>
            /// Anchored at both ends, so the whole text must be a fraction; the parsing regex in
            /// PriceUpDown is unanchored.
            /// </summary>
            private readonly System.Text.RegularExpressions.Regex _formattedPriceRegex
                        = new System.Text.RegularExpressions.Regex(@"^-?\d+('\d+(\.\d+)?)?$");

            public PriceUpDown Owner { get; set; }
            public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
            {
                if (value is string s && !string.IsNullOrWhiteSpace(s))
                {
                    var culture = System.Globalization.CultureInfo.CurrentCulture;
                    var parsed = double.TryParse(s, System.Globalization.NumberStyles.Float, culture ?? cultureInfo, out var val);
                    if (parsed || _formattedPriceRegex.IsMatch(s))
                    {
                        // Null bounds make these comparisons false, so an unset MinPrice or
                        // MaxPrice never rejects a value.
                        if (parsed && val < Owner.MinPrice)
                        {
                            return new ValidationResult(false, $"Value must not be smaller than {Owner.MinPrice.Value}");
                        }
                        if (parsed && val > Owner.MaxPrice)
                        {
                            return new ValidationResult(false, $"Value must not be greater than {Owner.MaxPrice.Value}");
                        }
                        return ValidationResult.ValidResult;
                    }
                    else
                    {
                        return new ValidationResult(false, $"Invalid input format.");
                    }
                }
                else
                {
                    return new ValidationResult(false, $"No input provided.");
                }
            }
        }

        #endregion

        #region private field
        
        private UpDownTextBox _upDownTextBox;
        private Ellevo.Data.PriceFormat _priceFormat;
        
        /// <summary>
        /// The groups are the whole-number part, the first numerator after the apostrophe, and an
        /// optional ".n" secondary numerator, which keeps its dot.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex _fractionalPriceFormat
                    = new System.Text.RegularExpressions.Regex(@"-?(?<quotient>\d+)('(?<primary_numerator>\d+)(?<secondary_numerator>\.\d+)?)?");

                
        /// <summary>
        /// Decimal count derived by UpdateIncrement together with Increment.
        /// </summary>
        private int _numDecimals = 4;
        /// <summary>
        /// Cleared only inside UpdateTextBox, while the control writes its own text.
        /// </summary>
        private bool _shouldHandleTextChanged = true;
        /// <summary>
        /// Step used while Increment is null; OnPriceFormatChanged recomputes it from each new
        /// format.
        /// </summary>
        private double _fallbackIncrement = 0.01;

        #endregion
    }

    #endregion

    #region class BrandedStringExtension : MarkupExtension

    /// <summary>
    /// A markup extension that provides a format string bound to the branding information.
    /// </summary>
    public sealed class BrandedStringExtension : System.Windows.Markup.MarkupExtension
    {
        #region Format

        /// <summary>
        /// Format key passed to the branding provider when the extension is evaluated.
        /// </summary>
        private string _format;
        public string Format
        {
            get => _format;
            set
            {
                // Assigns only when the value differs; nothing is notified, and a binding already
                // built keeps the old key.
                if (!string.Equals(value, _format))
                {
                    _format = value;
                }
            }
        }
        #endregion

        #region Constructors

        public BrandedStringExtension(string format)
        {
            _format = format;
        }
        #endregion

        #region override ProvideValue(IServiceProvider)

        /// <summary>
        /// Builds the branding binding for the current key each time it is called and returns what
        /// that binding provides for the target from the given service provider.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var binding = BrandingInfoProvider.GetBinding(_format);
            return binding.ProvideValue(serviceProvider);
        }

        #endregion
    }

    #endregion
}
