using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Ellevo.Presentation;
using System.Globalization;
using System.Windows.Controls.Primitives;
using System.Linq;

namespace Ellevo.Windows.Controls
{
  [
    TemplatePart(Name = IntegerUpDown.TextBoxPartName, Type = typeof(UpDownTextBox))
  ]
  /// <summary>
  /// Custom control to do numeric up and down input.
  /// With min and max protection and edit field format.
  /// </summary>
  public class IntegerUpDown : Control
  {
    // TextBox part declarations =========================================================
    private const string TextBoxPartName = "PART_UpDownTextBox";

    private UpDownTextBox _upDownTextBox = null;
    private UpDownTextBox UpDownTextBox
    {
      set
      {
        if (_upDownTextBox != value)
        {
          if (_upDownTextBox != null)
          {
            _upDownTextBox.Increment -= OnIncrement;
            _upDownTextBox.Decrement -= OnDecrement;

            Validation.RemoveErrorHandler(_upDownTextBox, OnValidationError);
          }
          HasValidationError = false;
          _upDownTextBox = value;

          if (_upDownTextBox != null)
          {
            _upDownTextBox.Increment += OnIncrement;
            _upDownTextBox.Decrement += OnDecrement;

            Binding binding = new Binding()
            {
              Source = this,
              Mode = BindingMode.TwoWay,
              Path = new PropertyPath(ValueProperty),
              NotifyOnValidationError = true,
            };

            StringToIntegerRangeValidationRule validationRule = new StringToIntegerRangeValidationRule()
            {
              Owner = this
            };
            binding.ValidationRules.Add(validationRule);

            _upDownTextBox.SetBinding(UpDownTextBox.TextProperty, binding);
            Validation.AddErrorHandler(_upDownTextBox, OnValidationError);
          }
        }
      }
    }

    // CONSTRUCTORS ============================================================
    static IntegerUpDown()
    {
      DefaultStyleKeyProperty.OverrideMetadata(
        typeof(IntegerUpDown), new FrameworkPropertyMetadata(typeof(IntegerUpDown)));

      // Property Registration

      ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged",
        RoutingStrategy.Bubble, typeof(RoutedEventHandler),
        typeof(IntegerUpDown));

      default(PropertyHelper<IntegerUpDown>)
        .Register<int>(ref ValueProperty,
          "Value", new FrameworkPropertyMetadata(
          1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
          OnValuePropertyChanged, OnCoerceValueProperty))

        .Register<int>(ref IncrementProperty,
          "Increment", new FrameworkPropertyMetadata(
          1, FrameworkPropertyMetadataOptions.None,
          OnIncrementPropertyChanged, null))

        .Register<int?>(ref MinValueProperty,
          "MinValue", new FrameworkPropertyMetadata(
          null, FrameworkPropertyMetadataOptions.None,
          OnMinValuePropertyChanged, OnCoerceMinValueProperty))

        .Register<int?>(ref MaxValueProperty,
          "MaxValue", new FrameworkPropertyMetadata(
          null, FrameworkPropertyMetadataOptions.None,
          OnMaxValuePropertyChanged, OnCoerceMaxValueProperty))

        .RegisterReadOnly<bool>(ref HasValidationErrorPropertyKey, ref HasValidationErrorProperty, "HasValidationError")

        .AddOwner<string>(ref UnitProperty, UpDownTextBox.UnitProperty);
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();

      // picks up a TextBox from the visual tree
      UpDownTextBox = GetTemplateChild(TextBoxPartName) as UpDownTextBox;
    }


    // DEPENDENCY PROPERTIES ===================================================

    public static readonly DependencyProperty ValueProperty;

    public static readonly DependencyProperty IncrementProperty;

    public static readonly DependencyProperty MinValueProperty;

    public static readonly DependencyProperty MaxValueProperty;

    public static readonly DependencyProperty UnitProperty;

    // Read-Only Dependency Properties =============================================

    /// <summary> Identifies the <see cref="HasValidationError" /> read-only dependency property. </summary>
    public static readonly DependencyPropertyKey HasValidationErrorPropertyKey;
    /// <summary> Identifies the <see cref="HasValidationError" /> read-only dependency property. </summary>
    public static readonly DependencyProperty HasValidationErrorProperty;

    // Business Member Routed Events ===========================================

    /// <summary> Identifies the ValueChanged routed event. </summary>
    public static readonly RoutedEvent ValueChangedEvent;
    /// <summary> Occurs when the Value property changes. </summary>
    public event RoutedEventHandler ValueChanged
    {
      add
      {
        AddHandler(ValueChangedEvent, value);
      }
      remove
      {
        RemoveHandler(ValueChangedEvent, value);
      }
    }

    // PROPERTY WRAPPERS ===================================================

    /// <summary>
    /// DependencyProperty for <see cref="Value" /> property.
    /// </summary>
    public int Value
    {
      get
      {
        return (int)GetValue(ValueProperty);
      }
      set
      {
        SetValue(ValueProperty, value);
      }
    }

    /// <summary>
    /// DependencyProperty for <see cref="Increment" /> property.
    /// Default Value: 1
    /// </summary>
    public int Increment
    {
      get
      {
        return (int)GetValue(IncrementProperty);
      }
      set
      {
        SetValue(IncrementProperty, value);
      }
    }

    /// <summary>
    /// DependencyProperty for <see cref="MinValue" /> property.
    /// Default Value: null
    /// </summary>
    public int? MinValue
    {
      get
      {
        return (int?)GetValue(MinValueProperty);
      }
      set
      {
        SetValue(MinValueProperty, value);
      }
    }

    /// <summary>
    /// DependencyProperty for <see cref="MaxValue" /> property.
    /// Default Value: null
    /// </summary>
    public int? MaxValue
    {
      get
      {
        return (int?)GetValue(MaxValueProperty);
      }
      set
      {
        SetValue(MaxValueProperty, value);
      }
    }

    /// <summary>
    /// DependencyProperty for <see cref="Unit" /> property.
    /// </summary>
    public string Unit
    {
      get
      {
        return (string)GetValue(UnitProperty);
      }
      set
      {
        SetValue(UnitProperty, value);
      }
    }

    public bool HasValidationError
    {
      get { return (bool)GetValue(HasValidationErrorProperty); }
      private set { SetValue(HasValidationErrorPropertyKey, value); }
    }


    // METHODS =============================================================

    /// <summary>
    /// Select all text in text box.
    /// </summary>
    public void SelectAll()
    {
      if (_upDownTextBox != null)
      {
        _upDownTextBox.SelectAll();
      }
    }

    private void OnValidationError(object sender, ValidationErrorEventArgs e)
    {
      this.HasValidationError = Validation.GetHasError(_upDownTextBox);
    }

    /// <summary>
    /// Value Changed virtual method.
    /// </summary>
    /// <param name="oldValue">Old value.</param>
    /// <param name="newValue">New value.</param>
    protected virtual void OnValueChanged(int oldValue, int newValue)
    {
    }

    /// <summary>
    /// Invoked when an unhandled <see cref="E:System.Windows.UIElement.GotFocus" /> routed event reaches an element in its route that is derived from this class. Implement this method to add class handling for this event.
    /// </summary>
    /// <param name="e">The <see cref="T:System.Windows.RoutedEventArgs" /> that contains the event data.</param>
    protected override void OnGotFocus(RoutedEventArgs e)
    {
      if (_upDownTextBox != null)
        _upDownTextBox.Focus();
    }

    private void OnIncrement(object sender, RoutedEventArgs args)
    {
      int newValue = Value + Increment;

      if (newValue > MaxValue)
        newValue = MaxValue.Value;

      Value = newValue;

      if (_upDownTextBox != null)
        _upDownTextBox.SelectAll();
    }

    private void OnDecrement(object sender, RoutedEventArgs args)
    {
      int newValue = Value - Increment;

      if (newValue < MinValue)
        newValue = MinValue.Value;

      Value = newValue;

      if (_upDownTextBox != null)
        _upDownTextBox.SelectAll();
    }

    private void OnValueChangedThunk(int oldValue, int newValue)
    {
      // calls the virtual method
      OnValueChanged(oldValue, newValue);

      RaiseEvent(new RoutedEventArgs(ValueChangedEvent, this));
    }


    // COERCIONS ===============================================================

    /// <summary>
    /// Makes sure <see cref="MaxValue" /> is >= <see cref="MinValue" />.
    /// </summary>
    /// <param name="obj">Parent dependency object.</param>
    /// <param name="baseValue">Input value.</param>
    /// <returns>Sanitized value.</returns>
    private static object OnCoerceMaxValueProperty(DependencyObject obj, object baseValue)
    {
      if (baseValue is int)
      {
        int maxValue = (int)baseValue;
        IntegerUpDown ctrl = obj as IntegerUpDown;
        if (ctrl != null)
        {
          if (ctrl.MinValue != null)
          {
            int minValue = (int)ctrl.MinValue;

            if (maxValue < minValue)
              return minValue;
          }
        }
      }

      return baseValue;
    }

    /// <summary>
    /// Makes sure <see cref="MinValue" /> is less than or equal to <see cref="MaxValue" />.
    /// </summary>
    /// <param name="obj">Parent dependency object.</param>
    /// <param name="baseValue">Input value.</param>
    /// <returns>Sanitized value.</returns>
    private static object OnCoerceMinValueProperty(DependencyObject obj, object baseValue)
    {
      if (baseValue is int)
      {
        int minValue = (int)baseValue;
        IntegerUpDown ctrl = obj as IntegerUpDown;
        if (ctrl != null)
        {
          if (ctrl.MaxValue != null)
          {
            int maxValue = (int)ctrl.MaxValue;

            if (minValue > maxValue)
              return maxValue;
          }
        }
      }

      return baseValue;
    }

    /// <summary>
    /// Makes sure <see cref="Value" /> stays within its limits and is a multiple of its <see cref="Increment" />.
    /// </summary>
    /// <param name="obj">Parent dependency object.</param>
    /// <param name="baseValue">Input value.</param>
    /// <returns>Sanitized value.</returns>
    private static object OnCoerceValueProperty(DependencyObject obj, object baseValue)
    {
      IntegerUpDown ctrl = obj as IntegerUpDown;
      if (ctrl != null)
      {
        int value = (int)baseValue;
        int increment = ctrl.Increment;
        int? newValue = null;
        int remain = value % increment;

        // snap to a multiple of Increment
        int minValue = ctrl.MinValue ?? int.MinValue;
        if (remain != 0)
          newValue = (value - remain);

        // coerce to MinValue
        if ((newValue ?? value) < minValue)
        {
          newValue = minValue;
        }

        // coerce to MaxValue
        int maxValue = ctrl.MaxValue ?? int.MaxValue;
        if ((newValue ?? value) > maxValue)
        {
          newValue = maxValue;
        }

        if (newValue != null)
          return newValue.Value;
      }
      return baseValue;
    }

    // CHANGE HANDLERS =========================================================

    private static void OnValuePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
      IntegerUpDown ctrl = obj as IntegerUpDown;
      if (ctrl != null)
        ctrl.OnValueChangedThunk((int)e.OldValue, (int)e.NewValue);
    }

    private static void OnIncrementPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
      obj.CoerceValue(ValueProperty);
    }

    private static void OnMinValuePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
      obj.CoerceValue(MaxValueProperty);
      obj.CoerceValue(ValueProperty);
    }

    private static void OnMaxValuePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
      obj.CoerceValue(MinValueProperty);
      obj.CoerceValue(ValueProperty);
    }

    public class StringToIntegerRangeValidationRule : System.Windows.Controls.ValidationRule
    {
      private const NumberStyles ParsingNumberStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands;

      public IntegerUpDown Owner { get; set; }

      public override System.Windows.Controls.ValidationResult Validate(object value, CultureInfo cultureInfo)
      {
        string valueAsString = value as string;
        if (valueAsString == null || string.IsNullOrWhiteSpace(valueAsString))
        {
          return new ValidationResult(false, "Please provide an integer number.");
        }

        // Remove leading and trailing spaces only.
        // Do not remove inner spaces.
        valueAsString = valueAsString.Trim();

        int valueParsed;
        if (int.TryParse(valueAsString, ParsingNumberStyles, cultureInfo, out valueParsed))
        {
          // Check to see whether the number is greater than any MinValue specified.
          int? minValue = Owner.MinValue;
          if (valueParsed < minValue)
          {
            return new ValidationResult(false, string.Format("Please provide an integer number not smaller than {0}.", minValue.Value));
          }

          // Check to see whether the number is less than any MaxValue specified.
          int? maxValue = Owner.MaxValue;
          if (maxValue < valueParsed)
          {
            return new ValidationResult(false, string.Format("Please provide an integer number not greater than {0}.", maxValue.Value));
          }

          return ValidationResult.ValidResult;
        }

        return new ValidationResult(false, "Please provide a valid integer number.");
      }
    }

  }
}
