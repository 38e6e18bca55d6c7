/*
 * Implements a numeric spin control for long values whose template supplies an UpDownTextBox part.
 * When the template is applied, the part's Increment and Decrement events step Value by Increment,
 * and its Text is two-way bound to Value through a validation rule whose errors drive the
 * read-only HasValidationError property. Value is coerced to a multiple of Increment and then into
 * the optional MinValue/MaxValue range. Changing Increment, MinValue or MaxValue re-runs that
 * coercion, and MinValue and MaxValue coerce each other so the bounds never cross. Each effective
 * Value change runs an overridable hook and then raises the bubbling ValueChanged routed event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    [TemplatePart(Name = UpDownTextBoxPartName, Type = typeof(UpDownTextBox))]
    public partial class LongUpDown : Control
    {
        public LongUpDown()
        {
        }

        // UI template part.
        private const string UpDownTextBoxPartName = "PART_UpDownTextBox";

        /// <summary>
        /// Key used by the private HasValidationError setter; HasValidationErrorProperty below is
        /// the public read side.
        /// </summary>
        public static readonly DependencyPropertyKey HasValidationErrorPropertyKey;
        /// <summary>
        /// These fields are set in the static constructor, which passes each one by ref to the
        /// property helper.
        /// </summary>
        public static readonly DependencyProperty ValueProperty;
        public static readonly DependencyProperty IncrementProperty;
        public static readonly DependencyProperty MinValueProperty;
        public static readonly DependencyProperty MaxValueProperty;
        public static readonly DependencyProperty UnitProperty;
        public static readonly DependencyProperty HasValidationErrorProperty;

        /// <summary>
        /// Inner text box taken from the template; null until OnApplyTemplate finds a matching
        /// part, and null again if a later template has none.
        /// </summary>
        private UpDownTextBox _upDownTextBox;

        private UpDownTextBox UpDownTextBox
        {
            set
            {
                // The identity check keeps the same part from being subscribed twice or given a
                // second binding.
                if (_upDownTextBox != value)
                {
                    if (_upDownTextBox != null)
                    {
                        // Detach from the old part first so a replaced template no longer steps
                        // this control's Value.
                        _upDownTextBox.Increment -= OnIncrement;
                        _upDownTextBox.Decrement -= OnDecrement;

                        Validation.RemoveErrorHandler(_upDownTextBox, OnValidationError);
                    }

                    // Validation state from the old part does not carry over to the new one.
                    HasValidationError = false;
                    _upDownTextBox = value;

                    if (_upDownTextBox != null)
                    {
                        _upDownTextBox.Increment += OnIncrement;
                        _upDownTextBox.Decrement += OnDecrement;

                        // Set up validation-related bindings and event handers.
                        Binding b = new Binding
                        {
                            Source = this,
                            Mode = BindingMode.TwoWay,
                            Path = new PropertyPath(ValueProperty),
                            NotifyOnValidationError = true
                        };
                        // When the rule fails, the binding does not write to Value, and
                        // NotifyOnValidationError makes WPF raise Validation.Error on the text
                        // box, which the handler added below picks up.
                        b.ValidationRules.Add(new StringToLongRangeValidationRule { Owner = this });
                        _upDownTextBox.SetBinding(UpDownTextBox.TextProperty, b);

                        Validation.AddErrorHandler(_upDownTextBox, OnValidationError);
                    }
                }
            }
        }

        void OnValidationError(object sender, ValidationErrorEventArgs e)
        {
            // Reads the text box's overall error state rather than the event's action, so the flag
            // clears when the last error is removed as well as being set when one is added.
            HasValidationError = Validation.GetHasError(_upDownTextBox);
        }

        //------------
        // Constructor
        //------------
        static LongUpDown()
        {
            // Lets the theme supply a default style keyed to LongUpDown instead of Control.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LongUpDown), new FrameworkPropertyMetadata(typeof(LongUpDown)));

            // Value defaults to 1 and binds two-way by default; MinValue and MaxValue default to
            // null, meaning no bound; Unit reuses UpDownTextBox.UnitProperty through AddOwner
            // instead of registering a new property.
            new PropertyHelper<LongUpDown>()

                // ValueProperty
                .Register<long>(
                    ref ValueProperty,
                    nameof(Value),
                    new FrameworkPropertyMetadata
                    {
                        DefaultValue = 1L,
                        BindsTwoWayByDefault = true,
                        PropertyChangedCallback = OnValueChanged,
                        CoerceValueCallback = OnCoerceValue
                    })

                // IncrementProperty
                .Register<long>(
                    ref IncrementProperty,
                    nameof(Increment),
                    new FrameworkPropertyMetadata
                    {
                        DefaultValue = 1L,
                        PropertyChangedCallback = OnIncrementChanged
                    })

                // MinValueProperty
                .Register<long?>(
                    ref MinValueProperty,
                    nameof(MinValue),
                    new FrameworkPropertyMetadata
                    {
                        DefaultValue = null,
                        PropertyChangedCallback = OnMinValueChanged,
                        CoerceValueCallback = OnMinValueCoerce
                    })

                // MaxValueProperty
                .Register<long?>(
                    ref MaxValueProperty,
                    nameof(MaxValue),
                    new FrameworkPropertyMetadata
                    {
                        DefaultValue = null,
                        PropertyChangedCallback = OnMaxValueChanged,
                        CoerceValueCallback = OnCoerceMaxValue
                    })

                // UnitProperty
                .AddOwner<string>(
                    ref UnitProperty,
                    UpDownTextBox.UnitProperty)

                .RegisterReadOnly<bool>(
                    ref HasValidationErrorPropertyKey,
                    ref HasValidationErrorProperty,
                    nameof(HasValidationError))
                ;

            ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<long>), typeof(LongUpDown));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The as cast yields null when the part is missing or of another type, which the
            // setter treats as detaching the old part.
            UpDownTextBox = GetTemplateChild(UpDownTextBoxPartName) as UpDownTextBox;
        }

        //----------------
        // Public property
        //----------------

        // Value property
        public long Value
        {
            set { SetValue(ValueProperty, value); }
            get { return (long)GetValue(ValueProperty); }
        }

        // Increment property
        public long Increment
        {
            set { SetValue(IncrementProperty, value); }
            get { return (long)GetValue(IncrementProperty); }
        }

        // MinValue property
        public long? MinValue
        {
            set { SetValue(MinValueProperty, value); }
            get { return (long?)GetValue(MinValueProperty); }
        }

        // MaxValue property
        public long? MaxValue
        {
            set { SetValue(MaxValueProperty, value); }
            get { return (long?)GetValue(MaxValueProperty); }
        }

        // Unit property
        public string Unit
        {
            set { SetValue(UnitProperty, value); }
            get { return (string)GetValue(UnitProperty); }
        }

        // HasError
        public bool HasValidationError
        {
            // Only this class writes the flag, through the key; outside code can only read it.
            private set { SetValue(HasValidationErrorPropertyKey, value); }
            get { return (bool)GetValue(HasValidationErrorProperty); }
        }

        //----------
        // Event ValueChanged
        //----------
        public static readonly RoutedEvent ValueChangedEvent;

        public event RoutedPropertyChangedEventHandler<long> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        //----------
        // Operations
        //----------

        public void SelectAll()
        {
            // Does nothing before a template part is present.
            _upDownTextBox?.SelectAll();
        }

        //--------------
        // Event Handlers
        //--------------
        void OnIncrement(object sender, RoutedEventArgs e)
        {
            // Example: Value 8, Increment 5, MaxValue 10 gives 13, capped to 10. With MaxValue
            // null the lifted comparison is false and no cap is applied here. The result still
            // passes through OnCoerceValue.
            long newValue = Value + Increment;

            if (newValue > MaxValue)
            {
                newValue = MaxValue.Value;
            }

            Value = newValue;

            // Leaves the new number selected in the text box after each step.
            SelectAll();
        }

        void OnDecrement(object sender, RoutedEventArgs e)
        {
            // Example: Value 2, Increment 5, MinValue 0 gives -3, raised to 0; a null MinValue
            // skips the check.
            long newValue = Value - Increment;

            if (newValue < MinValue)
            {
                newValue = MinValue.Value;
            }

            Value = newValue;

            SelectAll();
        }

        /// <summary>
        /// Focus given to the control itself is passed on to the inner text box, if any.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            _upDownTextBox?.Focus();
        }

        // Static methods
        static void OnValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            LongUpDown updown = (LongUpDown)sender;
            // Both values are cast to long, matching the type registered for ValueProperty.
            updown.OnValueChanged((long)args.OldValue, (long)args.NewValue);
        }

        void OnValueChanged(long oldValue, long newValue)
        {
            // The virtual hook runs before the routed event, so subclasses see the change before
            // any ValueChanged handler does.
            OnValueChangedInternal(oldValue, newValue);
            RaiseEvent(new RoutedPropertyChangedEventArgs<long>(oldValue, newValue, ValueChangedEvent));
        }

        /// <summary>
        /// Empty hook for subclasses to react to a Value change.
        /// </summary>
        protected virtual void OnValueChangedInternal(long oldValue, long newValue)
        {
        }

        static object OnCoerceValue(DependencyObject sender, object baseValue)
        {
            LongUpDown updown = sender as LongUpDown;

            if (updown != null)
            {
                long value = (long)baseValue;

                long increment = updown.Increment;
                long? result = null;

                // Snaps toward zero to a multiple of Increment, because C# % keeps the sign of the
                // dividend: 7 with increment 3 gives 7 - 1 = 6, and -7 gives -7 - (-1) = -6.
                if (value % increment != 0)
                {
                    result = value - value % increment;
                }

                // A null bound becomes long's extreme so the comparison is always made, and each
                // check tests the adjusted result if there is one, else the raw value. Example:
                // value 7, increment 3, MinValue 8 snaps to 6, then rises to 8, which is not a
                // multiple of 3, so the bounds take priority over the step.
                long minValue = updown.MinValue.GetValueOrDefault(long.MinValue);

                if (result.GetValueOrDefault(value) < minValue)
                {
                    result = minValue;
                }

                long maxValue = updown.MaxValue.GetValueOrDefault(long.MaxValue);

                if (result.GetValueOrDefault(value) > maxValue)
                {
                    result = maxValue;
                }

                // A null result means neither snapping nor clamping changed anything, so the
                // original boxed value is returned.
                if (result != null)
                {
                    return result.Value;
                }
            }
            return baseValue;
        }

        static void OnIncrementChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            // Re-snaps and re-clamps the current Value to the new step.
            sender.CoerceValue(ValueProperty);
        }

        static void OnMinValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            // MaxValue is re-coerced before Value, so Value is clamped against a maximum that
            // already accounts for the new minimum.
            sender.CoerceValue(MaxValueProperty);
            sender.CoerceValue(ValueProperty);
        }

        static object OnMinValueCoerce(DependencyObject sender, object baseValue)
        {
            LongUpDown updown = sender as LongUpDown;

            // Clearing MinValue gives a null baseValue, which the is long test passes through
            // untouched. Example: with MaxValue 10, setting MinValue to 15 gives an effective
            // MinValue of 10.
            if (updown != null && updown.MaxValue.HasValue && baseValue is long)
            {
                long value = (long)baseValue;
                long maxValue = updown.MaxValue.Value;

                if (value > maxValue)
                {
                    return maxValue;
                }
            }
            return baseValue;
        }

        static void OnMaxValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            // Same order as for MinValue: settle the other bound first, then Value.
            sender.CoerceValue(MinValueProperty);
            sender.CoerceValue(ValueProperty);
        }

        static object OnCoerceMaxValue(DependencyObject sender, object baseValue)
        {
            LongUpDown updown = sender as LongUpDown;

            if (updown != null && updown.MinValue.HasValue && baseValue is long)
            {
                long value = (long)baseValue;
                long minValue = updown.MinValue.Value;

                // Example: with MinValue 5, setting MaxValue to 3 gives an effective MaxValue of
                // 5.
                if (value < minValue)
                {
                    return minValue;
                }
            }
            return baseValue;
        }
    }
}
