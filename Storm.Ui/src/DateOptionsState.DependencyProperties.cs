/*
 * Declares the static DependencyProperty handles for every DateOptionsState option, a Copy
 * routine, and one change callback per property. The handles are only declared here. The static
 * constructor in the Property part assigns each one through PropertyHelper and attaches the
 * matching callback, and the CLR wrappers read and write through the handles. When WPF's property
 * system sees an effective value change, it calls the callback. The callback casts the sender back
 * and passes the CLR property name to the PropertyChanged event declared in the
 * INotifyPropertyChanged part. Copy rebuilds an instance by sending each value through those same
 * wrappers.
 */
using System.Windows;
using QuadeRex;
using QuadeRex.Authentication;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Storm.Ui
{
    public partial class DateOptionsState
    {
        /// <summary>
        /// The handles are static readonly but are not assigned here; the static constructor fills
        /// them by ref. The runtime runs that constructor before any instance is created or any
        /// static member of DateOptionsState is used, so the wrappers never see a null handle.
        /// </summary>
        public static readonly DependencyProperty SeasonalYearsProperty;
        /// <summary>
        /// IntradayPeriods and IntradayCompression are registered as int? with defaults 30 and 5,
        /// so a fresh instance reports those numbers rather than null.
        /// </summary>
        public static readonly DependencyProperty IntradayPeriodsProperty;
        public static readonly DependencyProperty IntradayCompressionProperty;
        /// <summary>
        /// The six IncludeCurrent*Bar handles cover Daily, Weekly, Monthly, Quarterly, Yearly and
        /// Intraday. SetIncludeProperty maps an AggregationType onto these handles, and all six
        /// hold a plain int that defaults to 0.
        /// </summary>
        public static readonly DependencyProperty IncludeCurrentQuarterlyBarProperty;
        public static readonly DependencyProperty IncludeCurrentDailyBarProperty;
        public static readonly DependencyProperty IncludeCurrentIntradayBarProperty;
        public static readonly DependencyProperty IncludeCurrentMonthlyBarProperty;
        public static readonly DependencyProperty IncludeCurrentWeeklyBarProperty;
        public static readonly DependencyProperty IncludeCurrentYearlyBarProperty;
        /// <summary>
        /// Mode chooser handles exist for Intraday, Monthly, Quarterly, Seasonal, Weekly and Yearly
        /// but not Daily, unlike the IncludeCurrent group; all are int and default to 0.
        /// </summary>
        public static readonly DependencyProperty IntradayModeChooserProperty;
        public static readonly DependencyProperty MonthlyModeChooserProperty;
        public static readonly DependencyProperty QuarterlyModeChooserProperty;
        public static readonly DependencyProperty SeasonalModeChooserProperty;
        public static readonly DependencyProperty WeeklyModeChooserProperty;
        public static readonly DependencyProperty YearlyModeChooserProperty;
        /// <summary>
        /// Begin and end dates are DateTime? and are registered with only a change callback, with
        /// no explicit default. Neither the begin group nor the end group has a Daily entry.
        /// </summary>
        public static readonly DependencyProperty WeeklyDateBeginProperty;
        public static readonly DependencyProperty MonthlyDateBeginProperty;
        public static readonly DependencyProperty QuarterlyDateBeginProperty;
        public static readonly DependencyProperty YearlyDateBeginProperty;
        public static readonly DependencyProperty IntradayDateBeginProperty;
        public static readonly DependencyProperty IntradayDateEndProperty;
        public static readonly DependencyProperty MonthlyDateEndProperty;
        public static readonly DependencyProperty QuarterlyDateEndProperty;
        public static readonly DependencyProperty YearlyDateEndProperty;
        public static readonly DependencyProperty WeeklyDateEndProperty;
        /// <summary>
        /// A second end date exists only for Monthly, Quarterly, Yearly and Weekly. It is stored
        /// and notified independently of the matching *DateEnd value above.
        /// </summary>
        public static readonly DependencyProperty MonthlyPeriodDateEndProperty;
        public static readonly DependencyProperty QuarterlyPeriodDateEndProperty;
        public static readonly DependencyProperty YearlyPeriodDateEndProperty;
        public static readonly DependencyProperty WeeklyPeriodDateEndProperty;
        /// <summary>
        /// Seasonal bounds are AnnualDate? for Daily, Monthly and Weekly. Begins default to
        /// AnnualDate.MinValue and ends to AnnualDate.MaxValue, so an untouched begin/end pair
        /// spans the whole range that type allows.
        /// </summary>
        public static readonly DependencyProperty SeasonalDailyBeginProperty;
        public static readonly DependencyProperty SeasonalMonthlyBeginProperty;
        public static readonly DependencyProperty SeasonalWeeklyBeginProperty;
        public static readonly DependencyProperty SeasonalDailyEndProperty;
        public static readonly DependencyProperty SeasonalMonthlyEndProperty;
        public static readonly DependencyProperty SeasonalWeeklyEndProperty;
        /// <summary>
        /// Start and end ranges are plain strings with no explicit default, for Intraday, Monthly,
        /// Quarterly, Weekly and Yearly; nothing in this class parses or checks their contents.
        /// </summary>
        public static readonly DependencyProperty IntradayStartRangeProperty;
        public static readonly DependencyProperty MonthlyStartRangeProperty;
        public static readonly DependencyProperty QuarterlyStartRangeProperty;
        public static readonly DependencyProperty WeeklyStartRangeProperty;
        public static readonly DependencyProperty YearlyStartRangeProperty;
        public static readonly DependencyProperty IntradayEndRangeProperty;
        public static readonly DependencyProperty MonthlyEndRangeProperty;
        public static readonly DependencyProperty QuarterlyEndRangeProperty;
        public static readonly DependencyProperty WeeklyEndRangeProperty;
        public static readonly DependencyProperty YearlyEndRangeProperty;
        /// <summary>
        /// These are int? counts with defaults of 52 for weekly, 12 for monthly, 4 for quarterly
        /// and 5 for yearly; null can still be assigned.
        /// </summary>
        public static readonly DependencyProperty MonthlyLastBarsFromProperty;
        public static readonly DependencyProperty QuarterlyLastBarsFromProperty;
        public static readonly DependencyProperty YearlyLastBarsFromProperty;
        public static readonly DependencyProperty WeeklyLastBarsFromProperty;
        /// <summary>
        /// UseLocalTime is typed int rather than bool. It is registered with only a change callback
        /// and no explicit default, unlike the other int options, which pass 0.
        /// </summary>
        public static readonly DependencyProperty UseLocalTimeProperty;

        /// <summary>
        /// Returns a new instance whose registered options equal this one's. Each value goes
        /// through the public setter, so on the copy it becomes a local value even where this
        /// instance only held the registered default. A property left out of this initializer keeps
        /// its registered default in the copy instead of the source's value. Because this reads
        /// through GetValue, it has to run on the thread that owns this instance.
        /// </summary>
        public DateOptionsState Copy()
        {
            // The object initializer assigns after the constructor returns, so every setter
            // already fires its change callback on the new object. No handler can be attached yet,
            // which is why the callbacks use a null-conditional invoke. A listener attached after
            // Copy returns hears nothing about these initial values.
            return new DateOptionsState
            {
                SeasonalYears = SeasonalYears,
                IntradayPeriods = IntradayPeriods,
                IntradayCompression = IntradayCompression,
                IncludeCurrentQuarterlyBar = IncludeCurrentQuarterlyBar,
                IncludeCurrentDailyBar = IncludeCurrentDailyBar,
                IncludeCurrentIntradayBar = IncludeCurrentIntradayBar,
                IncludeCurrentMonthlyBar = IncludeCurrentMonthlyBar,
                IncludeCurrentWeeklyBar = IncludeCurrentWeeklyBar,
                IncludeCurrentYearlyBar = IncludeCurrentYearlyBar,
                IntradayModeChooser = IntradayModeChooser,
                MonthlyModeChooser = MonthlyModeChooser,
                QuarterlyModeChooser = QuarterlyModeChooser,
                SeasonalModeChooser = SeasonalModeChooser,
                WeeklyModeChooser = WeeklyModeChooser,
                YearlyModeChooser = YearlyModeChooser,
                WeeklyDateBegin = WeeklyDateBegin,
                MonthlyDateBegin = MonthlyDateBegin,
                QuarterlyDateBegin = QuarterlyDateBegin,
                YearlyDateBegin = YearlyDateBegin,
                IntradayDateBegin = IntradayDateBegin,
                IntradayDateEnd = IntradayDateEnd,
                MonthlyDateEnd = MonthlyDateEnd,
                QuarterlyDateEnd = QuarterlyDateEnd,
                YearlyDateEnd = YearlyDateEnd,
                WeeklyDateEnd = WeeklyDateEnd,
                MonthlyPeriodDateEnd = MonthlyPeriodDateEnd,
                QuarterlyPeriodDateEnd = QuarterlyPeriodDateEnd,
                YearlyPeriodDateEnd = YearlyPeriodDateEnd,
                WeeklyPeriodDateEnd = WeeklyPeriodDateEnd,
                SeasonalDailyBegin = SeasonalDailyBegin,
                SeasonalMonthlyBegin = SeasonalMonthlyBegin,
                SeasonalWeeklyBegin = SeasonalWeeklyBegin,
                SeasonalDailyEnd = SeasonalDailyEnd,
                SeasonalMonthlyEnd = SeasonalMonthlyEnd,
                SeasonalWeeklyEnd = SeasonalWeeklyEnd,
                IntradayStartRange = IntradayStartRange,
                MonthlyStartRange = MonthlyStartRange,
                QuarterlyStartRange = QuarterlyStartRange,
                WeeklyStartRange = WeeklyStartRange,
                YearlyStartRange = YearlyStartRange,
                IntradayEndRange = IntradayEndRange,
                MonthlyEndRange = MonthlyEndRange,
                QuarterlyEndRange = QuarterlyEndRange,
                WeeklyEndRange = WeeklyEndRange,
                YearlyEndRange = YearlyEndRange,
                MonthlyLastBarsFrom = MonthlyLastBarsFrom,
                QuarterlyLastBarsFrom = QuarterlyLastBarsFrom,
                YearlyLastBarsFrom = YearlyLastBarsFrom,
                WeeklyLastBarsFrom = WeeklyLastBarsFrom,
                UseLocalTime = UseLocalTime
            };
        }

        /// <summary>
        /// WPF calls this only when the effective value actually changes, so assigning the value
        /// the property already holds raises nothing. The old and new values in args are not used,
        /// so a listener must read IncludeCurrentQuarterlyBar back to learn the new value.
        /// </summary>
        private static void OnIncludeCurrentQuarterlyBarChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            // The cast holds because the static constructor attaches this callback only to a
            // property registered through PropertyHelper<DateOptionsState>. Attaching it to
            // metadata on another type would make this cast throw InvalidCastException.
            var ui = (DateOptionsState)sender;
            // The ?. skips the call when no handler is attached, as during Copy's initializer. The
            // name comes from nameof, so it follows any rename of the CLR property.
            ui.PropertyChanged?.Invoke(ui, nameof(IncludeCurrentQuarterlyBar));
        }

        /// <summary>
        /// Besides the CLR setter, SetIncludeProperty reaches this callback for
        /// AggregationType.Daily, because it writes the same handle through SetValue.
        /// </summary>
        private static void OnIncludeCurrentDailyBarChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IncludeCurrentDailyBar));
        }

        /// <summary>
        /// SetIncludeProperty reaches this callback for AggregationType.Intraday, just as a direct
        /// assignment to IncludeCurrentIntradayBar does.
        /// </summary>
        private static void OnIncludeCurrentIntradayBarChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IncludeCurrentIntradayBar));
        }

        private static void OnIncludeCurrentMonthlyBarChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IncludeCurrentMonthlyBar));
        }

        private static void OnIncludeCurrentWeeklyBarChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IncludeCurrentWeeklyBar));
        }

        private static void OnIncludeCurrentYearlyBarChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IncludeCurrentYearlyBar));
        }

        /// <summary>
        /// Any int change notifies here, whatever its value, because nothing in this callback or in
        /// the wrapper limits the range.
        /// </summary>
        private static void OnIntradayModeChooserChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IntradayModeChooser));
        }

        private static void OnMonthlyModeChooserChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(MonthlyModeChooser));
        }

        private static void OnQuarterlyModeChooserChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(QuarterlyModeChooser));
        }

        private static void OnSeasonalModeChooserChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(SeasonalModeChooser));
        }

        private static void OnWeeklyModeChooserChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(WeeklyModeChooser));
        }

        private static void OnYearlyModeChooserChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(YearlyModeChooser));
        }

        /// <summary>
        /// Begin and end are separate properties with separate notifications. Between two
        /// assignments, a listener can therefore observe a begin that lies after the end, since no
        /// code here ties the two together. Changing from a date to null also counts as a change
        /// and notifies.
        /// </summary>
        private static void OnWeeklyDateBeginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(WeeklyDateBegin));
        }

        private static void OnMonthlyDateBeginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(MonthlyDateBegin));
        }

        private static void OnQuarterlyDateBeginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(QuarterlyDateBegin));
        }

        private static void OnYearlyDateBeginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(YearlyDateBegin));
        }

        private static void OnIntradayDateBeginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IntradayDateBegin));
        }

        /// <summary>
        /// Intraday has both this begin/end date pair and a start/end range string pair; each of
        /// the four raises only its own name.
        /// </summary>
        private static void OnIntradayDateEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IntradayDateEnd));
        }

        private static void OnMonthlyDateEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(MonthlyDateEnd));
        }

        private static void OnQuarterlyDateEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(QuarterlyDateEnd));
        }

        private static void OnYearlyDateEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(YearlyDateEnd));
        }

        private static void OnWeeklyDateEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(WeeklyDateEnd));
        }

        /// <summary>
        /// This callback notifies under MonthlyPeriodDateEnd, not MonthlyDateEnd, so a listener
        /// filtering on one name does not hear about the other.
        /// </summary>
        private static void OnMonthlyPeriodDateEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(MonthlyPeriodDateEnd));
        }

        private static void OnQuarterlyPeriodDateEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(QuarterlyPeriodDateEnd));
        }

        private static void OnYearlyPeriodDateEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(YearlyPeriodDateEnd));
        }

        private static void OnWeeklyPeriodDateEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(WeeklyPeriodDateEnd));
        }

        /// <summary>
        /// The starting value is AnnualDate.MinValue, not null. Setting null from that default is
        /// therefore a change and notifies, because null and a boxed AnnualDate are not equal.
        /// </summary>
        private static void OnSeasonalDailyBeginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(SeasonalDailyBegin));
        }

        private static void OnSeasonalMonthlyBeginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(SeasonalMonthlyBegin));
        }

        private static void OnSeasonalWeeklyBeginChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(SeasonalWeeklyBegin));
        }

        private static void OnSeasonalDailyEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(SeasonalDailyEnd));
        }

        private static void OnSeasonalMonthlyEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(SeasonalMonthlyEnd));
        }

        private static void OnSeasonalWeeklyEndChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(SeasonalWeeklyEnd));
        }

        /// <summary>
        /// SeasonalYears is a string, and WPF compares string values by content. Assigning a
        /// different but equal string instance therefore raises nothing.
        /// </summary>
        private static void OnSeasonalYearsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(SeasonalYears));
        }

        /// <summary>
        /// Before any assignment, the getter returns the registered default 30. A first assignment
        /// of 30 is no change and stays silent, while assigning null notifies.
        /// </summary>
        private static void OnIntradayPeriodsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IntradayPeriods));
        }

        /// <summary>
        /// The registered default is 5, so only values other than the current effective value reach
        /// this callback.
        /// </summary>
        private static void OnIntradayCompressionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IntradayCompression));
        }

        /// <summary>
        /// The raw string, which may be null or empty, is announced as is; no parsing happens on
        /// change, and listeners read it back unchanged.
        /// </summary>
        private static void OnIntradayStartRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IntradayStartRange));
        }

        private static void OnMonthlyStartRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(MonthlyStartRange));
        }

        private static void OnQuarterlyStartRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(QuarterlyStartRange));
        }

        private static void OnWeeklyStartRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(WeeklyStartRange));
        }

        private static void OnYearlyStartRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(YearlyStartRange));
        }

        private static void OnIntradayEndRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(IntradayEndRange));
        }

        private static void OnMonthlyEndRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(MonthlyEndRange));
        }

        private static void OnQuarterlyEndRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(QuarterlyEndRange));
        }

        private static void OnWeeklyEndRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(WeeklyEndRange));
        }

        private static void OnYearlyEndRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(YearlyEndRange));
        }

        /// <summary>
        /// Starting from the registered default 12, a first assignment of 12 raises nothing because
        /// the effective value does not change.
        /// </summary>
        private static void OnMonthlyLastBarsFromChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(MonthlyLastBarsFrom));
        }

        private static void OnQuarterlyLastBarsFromChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(QuarterlyLastBarsFrom));
        }

        private static void OnYearlyLastBarsFromChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(YearlyLastBarsFrom));
        }

        /// <summary>
        /// The registered default here is 52; assigning null from it notifies like any other
        /// change.
        /// </summary>
        private static void OnWeeklyLastBarsFromChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(WeeklyLastBarsFrom));
        }

        /// <summary>
        /// Every property registered in the static constructor has exactly one callback of this
        /// shape. A new option needs its own handle above, a callback here, a registration, a CLR
        /// wrapper and a line in Copy to behave like the rest.
        /// </summary>
        private static void OnUseLocalTimeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ui = (DateOptionsState)sender;
            ui.PropertyChanged?.Invoke(ui, nameof(UseLocalTime));
        }
    }
}
