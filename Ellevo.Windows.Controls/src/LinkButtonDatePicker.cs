/*
 * A control that shows its selected date as hyperlink text and opens a popup for choosing a new
 * one by day, week, month, quarter or year. A click or key toggles the popup, and while it is
 * open, handlers on the templated Calendar and quarter ListBox write SelectedDate. Every change to
 * SelectedDate, DisplayMode or WeekStart goes through AdjustLinkText, which first snaps the date
 * to the mode's normalized value and then redraws the link text. The time of day is held in a
 * separate property bound two-way to the template's TimePicker and merged back into SelectedDate.
 * Event handlers are attached only while the popup is open and removed when it closes.
 */
using QuadeRex;
using Ellevo.Presentation;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Ellevo.Windows.Controls
{
    [TemplatePart(Name = "PART_Hyperlink", Type = typeof(System.Windows.Documents.Hyperlink))]
    [TemplatePart(Name = "PART_Popup", Type = typeof(System.Windows.Controls.Primitives.Popup))]
    [TemplatePart(Name = "PART_Calendar", Type = typeof(System.Windows.Controls.Calendar))]
    [TemplatePart(Name = "PART_QuarterlyListBox", Type = typeof(System.Windows.Controls.ListBox))]
    [TemplatePart(Name = "PART_TodayHyperlink", Type = typeof(System.Windows.Documents.Hyperlink))]
    public class LinkButtonDatePicker : Control
    {
        static LinkButtonDatePicker()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(LinkButtonDatePicker),
                new FrameworkPropertyMetadata(typeof(LinkButtonDatePicker))
            );

            // Each Register or AddOwner call assigns the static property field passed by ref,
            // which is why those readonly fields are left unassigned where they are declared.
            PropertyHelper<LinkButtonDatePicker> helper = default;

            helper = helper.Register(ref SelectedDateProperty, nameof(SelectedDate), default(DateTime?), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedDateChanged);
            helper = helper.Register(ref DisplayModeProperty, nameof(DisplayMode), DateMode.Daily, FrameworkPropertyMetadataOptions.None, OnPropertyChanged);
            helper = helper.Register(ref WeekStartProperty, nameof(WeekStart), DayOfWeek.Sunday, FrameworkPropertyMetadataOptions.None, OnPropertyChanged);

            helper = helper.Register(ref DefaultTimeProperty, nameof(DefaultTime), StartOfDay, FrameworkPropertyMetadataOptions.None, OnDefaultTimeChanged);

            // DisplayDateStart and DisplayDateEnd reuse Calendar's own properties rather than
            // defining new ones.
            helper = helper.AddOwner<DateTime?>(ref DisplayDateStartProperty, Calendar.DisplayDateStartProperty);
            helper = helper.AddOwner<DateTime?>(ref DisplayDateEndProperty, Calendar.DisplayDateEndProperty);

            // The private time property joins TimePicker.TimeProperty with default StartOfDay, and
            // OnTimeChanged merges each new time into SelectedDate.
            helper.AddOwner(ref __timeProperty, TimePicker.TimeProperty, StartOfDay, FrameworkPropertyMetadataOptions.None, OnTimeChanged);
        }


        private System.Windows.Documents.Hyperlink _hyperlink;
        private System.Windows.Controls.Primitives.Popup _popup;
        private Calendar _calendar;
        private ListBox _quarterly;
        private System.Windows.Documents.Hyperlink _eraser;
        private TimePicker _timePicker;

        /// <summary>
        /// The default time only takes over Time while no date is selected; once a date exists, its
        /// own time of day wins.
        /// </summary>
        private static void OnDefaultTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LinkButtonDatePicker sender = (LinkButtonDatePicker) d;
            if (!sender.SelectedDate.HasValue)
            {
                sender.Time = (TimeSpan) e.NewValue;
            }
        }

        public static TimeSpan StartOfDay { get; } = TimeSpan.Zero;
        /// <summary>
        /// One second before midnight, with no fractional seconds.
        /// </summary>
        public static TimeSpan EndOfDay { get; } = new TimeSpan(23, 59, 59);

        /// <summary>
        /// Maps the picker mode to the Calendar view where one click picks a whole unit: days in
        /// Month view, months in Year view, years in Decade view, with the quarter coming from the
        /// ListBox; any other enum value throws.
        /// </summary>
        private CalendarMode CalendarMode
        {
            get
            {
                switch (DisplayMode)
                {
                    case DateMode.Date:
                    case DateMode.Daily:
                    case DateMode.Weekly:
                        return CalendarMode.Month;
                    case DateMode.Monthly:
                        return CalendarMode.Year;
                    case DateMode.Quarterly:
                    case DateMode.Yearly:
                        return CalendarMode.Decade;
                }
                throw new NotSupportedException("Invalid mode");
            }
        }


        public DateTime? SelectedDate
        {
            get { return (DateTime?) GetValue(SelectedDateProperty); }
            set { SetValue(SelectedDateProperty, value); }
        }

        public DateMode DisplayMode
        {
            get { return (DateMode) GetValue(DisplayModeProperty); }
            set { SetValue(DisplayModeProperty, value); }
        }

        public DayOfWeek WeekStart
        {
            get { return (DayOfWeek) GetValue(WeekStartProperty); }
            set { SetValue(WeekStartProperty, value); }
        }

        public DateTime? DisplayDateStart
        {
            get { return (DateTime?) GetValue(DisplayDateStartProperty); }
            set { SetValue(DisplayDateStartProperty, value); }
        }

        public DateTime? DisplayDateEnd
        {
            get { return (DateTime?) GetValue(DisplayDateEndProperty); }
            set { SetValue(DisplayDateEndProperty, value); }
        }

        public TimeSpan DefaultTime
        {
            get { return (TimeSpan) GetValue(DefaultTimeProperty); }
            set { SetValue(DefaultTimeProperty, value); }
        }
        public TimeSpan Time
        {
            get { return (TimeSpan) GetValue(TimePicker.TimeProperty); }
            set { SetValue(__timeProperty, value); }
        }

        /// <summary>
        /// Null shows the mode's default label. Otherwise the text uses current-culture formatting:
        /// the full date and time for Date, the short date pattern for Daily and Weekly,
        /// month/year, year alone, or a quarter tag such as "Q3/" plus the year for a July date.
        /// </summary>
        public static string GetDateText(DateTime? dateTime, DateMode dateMode)
        {
            if (!dateTime.HasValue)
            {
                return GetDefaultValueLabel(dateMode);
            }

            switch (dateMode)
            {
                case DateMode.Date:
                    return dateTime.Value.ToString();
                case DateMode.Daily:
                case DateMode.Weekly:
                    return dateTime.Value.ToString("d");
                case DateMode.Monthly:
                    return dateTime.Value.ToString("MM/yyyy");
                case DateMode.Quarterly:
                    return $"Q{GetQuarter(dateTime.Value)}/{dateTime.Value.Year}";
                case DateMode.Yearly:
                    return dateTime.Value.ToString("yyyy");
                default:
                    throw new InvalidOperationException("Unknown date mode " + dateMode.ToString());
            }
        }

        /// <summary>
        /// Also used for the clear link's text, so it names what a null selection stands for; an
        /// unknown mode gives an empty string.
        /// </summary>
        private static string GetDefaultValueLabel(DateMode mode)
        {
            switch (mode)
            {
                case DateMode.Date:
                    return "today";
                case DateMode.Daily:
                    return "today";
                case DateMode.Weekly:
                    return "current week";
                case DateMode.Monthly:
                    return "current month";
                case DateMode.Quarterly:
                    return "current quarter";
                case DateMode.Yearly:
                    return "current year";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Rebuilds the date with the new hours, minutes and seconds while keeping year, month and
        /// day; fractions of a second are dropped. With no date selected, the time is only stored
        /// until one is chosen.
        /// </summary>
        private static void OnTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LinkButtonDatePicker sender = (LinkButtonDatePicker) d;
            DateTime? date = sender.SelectedDate;
            TimeSpan newTime = (TimeSpan) e.NewValue;

            if (date.HasValue)
            {
                // Skipping equal values stops the loop between this callback and
                // OnSelectedDateChanged, which pushes the time back to the picker.
                if (date.Value.TimeOfDay != newTime)
                {
                    sender.SelectedDate = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, newTime.Hours, newTime.Minutes, newTime.Seconds);
                }
            }
        }

        /// <summary>
        /// Keeps the time picker in step with the date, then redraws the link.
        /// </summary>
        private static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LinkButtonDatePicker sender = (LinkButtonDatePicker) d;
            if (e.NewValue is DateTime newDate)
            {
                // Only writes the picker when its time differs, so a time that came from the
                // picker does not bounce back.
                if (sender._timePicker != null && newDate.TimeOfDay != sender._timePicker.Time)
                {
                    sender._timePicker.Time = newDate.TimeOfDay;
                }
            } else
            {
                // Clearing the date resets the time to DefaultTime, so the next chosen date starts
                // from it.
                sender.Time = sender.DefaultTime;
            }
            
            sender.AdjustLinkText();
        }
        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((LinkButtonDatePicker) sender).AdjustLinkText();
        }

        /// <summary>
        /// Months 1–3 give 1 and 10–12 give 4; for May, (5 - 1) / 3 + 1 = 2.
        /// </summary>
        private static int GetQuarter(DateTime dt)
        {
            return (dt.Month - 1) / 3 + 1;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Unhooks the previous template's parts before fetching new ones, so reapplying a
            // template neither leaves handlers on discarded elements nor subscribes twice.
            if (_hyperlink != null)
            {
                _hyperlink.Click -= OnHyperlinkClicked;
            }
            if (_popup != null)
            {
                _popup.Closed -= OnPopupClosed;
            }
            if (_eraser != null)
            {
                _eraser.Click -= OnEraserClicked;
            }

            _hyperlink = GetTemplateChild("PART_Hyperlink") as System.Windows.Documents.Hyperlink;
            _popup = GetTemplateChild("PART_Popup") as System.Windows.Controls.Primitives.Popup;
            _calendar = GetTemplateChild("PART_Calendar") as Calendar;
            _quarterly = GetTemplateChild("PART_QuarterlyListBox") as ListBox;
            _eraser = GetTemplateChild("PART_TodayHyperlink") as System.Windows.Documents.Hyperlink;
            _timePicker = GetTemplateChild("PART_TimePicker") as TimePicker;

            if (_hyperlink != null)
            {
                _hyperlink.Click += OnHyperlinkClicked;
            }
            if (_popup != null)
            {
                _popup.Closed += OnPopupClosed;
            }
            if (_eraser != null)
            {
                _eraser.Click += OnEraserClicked;
            }

            if(_timePicker != null)
            {
                // Seeds the picker with the date's time, or the stored Time if no date is
                // selected, before binding the two together.
                _timePicker.Time = SelectedDate?.TimeOfDay ?? Time;
                this.Bind(__timeProperty, _timePicker, TimePicker.TimeProperty, BindingMode.TwoWay);
            } else
            {
                // Without a picker, clearing the local value returns Time to its registered
                // default, StartOfDay.
                this.ClearValue(__timeProperty);
            }

            AdjustLinkText();
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            // Releasing a capture held by the calendar's item lets later clicks reach whatever is
            // under the pointer instead of the calendar.
            if (Mouse.Captured is System.Windows.Controls.Primitives.CalendarItem)
            {
                Mouse.Capture(null);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Return or Down opens a closed popup on key down, while Space opens it on key up; an
            // event already handled is ignored.
            if (!e.Handled && e.Key.IsAny(Key.Return, Key.Down) && _popup != null && !_popup.IsOpen)
            {
                OnHyperlinkClicked(this, e);
            }
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (!e.Handled && e.Key.Is(Key.Space) && _popup != null && !_popup.IsOpen)
            {
                OnHyperlinkClicked(this, e);
            }
        }


        /// <summary>
        /// Returns false when it had to change SelectedDate: that assignment re-enters
        /// OnSelectedDateChanged and AdjustLinkText with the normalized value, so the outer call
        /// must not draw text again. Date and Daily modes, and a null date, keep the value as is.
        /// </summary>
        private bool AdjustDateAlignment()
        {
            DateTime? date = SelectedDate;
            if (!date.HasValue)
            {
                return true;
            }

            DateTime d;
            switch (DisplayMode)
            {
                case DateMode.Weekly:
                    d = DateTimeHelpers.NormalizeWeekly(date.Value, WeekStart);
                    break;
                case DateMode.Monthly:
                    d = DateTimeHelpers.NormalizeMonthly(date.Value);
                    break;
                case DateMode.Quarterly:
                    d = DateTimeHelpers.NormalizeQuarterly(date.Value);
                    break;
                case DateMode.Yearly:
                    d = DateTimeHelpers.NormalizeYearly(date.Value);
                    break;
                default:
                    d = date.Value;
                    break;
            }

            if (SelectedDate != d)
            {
                SelectedDate = d;
                return false;
            }

            return true;
        }
        /// <summary>
        /// Draws the link only when the date was already aligned, replacing all its inlines with
        /// one run of formatted text.
        /// </summary>
        private void AdjustLinkText()
        {
            if (AdjustDateAlignment() && _hyperlink != null)
            {
                string display = GetDateText(SelectedDate, DisplayMode);
                _hyperlink.Inlines.Clear();
                _hyperlink.Inlines.Add(new System.Windows.Documents.Run(display));
            }
        }

        private void OnCalendarSelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is Calendar calendar)
            {
                // Keeps the current time of day, or the stored Time when no date exists, and adds
                // it to the calendar's date; a cleared calendar selection yields null.
                var time = SelectedDate?.TimeOfDay ?? Time;
                SelectedDate = calendar.SelectedDate + time;
            }
        }

        private void OnCalendarDisplayModeChanged(object sender, CalendarModeChangedEventArgs e)
        {
            if (sender is Calendar calendar)
            {
                // In Year or Decade view, a click on a month or year drills the calendar down to a
                // lower CalendarMode value (Month < Year < Decade), which signals the user's pick.
                if (calendar.DisplayMode < CalendarMode)
                {
                    if (DisplayMode != DateMode.Quarterly)
                    {
                        SelectedDate = calendar.DisplayDate;
                        ClosePopup();
                    } else if (_quarterly != null)
                    {
                        // Year from the calendar, month from the quarter index: index 2 gives
                        // month 7. The popup stays open and focus returns to the quarter list.
                        SelectedDate = new DateTime(calendar.DisplayDate.Year, (_quarterly.SelectedIndex * 3 + 1), 1);
                        _quarterly.Focus();
                    }

                    // Sends the calendar back to the picking view so it does not stay in the
                    // drilled-down level.
                    calendar.DisplayMode = CalendarMode;
                }
            }
        }

        private void OnQuarterlySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox lb)
            {
                int selectedQuarter = lb.SelectedIndex;
                // Keeps the current year, or this year when nothing is selected; index 3 gives
                // month 10.
                SelectedDate = new DateTime((SelectedDate ?? DateTime.Today).Year, selectedQuarter * 3 + 1, 1);
            }
        }

        private void OnHyperlinkClicked(Object sender, RoutedEventArgs e)
        {
            if (_popup == null || e.Handled)
            {
                return;
            }

            // Marking the event handled keeps a second path, such as a key handler, from toggling
            // the popup back.
            e.Handled = true;

            _popup.IsOpen = !_popup.IsOpen;

            if (_popup.IsOpen)
            {
                if (_calendar != null)
                {
                    _calendar.DisplayMode = CalendarMode;
                    // The calendar's selection and view are set before the handlers below are
                    // attached, so these assignments do not write back into SelectedDate.
                    _calendar.SelectedDate = SelectedDate ?? DateTime.Today;
                    _calendar.DisplayDate = _calendar.SelectedDate.Value;
                }
                if (_eraser != null)
                {
                    _eraser.Inlines.Clear();
                    _eraser.Inlines.Add(new System.Windows.Documents.Run(GetDefaultValueLabel(DisplayMode)));
                }

                if (DisplayMode == DateMode.Quarterly && _quarterly != null)
                {
                    int quarter = GetQuarter(SelectedDate ?? DateTime.Today) - 1;
                    // Set before SelectionChanged is subscribed, so preselecting the current
                    // quarter does not fire the handler.
                    _quarterly.SelectedIndex = quarter;
                    _quarterly.SelectionChanged += OnQuarterlySelectionChanged;
                    _quarterly.Focus();
                }          

                if (_calendar != null)
                {
                    // Month view reports picks through SelectedDatesChanged, while Year and Decade
                    // views report them as display mode changes.
                    if (CalendarMode == CalendarMode.Month)
                    {
                        _calendar.SelectedDatesChanged += OnCalendarSelectedDatesChanged;
                    } else
                    {
                        _calendar.DisplayModeChanged += OnCalendarDisplayModeChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the calendar view back to today and clears the selection, which resets Time and
        /// shows the mode's default label.
        /// </summary>
        private void OnEraserClicked(Object sender, RoutedEventArgs e)
        {
            if (_calendar != null)
            {
                _calendar.DisplayDate = DateTime.Today;
            }
            SelectedDate = null;
        }

        /// <summary>
        /// Detaches the pick handlers attached when the popup opened; removing one that was never
        /// added has no effect.
        /// </summary>
        private void OnPopupClosed(Object sender, EventArgs e)
        {
            if (_calendar != null)
            {
                _calendar.SelectedDatesChanged -= OnCalendarSelectedDatesChanged;
                _calendar.DisplayModeChanged -= OnCalendarDisplayModeChanged;
            }
            if (_quarterly != null)
            {
                _quarterly.SelectionChanged -= OnQuarterlySelectionChanged;
            }
                    
        }

        private void ClosePopup()
        {
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }
        }

        #region Dependency Properties

        /// <summary>
        /// Assigned in the static constructor through the helper's ref parameters.
        /// </summary>
        public static readonly DependencyProperty SelectedDateProperty;
        public static readonly DependencyProperty DisplayModeProperty;
        public static readonly DependencyProperty WeekStartProperty;
        public static readonly DependencyProperty DisplayDateStartProperty;
        public static readonly DependencyProperty DisplayDateEndProperty;
        public static readonly DependencyProperty DefaultTimeProperty;

        private static readonly DependencyProperty __timeProperty;
        #endregion Dependency Properties
    }
}
