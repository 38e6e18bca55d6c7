/*
 * Provides attached properties and a converter for disabling or blacking out dates on a WPF
 * Calendar. A date test function is attached once and, because it inherits, reaches the
 * descendants of the element it is set on. There, the converter pairs it with a date through a
 * MultiBinding to decide whether that date is disabled. The BlackoutDates attached property copies
 * a sequence of ranges into a Calendar's own BlackoutDates collection each time a new sequence is
 * assigned, skipping any range that holds the current selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using QuadeRex;

namespace Ellevo.Windows.Controls
{
    public static class CalendarDateUtilities
    {
        /// <summary>
        /// Shared converter instance for MultiBindings whose first value is a DateTime and whose
        /// second is the test function.
        /// </summary>
        public static IMultiValueConverter IsDateDisabledTestConverter { get; } = new IsDateDisabledConverterImpl();

        /// <summary>
        /// Registered with Inherits, so a function set on an ancestor is visible through
        /// GetIsDateDisabledTestFunction on its descendants in the element tree.
        /// </summary>
        public static readonly DependencyProperty IsDateDisabledTestFunctionProperty =
            DependencyProperty.RegisterAttached(
                    "IsDateDisabledTestFunction",
                    typeof(Func<DateTime, Boolean>),
                    typeof(CalendarDateUtilities),
                    new FrameworkPropertyMetadata(default(Func<DateTime, Boolean>), FrameworkPropertyMetadataOptions.Inherits)
                );

        /// <summary>
        /// Defaults to false, so an element with nothing attached reads as enabled.
        /// </summary>
        public static readonly DependencyProperty IsDateDisabledProperty =
            DependencyProperty.RegisterAttached(
                    "IsDateDisabled",
                    typeof(Boolean),
                    typeof(CalendarDateUtilities),
                    new FrameworkPropertyMetadata(BooleanBoxes.FalseBox)
                );

        /// <summary>
        /// The change callback copies each newly assigned sequence into the target Calendar's own
        /// BlackoutDates collection.
        /// </summary>
        public static readonly DependencyProperty BlackoutDatesProperty =
            DependencyProperty.RegisterAttached(
                    "BlackoutDates",
                        typeof(IEnumerable<CalendarDateRange>),
                        typeof(CalendarDateUtilities),
                        new FrameworkPropertyMetadata(default(IEnumerable<CalendarDateRange>), OnBlackoutDatesChanged)
                );

        public static void SetIsDateDisabledTestFunction(DependencyObject obj, Func<DateTime, Boolean> value)
        {
            obj.SetValue(IsDateDisabledTestFunctionProperty, value);
        }

        public static Func<DateTime, Boolean> GetIsDateDisabledTestFunction(DependencyObject obj)
        {
            return (Func<DateTime, Boolean>) obj.GetValue(IsDateDisabledTestFunctionProperty);
        }

        public static void SetIsDateDisabled(DependencyObject obj, Boolean value)
        {
            obj.SetValue(IsDateDisabledProperty, BooleanBoxes.Box(value));
        }

        public static Boolean GetIsDateDisabled(DependencyObject obj)
        {
            return (Boolean) obj.GetValue(IsDateDisabledProperty);
        }

        /// <summary>
        /// Typed to Calendar because the change callback only acts on Calendar instances.
        /// </summary>
        public static IEnumerable<CalendarDateRange> GetBlackoutDates(Calendar obj)
        {
            return (IEnumerable<CalendarDateRange>) obj.GetValue(BlackoutDatesProperty);
        }

        public static void SetBlackoutDates(Calendar obj, IEnumerable<CalendarDateRange> value)
        {
            obj.SetValue(BlackoutDatesProperty, value);
        }

        /// <summary>
        /// Runs on every new assignment; a non-Calendar target or a value that is not a range
        /// sequence (including null) leaves the calendar's existing blackout dates untouched.
        /// </summary>
        public static void OnBlackoutDatesChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Calendar calendar = obj as Calendar;
            if (calendar != null)
            {
                IEnumerable<CalendarDateRange> ranges = args.NewValue as IEnumerable<CalendarDateRange>;
                if (ranges != null)
                {
                    // Clears first so the calendar ends up with exactly the ranges of the new
                    // sequence, not a union with earlier ones.
                    calendar.BlackoutDates.Clear();
                    foreach (CalendarDateRange range in ranges)
                    {
                        // WPF Calendar rejects a blackout range that contains the selected date,
                        // so a range covering the selection is skipped: with the 10th selected, a
                        // range from the 5th to the 15th is left out while the 20th to 25th is
                        // added.
                        if (!calendar.SelectedDate.HasValue)
                        {
                            calendar.BlackoutDates.Add(range);
                        }
                        else
                        {
                            DateTime date = calendar.SelectedDate.Value;
                            if (date < range.Start || date > range.End)
                            {
                                calendar.BlackoutDates.Add(range);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One-way converter; ConvertBack is not supported.
        /// </summary>
        sealed class IsDateDisabledConverterImpl : IMultiValueConverter
        {
            public Object Convert(Object[] values, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
            {
                // Requires exactly two values in the order date, test function; any other shape or
                // type falls through to UnsetValue.
                if (values != null && values.Length == 2)
                {
                    if (values[0] is DateTime date)
                    {
                        if (values[1] is Func<DateTime, Boolean> testFunc)
                        {
                            return BooleanBoxes.Box(testFunc(date));
                        }
                    }
                }

                // UnsetValue makes the binding fall back to its FallbackValue or the target's
                // default instead of receiving a wrong-typed result.
                return DependencyProperty.UnsetValue;
            }

            Object[] IMultiValueConverter.ConvertBack(Object value, Type[] targetTypes, Object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
