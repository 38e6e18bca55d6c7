/*
 * Edits a time of day through hour and minute text boxes and an AM/PM period, keeping four public
 * forms in step: a TimeSpan, a count of minutes since midnight, and separate hour, minute and
 * period values. A change to any of them runs a callback that recomputes the others. WPF raises
 * change callbacks only when a value really changes, which is what stops these updates from
 * cycling. Whether hours run 0 to 11 with a period or 0 to 23 is read once from the current
 * culture when the type is first used. The template's text boxes are bound to Hour and Minute with
 * range validation and two-digit formatting.
 */
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Presentation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Ellevo.Windows.Controls
{
    [TemplatePart(Name = "PART_HourBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_MinuteBox", Type = typeof(TextBox))]
    public class TimePicker : Control
    {
        static TimePicker()
        {
            // Read once, so every instance's default time is the moment the type was first used,
            // not the moment the control was created.
            var now = DateTime.Now;
            var format = DateTimeFormatInfo.CurrentInfo;
            TimeSeparator = format.TimeSeparator;
            // The tt specifier in the short time pattern means the culture shows an AM/PM
            // designator, so hours are edited as 0 to 11 plus a period.
            Show12HourPeriods = format.ShortTimePattern.Contains("tt");
            if (!Show12HourPeriods)
            {
                // 24-hour cultures get no period choices.
                DayPeriods = EmptyEnumerable<KeyValuePair<DayPeriod, string>>.Instance;
                MaxHour = 23;
            }
            else
            {
                // Pairs each period with the culture's designator text, for a template to list.
                var periods = new[]
                {
                    new KeyValuePair<DayPeriod, string>(DayPeriod.AM, format.AMDesignator),
                    new KeyValuePair<DayPeriod, string>(DayPeriod.PM, format.PMDesignator),
                };
                MaxHour = 11;
                DayPeriods = periods;
            }

            // The chained calls fill the readonly property fields passed by ref. All default
            // values derive from the same moment, for example 15:30 gives TotalMinutes 930, Hour 3
            // in 12-hour mode and Period PM.
            default(PropertyHelper<TimePicker>)
                .Register<TimeSpan>(ref TimeProperty, nameof(Time), new PropertyMetadata(now.TimeOfDay, OnTimeChanged))
                .Register<int>(ref TotalMinutesProperty, nameof(TotalMinutes), new PropertyMetadata((int)now.TimeOfDay.TotalMinutes, OnTotalMinutesChanged))
                .Register<int>(ref HourProperty, nameof(Hour), new PropertyMetadata(Show12HourPeriods ? now.Hour % 12 : now.Hour, OnComponentChanged))
                .Register<int>(ref MinuteProperty, nameof(Minute), new PropertyMetadata(now.Minute, OnComponentChanged))
                .Register<DayPeriod>(ref PeriodProperty, nameof(Period), new PropertyMetadata(now.Hour < 12 ? DayPeriod.AM : DayPeriod.PM, OnComponentChanged));

            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(TimePicker),
                new FrameworkPropertyMetadata(typeof(TimePicker)));
        }

        public static string TimeSeparator { get; }
        public static bool Show12HourPeriods { get; }
        public static IEnumerable<KeyValuePair<DayPeriod, string>> DayPeriods { get; }
        public static int MaxHour { get; }

        public static readonly DependencyProperty TimeProperty;
        public static readonly DependencyProperty TotalMinutesProperty;
        public static readonly DependencyProperty HourProperty;
        public static readonly DependencyProperty MinuteProperty;
        public static readonly DependencyProperty PeriodProperty;

        public TimeSpan Time
        {
            get { return (TimeSpan)GetValue(TimeProperty); }
            set { SetValue(TimeProperty, value); }
        }

        public int TotalMinutes
        {
            get { return (int)GetValue(TotalMinutesProperty); }
            set { SetValue(TotalMinutesProperty, value); }
        }

        public int Hour
        {
            get { return (int)GetValue(HourProperty); }
            set { SetValue(HourProperty, value); }
        }

        public int Minute
        {
            get { return (int)GetValue(MinuteProperty); }
            set { SetValue(MinuteProperty, value); }
        }

        public DayPeriod Period
        {
            get { return (DayPeriod)GetValue(PeriodProperty); }
            set { SetValue(PeriodProperty, value); }
        }

        private static void OnTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimePicker)d).SetComponents((TimeSpan)e.NewValue);
        }

        public static void OnTotalMinutesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimePicker)d).SetMinutesComponents((int)e.NewValue);
        }

        private TextBox _hourBox;
        private TextBox _minuteBox;

        /// <summary>
        /// Hour, Minute and Period share this callback; a change to any one of them rebuilds Time
        /// and TotalMinutes from all three.
        /// </summary>
        private static void OnComponentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimePicker)d).SetTime();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _hourBox = GetTemplateChild("PART_HourBox") as TextBox;
            if (_hourBox != null)
            {
                // The hour box accepts 0 to MaxHour, so 12-hour cultures enter noon and midnight
                // as 00 together with the period.
                SetTextBoxBinding(_hourBox, nameof(Hour), 0, MaxHour);
                ToolTipHelpers.SetErrorToolTipContent(_hourBox, String.Format("Value must be in range from 0 to {0}.", MaxHour));
                _hourBox.GotFocus += OnTextBoxGotFocus;
            }
            _minuteBox = GetTemplateChild("PART_MinuteBox") as TextBox;
            if (_minuteBox != null)
            {
                SetTextBoxBinding(_minuteBox, nameof(Minute), 0, 59);
                ToolTipHelpers.SetErrorToolTipContent(_minuteBox, "Value must be in range from 0 to 59.");
                _minuteBox.GotFocus += OnTextBoxGotFocus;
            }
        }

        /// <summary>
        /// Splits a TimeSpan into its parts, for example 15:30 in 12-hour mode gives Hour 3, Minute
        /// 30, Period PM and TotalMinutes 930. Period is also set in 24-hour mode but is ignored
        /// there.
        /// </summary>
        private void SetComponents(TimeSpan newTime)
        {
            int hour = newTime.Hours;
            Hour = Show12HourPeriods ? hour % 12 : hour;
            Minute = newTime.Minutes;
            Period = hour < 12 ? DayPeriod.AM : DayPeriod.PM;
            TotalMinutes = hour * 60 + newTime.Minutes;
        }

        /// <summary>
        /// Integer division and remainder split the minute count, for example 930 gives hour 15 and
        /// Minute 30; Time is then built from the Minute value just assigned.
        /// </summary>
        private void SetMinutesComponents(int minutes)
        {
            int hour = minutes / 60;
            Hour = Show12HourPeriods ? hour % 12 : hour;
            Minute = minutes % 60;
            Period = hour < 12 ? DayPeriod.AM : DayPeriod.PM;
            Time = new TimeSpan(hour, Minute, 0);
        }

        private void SetTime()
        {
            // Adds 12 only for PM in 12-hour mode, for example Hour 3 with PM gives 15:00 plus the
            // minutes, and TotalMinutes 900 plus the minutes.
            int hour = Show12HourPeriods && Period == DayPeriod.PM ? Hour + 12 : Hour;
            Time = new TimeSpan(hour, Minute, 0);
            TotalMinutes = 60 * hour + Minute;
        }

        /// <summary>
        /// Checks that binding text is an integer within optional bounds; a null bound leaves that
        /// side open, as with the parameterless constructor.
        /// </summary>
        public class StringToIntegerRangeValidationRule : System.Windows.Controls.ValidationRule
        {
            /// <summary>
            /// Permits surrounding spaces, a sign and the culture's group separators, but no
            /// decimals.
            /// </summary>
            private const NumberStyles __parseStyles = NumberStyles.AllowLeadingWhite |
                                                       NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign |
                                                       NumberStyles.AllowThousands;


            private readonly int? _minValue;
            private readonly int? _maxValue;

            public StringToIntegerRangeValidationRule() { }

            public StringToIntegerRangeValidationRule(int min, int max)
            {
                _maxValue = max;
                _minValue = min;
            }

            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                var str = value as string;
                // Blank input always fails, since an empty box cannot be converted to the bound
                // int.
                if (string.IsNullOrWhiteSpace(str))
                    return new ValidationResult(false, "You must set required number value.");

                str = str.Trim();
                if (int.TryParse(str, __parseStyles, cultureInfo, out var result))
                {
                    // Bounds are inclusive: with 0 and 59, both 0 and 59 pass and 60 fails.
                    if ((_minValue == null || result >= _minValue) && (_maxValue == null || result <= _maxValue))
                        return new ValidationResult(true, null);
                }

                return new ValidationResult(false, String.Format("You must set value in range from {0} to {1}.", _minValue, _maxValue));
            }
        }

        private void SetTextBoxBinding(TextBox box, string property, int min, int max)
        {
            // Binds to the picker's own property, so typed text flows straight into Hour or
            // Minute, and changes there show in the box.
            var textBinding = new Binding()
            {
                Source = this,
                Mode = BindingMode.TwoWay,
                Path = new PropertyPath(property),
            };
            // The rule runs on the raw text before conversion, so out-of-range or unparsable input
            // never reaches the property.
            textBinding.ValidationRules.Add(new StringToIntegerRangeValidationRule(min, max));
            // Pads to two digits, so minute 5 shows as 05.
            textBinding.StringFormat = "{0:00}";
            box.SetBinding(UpDownTextBox.TextProperty, textBinding);
        }

        /// <summary>
        /// Selecting the whole value on focus lets a newly typed number replace the old one.
        /// </summary>
        private void OnTextBoxGotFocus(object sender, EventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }
    }
}
