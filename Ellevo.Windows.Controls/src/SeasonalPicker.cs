/*
 * Lets the user pick a yearly day and month, or only a month, from a popup opened by clicking a
 * hyperlink whose text shows the current value. OnApplyTemplate fetches the template parts, fills
 * the day and month lists and hooks their selection events. After that, every selection rebuilds
 * DayAndMonth from the two list indexes and refreshes the link text. The day list is resized to
 * the chosen month's length in the non-leap year 2001, so February 29 cannot be picked. Turning
 * DisplayDays off hides the day list and makes a month pick close the popup.
 */
using JetBrains.Annotations;
using QuadeRex;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace Ellevo.Windows.Controls
{
    [TemplatePart(Name = "PART_Hyperlink", Type = typeof(Hyperlink))]
    [TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
    [TemplatePart(Name = "PART_Days", Type = typeof(ListBox))]
    [TemplatePart(Name = "PART_Months", Type = typeof(ListBox))]
    [TemplatePart(Name = "PART_DaysContainer", Type = typeof(FrameworkElement))]
    public class SeasonalPicker : Control
    {
        /// <summary>
        /// Template parts stay null until OnApplyTemplate runs, so the methods reachable from
        /// property callbacks check them for null.
        /// </summary>
        private Hyperlink _hyperlink;
        private Popup _popup;
        private ListBox _days, _months;
        private FrameworkElement _dayControls;

        #region Dependency Properties
        /// <summary>
        /// The selected day on yearly basis.
        /// basically it takes the day and month and year is ignored.
        /// </summary>
        [CanBeNull]
        public AnnualDate? DayAndMonth
        {
            get { return (AnnualDate?)GetValue(SelectedDayAndMonthProperty); }
            set { SetValue(SelectedDayAndMonthProperty, value); }
        }

        /// <summary>
        /// Two-way by default, so a bound source receives each pick; every change, whether from a
        /// binding or from the popup, refreshes the link text.
        /// </summary>
        public static DependencyProperty SelectedDayAndMonthProperty = DependencyProperty.Register(
nameof(DayAndMonth), typeof(AnnualDate?), typeof(SeasonalPicker),
new FrameworkPropertyMetadata()
{
    DefaultValue = null,
    BindsTwoWayByDefault = true,
    PropertyChangedCallback = OnDayAndMonthPropertyChanged
});

        private static void OnDayAndMonthPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((SeasonalPicker)sender).OnDayAndMonthPropertyChanged();
        }

        private void OnDayAndMonthPropertyChanged()
        {
            AdjustLinkText();
        }

        private static void OnDisplayDaysPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((SeasonalPicker)sender).OnDisplayDaysPropertyChanged();
        }

        private void OnDisplayDaysPropertyChanged()
        {
            AdjustVisibility();
        }

        /// <summary>
        /// Indicates whether the day selection is displayed. When it is not,
        /// only the month is picked.
        /// </summary>
        public bool DisplayDays
        {
            get { return (bool)GetValue(DisplayDaysProperty); }
            set { SetValue(DisplayDaysProperty, value); }
        }

        /// <summary>
        /// Defaults to true, which shows the day list; its change callback only toggles the day
        /// container's visibility.
        /// </summary>
        public static DependencyProperty DisplayDaysProperty = DependencyProperty.Register(
           nameof(DisplayDays), typeof(bool), typeof(SeasonalPicker),
           new FrameworkPropertyMetadata(true) { BindsTwoWayByDefault = true, PropertyChangedCallback = OnDisplayDaysPropertyChanged });

        #endregion

        static SeasonalPicker()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SeasonalPicker),
            new FrameworkPropertyMetadata(typeof(SeasonalPicker)));
        }



        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _hyperlink = GetTemplateChild("PART_Hyperlink") as Hyperlink;
            _popup = GetTemplateChild("PART_Popup") as Popup;
            _days = GetTemplateChild("PART_Days") as ListBox;
            _months = GetTemplateChild("PART_Months") as ListBox;
            _dayControls = GetTemplateChild("PART_DaysContainer") as FrameworkElement;

            // With no value yet, the lists start at January 1st; each index is the number minus
            // one, so day 1 is index 0.
            var dayAndMonth = DayAndMonth ?? new AnnualDate(1, 1);
            _days.SelectedIndex = dayAndMonth.Day - 1;
            // 2001 is not a leap year, so February gets 28 entries.
            _days.ItemsSource = Enumerable.Range(1, DateTime.DaysInMonth(2001, dayAndMonth.Month));
            _months.SelectedIndex = dayAndMonth.Month - 1;
            // AbbreviatedMonthNames holds 13 entries, the last for 13-month calendars, so only the
            // first 12 are listed.
            _months.ItemsSource = DateTimeFormatInfo.CurrentInfo.AbbreviatedMonthNames.Take(12).ToArray();

            _hyperlink.Click += OnHyperlinkClicked;
            _days.SelectionChanged += OnDaySelectionChanged;
            _months.SelectionChanged += OnMonthSelectionChanged;

            // Needed here because property changes made before the template was applied could not
            // reach the then-null hyperlink or day container.
            AdjustLinkText();
            AdjustVisibility();
        }

        private void AdjustLinkText()
        {
            var text = DisplayDays ? "pick a date" : "pick a month";
            if (DayAndMonth != null)
            {
                // Days mode shows month/day with two digits each, for example March 5 as 03/05;
                // month mode shows the culture's abbreviated month name.
                text = DisplayDays
                    ? $"{DayAndMonth.Value.Month:00}/{DayAndMonth.Value.Day:00}"
                    : DateTimeFormatInfo.CurrentInfo.AbbreviatedMonthNames[DayAndMonth.Value.Month - 1];
            }
            // The link always ends up holding a single run with the current text; the null checks
            // cover calls from the property callback before the template exists.
            _hyperlink?.Inlines.Clear();
            _hyperlink?.Inlines.Add(new Run(text));
        }

        private void AdjustVisibility()
        {
            if (_dayControls != null)
                _dayControls.Visibility = DisplayDays ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnHyperlinkClicked(object sender, RoutedEventArgs e)
        {
            // Each click toggles the popup; only opening re-syncs the lists with the current
            // value.
            _popup.IsOpen = !_popup.IsOpen;
            if (_popup.IsOpen)
            {
                // The handlers are detached while the lists are reset from DayAndMonth, so these
                // programmatic changes do not write intermediate values back into the property.
                _months.SelectionChanged -= OnMonthSelectionChanged;
                _days.SelectionChanged -= OnDaySelectionChanged;
                // With no value, the day list is sized for February (28 days) while the month
                // index falls to January.
                _days.ItemsSource = Enumerable.Range(1, DateTime.DaysInMonth(2001, DayAndMonth?.Month ?? 2));
                _months.SelectedIndex = DayAndMonth?.Month - 1 ?? 0;
                _days.SelectedIndex = DayAndMonth?.Day - 1 ?? 0;
                _months.SelectionChanged += OnMonthSelectionChanged;
                _days.SelectionChanged += OnDaySelectionChanged;
                _days.Focus();
                _months.Focus();
                // Opening commits the shown selection, so opening with no value sets month 1, day
                // 1.
                DayAndMonth = GetDayAndMonth();
                AdjustLinkText();
            }
        }

        private void OnMonthSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedDay = _days.SelectedIndex;
            var selectedMonth = _months.SelectedIndex;
            if (selectedMonth < 0 || selectedMonth > 11)
                return;
            _days.ItemsSource = Enumerable.Range(1, DateTime.DaysInMonth(2001, selectedMonth + 1));
            // Keeps the day index within the new month, for example day 31 (index 30) becomes day
            // 30 (index 29) when April is picked.
            _days.SelectedIndex = selectedDay >= _days.Items.Count ? _days.Items.Count - 1 : selectedDay;
            DayAndMonth = GetDayAndMonth();
            AdjustLinkText();
            // In month-only mode a single month pick is the whole choice, so the popup closes.
            if(!DisplayDays)
                _popup.IsOpen = false;
        }

        private void OnDaySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DayAndMonth = GetDayAndMonth();
            AdjustLinkText();
        }

        private AnnualDate GetDayAndMonth()
        {
            // An index of -1, meaning no selection, is read as the first item.
            var day = Math.Max(0, _days.SelectedIndex);
            var month = Math.Max(0, _months.SelectedIndex);
            return new AnnualDate(month + 1, day + 1);
        }

    }
}
