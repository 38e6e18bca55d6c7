/*
 * DoubleUpDown is a WPF control that edits a double Value kept between an optional MinValue and
 * MaxValue, where null means no bound. Its template supplies an UpDownTextBox part. The control
 * listens to that part's Increment and Decrement events to step Value, and binds the part's Text
 * two-way to Value through a validation rule. Coercion callbacks keep MinValue no greater than
 * MaxValue and keep Value inside both bounds, and a change to either bound re-coerces the other
 * bound and Value. Every effective change of Value raises the bubbling ValueChanged event, and a
 * StringFormat change rebuilds the binding by detaching and reattaching the part.
 */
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
  [TemplatePart(Name = "PART_UpDownTextBox", Type = typeof(UpDownTextBox))]
  public class DoubleUpDown : Control
  {
    // TextBox part declarations =========================================================

    private UpDownTextBox _upDownTextBox = null;
    /// <summary>
    /// Assigning the same instance does nothing, so rebuilding the binding takes a null assignment
    /// first. A new box gets its event handlers and a fresh binding; the old box only loses its
    /// handlers.
    /// </summary>
    private UpDownTextBox UpDownTextBox
    {
      get
      {
        return _upDownTextBox;
      }
      set
      {
        if (_upDownTextBox != value)
        {
          if (_upDownTextBox != null)
          {
            _upDownTextBox.Increment -= OnIncrement;
            _upDownTextBox.Decrement -= OnDecrement;
          }

          _upDownTextBox = value;

          if (_upDownTextBox != null)
          {
            _upDownTextBox.Increment += OnIncrement;
            _upDownTextBox.Decrement += OnDecrement;

            // The binding's source is this control's Value, so text typed into the box reaches
            // Value only after the validation rule accepts it.
            Binding b = new Binding()
            {
              Source = this,
              Mode = BindingMode.TwoWay,
              Path = new PropertyPath(ValueProperty)
            };

            // With a null StringFormat the binding falls back to default double-to-string
            // conversion.
            if (StringFormat != null)
            {
              b.StringFormat = StringFormat;
            }

            // The rule reads Owner's MinValue and MaxValue at validation time, so bound changes
            // take effect without a new binding.
            b.ValidationRules.Add(new StringToDoubleValidationRule()
            {
              Owner = this
            });

            _upDownTextBox.SetBinding(UpDownTextBox.TextProperty, b);
          }
        }
      }
    }

    // CONSTRUCTORS ============================================================
    static DoubleUpDown()
    {
      // This makes WPF look up the default style keyed on this type, which is where the template
      // providing PART_UpDownTextBox comes from.
      DefaultStyleKeyProperty.OverrideMetadata(
        typeof(DoubleUpDown), new FrameworkPropertyMetadata(typeof(DoubleUpDown)));

      // Property Registration

      ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged",
        RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>),
        typeof(DoubleUpDown));

      // Each call fills the static identifier passed by ref. Value defaults to 1.0 and binds
      // two-way by default, Increment defaults to 0.1, and both bounds default to null. Unit
      // reuses UpDownTextBox.UnitProperty rather than defining its own property.
      default(PropertyHelper<DoubleUpDown>)
        .Register<double>(ref ValueProperty,
          "Value", new FrameworkPropertyMetadata(
          1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
          OnValueChanged, OnCoerceValue))

        .Register(ref IncrementProperty,
          "Increment", 0.1)

        .Register<double?>(ref MinValueProperty,
          "MinValue", new FrameworkPropertyMetadata(
          default(double?), OnMinValueChanged, OnCoerceMinValue))

        .Register<double?>(ref MaxValueProperty,
          "MaxValue", new FrameworkPropertyMetadata(
          default(double?), FrameworkPropertyMetadataOptions.None,
          OnMaxValueChanged, OnCoerceMaxValue))

        .Register<string>(ref StringFormatProperty,
          "StringFormat", new FrameworkPropertyMetadata(
          default(string), FrameworkPropertyMetadataOptions.None,
          OnStringFormatChanged))

        .AddOwner<string>(ref UnitProperty, UpDownTextBox.UnitProperty);
    }

    /// <summary> Applies a new string format to the text box binding. </summary>
    private void OnStringFormatChanged(string newStringFormat)
    {
      // A local copy is kept because the null assignment below clears the field that holds the
      // box.
      var box = _upDownTextBox;
      if (box != null)
      {
        // a binding in use cannot be changed, so the binding is built again with the current format
        UpDownTextBox = null;
        UpDownTextBox = box;
      }
    }

    // DEPENDENCY PROPERTIES ===================================================

    public static readonly DependencyProperty ValueProperty;

    public static readonly DependencyProperty IncrementProperty;

    public static readonly DependencyProperty MaxValueProperty;

    public static readonly DependencyProperty MinValueProperty;

    public static readonly DependencyProperty StringFormatProperty;

    public static readonly DependencyProperty UnitProperty;

    // Business Member Routed Events ===========================================

    /// <summary> Identifies the ValueChanged routed event. </summary>
    public static readonly RoutedEvent ValueChangedEvent;
    /// <summary> Occurs when the Value property changes. </summary>
    public event RoutedPropertyChangedEventHandler<double> ValueChanged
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

    /// <summary>
    /// Detaching first releases handlers on a box from an earlier template. If the part is missing
    /// or of another type, 'as' yields null and the control stays detached.
    /// </summary>
    public override void OnApplyTemplate()
    {
      // releases hookups to the TextBox if we should ever pick one up
      UpDownTextBox = null;

      base.OnApplyTemplate();

      // picks up a TextBox from the visual tree
      UpDownTextBox = GetTemplateChild("PART_UpDownTextBox") as UpDownTextBox;
    }

    // PROPERTY WRAPPERS ===================================================

    /// <summary>
    /// DependencyProperty for "Value" property.
    ///   Default Value: 1.0
    /// </summary>
    public double Value
    {
      get
      {
        return ((double)GetValue(ValueProperty));
      }
      set
      {
        SetValue(ValueProperty, value);
      }
    }

    /// <summary>
    /// DependencyProperty for "Increment" property
    /// </summary>
    public double Increment
    {
      get
      {
        return ((double)GetValue(IncrementProperty));
      }
      set
      {
        SetValue(IncrementProperty, value);
      }
    }

    /// <summary>
    /// DependencyProperty for "MaxValue" property
    /// </summary>
    public double? MaxValue
    {
      get
      {
        return ((double?)GetValue(MaxValueProperty));
      }
      set
      {
        SetValue(MaxValueProperty, value);
      }
    }

    /// <summary>
    /// DependencyProperty for "MinValue" property
    /// </summary>
    public double? MinValue
    {
      get
      {
        return ((double?)GetValue(MinValueProperty));
      }
      set
      {
        SetValue(MinValueProperty, value);
      }
    }


    /// <summary>
    /// DependencyProperty for "StringFormat" property
    /// </summary>
    public string StringFormat
    {
      get
      {
        return ((string)GetValue(StringFormatProperty));
      }
      set
      {
        SetValue(StringFormatProperty, value);
      }
    }

    /// <summary>
    /// DependencyProperty for "Unit" property
    /// </summary>
    public string Unit
    {
      get
      {
        return ((string)GetValue(UnitProperty));
      }
      set
      {
        SetValue(UnitProperty, value);
      }
    }

    /// <summary>
    /// Rounding to four places removes binary drift, so 0.1 + 0.2 stores 0.3 rather than
    /// 0.30000000000000004. The assignment goes through OnCoerceValue, so the result is clamped to
    /// the bounds.
    /// </summary>
    private void OnIncrement(object sender, RoutedEventArgs args)
    {
      Value = Math.Round(Value + Increment, 4); // we round to eleminate problems with precission
    }

    private void OnDecrement(object sender, RoutedEventArgs args)
    {
      // A negative Increment makes this step upward.
      Value = Math.Round(Value - Increment, 4); // we round to eleminate problems with precission
    }

    private void OnValueChanged(double oldValue, double newValue)
    {
      // The args carry the coerced old and new values and bubble from this control.
      RaiseEvent(new RoutedPropertyChangedEventArgs<double>(oldValue, newValue, ValueChangedEvent));
    }

    /// <summary>
    /// WPF calls this only when the effective value actually changes, so a set that coerces back to
    /// the current value raises no event.
    /// </summary>
    private static void OnValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
      DoubleUpDown ctrl = (DoubleUpDown)obj;

      ctrl.OnValueChanged((double)args.OldValue, (double)args.NewValue);
    }

    /// <summary>
    /// A null bound falls back to double.MinValue or double.MaxValue. The max test uses newValue ??
    /// value so that a value already raised to the minimum is also checked against the maximum. For
    /// example, with bounds 0 and 10, an input of 12 gives 10 and an input of -3 gives 0. NaN fails
    /// both comparisons and comes back unchanged.
    /// </summary>
    private static object OnCoerceValue(DependencyObject obj, object baseValue)
    {
      DoubleUpDown ctrl = (DoubleUpDown)obj;
      double value = (double)baseValue;
      double? newValue = null;

      // coerce to MinValue
      double minValue = ctrl.MinValue ?? double.MinValue;
      if (value < minValue)
      {
        newValue = minValue;
      }

      // coerce to MaxValue
      double maxValue = ctrl.MaxValue ?? double.MaxValue;
      if ((newValue ?? value) > maxValue)
      {
        newValue = maxValue;
      }

      if (newValue != null)
      {
        return newValue;
      }
      else
      {
        return baseValue;
      }
    }

    /// <summary>
    /// The order matters: MaxValue is re-coerced against the new minimum first, then Value against
    /// the settled pair. For example, with Max 5, setting Min to 8 coerces Min to 5, Max stays 5,
    /// and Value is clamped to 5.
    /// </summary>
    private static void OnMinValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
      obj.CoerceValue(MaxValueProperty);
      obj.CoerceValue(ValueProperty);
    }

    /// <summary>
    /// A null base value clears the lower bound and skips the check. A minimum above the current
    /// maximum is pulled down to the maximum.
    /// </summary>
    private static object OnCoerceMinValue(DependencyObject obj, object baseValue)
    {
      if (baseValue is double)
      {
        double minValue = (double)baseValue;
        DoubleUpDown ctrl = (DoubleUpDown)obj;
        if (ctrl.MaxValue != null)
        {
          double maxValue = (double)ctrl.MaxValue;
          if (minValue > maxValue)
            return maxValue;
        }
      }

      return baseValue;
    }

    /// <summary>
    /// This mirrors OnCoerceMinValue: a maximum below the current minimum is raised to the minimum,
    /// and null passes through.
    /// </summary>
    private static object OnCoerceMaxValue(DependencyObject obj, object baseValue)
    {
      if (baseValue is double)
      {
        double maxValue = (double)baseValue;
        DoubleUpDown ctrl = (DoubleUpDown)obj;
        if (ctrl.MinValue != null)
        {
          double minValue = (double)ctrl.MinValue;
          if (maxValue < minValue)
            return minValue;
        }
      }

      return baseValue;
    }

    /// <summary>
    /// As with MinValue, the opposite bound is settled before Value is clamped.
    /// </summary>
    private static void OnMaxValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
      obj.CoerceValue(MinValueProperty);
      obj.CoerceValue(ValueProperty);
    }

    /// <summary> Catches the PropertyChanged callback for string format property. </summary>
    private static void OnStringFormatChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
      DoubleUpDown ctrl = (DoubleUpDown)obj;

      ctrl.OnStringFormatChanged(args.NewValue as string);
    }

    /// <summary>
    /// Owner must be set before Validate runs, because its bounds are read whenever the text
    /// parses.
    /// </summary>
    public class StringToDoubleValidationRule : System.Windows.Controls.ValidationRule
    {
      public DoubleUpDown Owner { get; set; }

      /// <summary>
      /// Null, blank or unparseable text is rejected. Parsing uses NumberStyles.Float with the
      /// culture the binding supplies, so the accepted decimal separator follows that culture.
      /// Out-of-range numbers are rejected here instead of being clamped by coercion.
      /// </summary>
      public override System.Windows.Controls.ValidationResult Validate(object value, CultureInfo cultureInfo)
      {
        string valueAsString = value as string;

        double valueParsed;
        if (valueAsString != null && !string.IsNullOrWhiteSpace(valueAsString) &&
          double.TryParse(valueAsString, NumberStyles.Float, cultureInfo, out valueParsed))
        {
          // Check to see whether the number is greater than any MinValue specified.
          if (Owner.MinValue.HasValue)
          {
            // A number equal to MinValue is accepted, because only strictly smaller values fail.
            if (valueParsed < Owner.MinValue.Value)
            {
              return new ValidationResult(false, string.Format("Please provide a decimal number not smaller than {0}.", Owner.MinValue.Value));
            }
          }

          // Check to see whether the number is less than any MaxValue specified.
          if (Owner.MaxValue.HasValue)
          {
            // A number equal to MaxValue is accepted, because only strictly larger values fail.
            if (Owner.MaxValue.Value < valueParsed)
            {
              return new ValidationResult(false, string.Format("Please provide a decimal number not greater than {0}.", Owner.MaxValue.Value));
            }
          }

          return ValidationResult.ValidResult;
        }

        return new ValidationResult(false, "Please provide a valid decimal number.");
      }
    }
  }
}
