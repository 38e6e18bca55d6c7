/*
 * DateOptionsState is a DependencyObject that also implements INotifyPropertyChanged, and each
 * registered option gets a typed CLR property. Each getter reads the stored value with GetValue
 * and casts it. Each setter calls SetValue, which lets WPF store the value and, on an actual
 * change, run the callback that raises PropertyChanged. The wrappers hold no state of their own,
 * so a binding that writes the dependency property and code that assigns the wrapper change the
 * same slot.
 */
using System;
using System.ComponentModel;
using System.Windows;
using QuadeRex;

namespace Storm.Ui
{
    public partial class DateOptionsState : 
        DependencyObject,
        INotifyPropertyChanged
    {
        /// <summary>
        /// WPF bindings and XAML call GetValue and SetValue directly, skipping these wrappers.
        /// Logic placed in a getter or setter would not run for them, so change handling belongs in
        /// the callbacks.
        /// </summary>
        public string SeasonalYears
        {
            // DependencyObject checks thread access in GetValue and SetValue, so these accessors
            // must be called on the thread that created the instance or they throw
            // InvalidOperationException.
            get { return (string)GetValue(SeasonalYearsProperty); }
            set { SetValue(SeasonalYearsProperty, value); }
        }

        /// <summary>
        /// The getter returns 30 until a value is assigned, from the registered default; null is a
        /// legal value once set.
        /// </summary>
        public int? IntradayPeriods
        {
            get { return (int?)GetValue(IntradayPeriodsProperty); }
            set { SetValue(IntradayPeriodsProperty, value); }
        }

        /// <summary>
        /// The getter returns the registered default 5 until a value is assigned.
        /// </summary>
        public int? IntradayCompression
        {
            get { return (int?)GetValue(IntradayCompressionProperty); }
            set { SetValue(IntradayCompressionProperty, value); }
        }

        /// <summary>
        /// The cast unboxes to int. It cannot meet null because the registered default 0 is a boxed
        /// int and the typed setter only accepts int.
        /// </summary>
        public int IncludeCurrentQuarterlyBar
        {
            get { return (int)GetValue(IncludeCurrentQuarterlyBarProperty); }
            set { SetValue(IncludeCurrentQuarterlyBarProperty, value); }
        }

        /// <summary>
        /// SetIncludeProperty writes this same slot for AggregationType.Daily, so a value set there
        /// reads back here.
        /// </summary>
        public int IncludeCurrentDailyBar
        {
            get { return (int)GetValue(IncludeCurrentDailyBarProperty); }
            set { SetValue(IncludeCurrentDailyBarProperty, value); }
        }

        public int IncludeCurrentIntradayBar
        {
            get { return (int)GetValue(IncludeCurrentIntradayBarProperty); }
            set { SetValue(IncludeCurrentIntradayBarProperty, value); }
        }

        public int IncludeCurrentMonthlyBar
        {
            get { return (int)GetValue(IncludeCurrentMonthlyBarProperty); }
            set { SetValue(IncludeCurrentMonthlyBarProperty, value); }
        }

        public int IncludeCurrentWeeklyBar
        {
            get { return (int)GetValue(IncludeCurrentWeeklyBarProperty); }
            set { SetValue(IncludeCurrentWeeklyBarProperty, value); }
        }

        public int IncludeCurrentYearlyBar
        {
            get { return (int)GetValue(IncludeCurrentYearlyBarProperty); }
            set { SetValue(IncludeCurrentYearlyBarProperty, value); }
        }

        /// <summary>
        /// Any int is accepted, and nothing in the wrapper restricts the range.
        /// </summary>
        public int IntradayModeChooser
        {
            get { return (int)GetValue(IntradayModeChooserProperty); }
            set { SetValue(IntradayModeChooserProperty, value); }
        }

        public int MonthlyModeChooser
        {
            get { return (int)GetValue(MonthlyModeChooserProperty); }
            set { SetValue(MonthlyModeChooserProperty, value); }
        }

        public int QuarterlyModeChooser
        {
            get { return (int)GetValue(QuarterlyModeChooserProperty); }
            set { SetValue(QuarterlyModeChooserProperty, value); }
        }

        public int SeasonalModeChooser
        {
            get { return (int)GetValue(SeasonalModeChooserProperty); }
            set { SetValue(SeasonalModeChooserProperty, value); }
        }

        public int WeeklyModeChooser
        {
            get { return (int)GetValue(WeeklyModeChooserProperty); }
            set { SetValue(WeeklyModeChooserProperty, value); }
        }

        public int YearlyModeChooser
        {
            get { return (int)GetValue(YearlyModeChooserProperty); }
            set { SetValue(YearlyModeChooserProperty, value); }
        }

        /// <summary>
        /// Casting a null stored value to DateTime? gives null rather than throwing, so this getter
        /// is safe to call before any date is assigned.
        /// </summary>
        public DateTime? WeeklyDateBegin
        {
            get { return (DateTime?)GetValue(WeeklyDateBeginProperty); }
            set { SetValue(WeeklyDateBeginProperty, value); }
        }

        public DateTime? MonthlyDateBegin
        {
            get { return (DateTime?)GetValue(MonthlyDateBeginProperty); }
            set { SetValue(MonthlyDateBeginProperty, value); }
        }

        public DateTime? QuarterlyDateBegin
        {
            get { return (DateTime?)GetValue(QuarterlyDateBeginProperty); }
            set { SetValue(QuarterlyDateBeginProperty, value); }
        }

        public DateTime? YearlyDateBegin
        {
            get { return (DateTime?)GetValue(YearlyDateBeginProperty); }
            set { SetValue(YearlyDateBeginProperty, value); }
        }

        public DateTime? IntradayDateBegin
        {
            get { return (DateTime?)GetValue(IntradayDateBeginProperty); }
            set { SetValue(IntradayDateBeginProperty, value); }
        }

        public DateTime? IntradayDateEnd
        {
            get { return (DateTime?)GetValue(IntradayDateEndProperty); }
            set { SetValue(IntradayDateEndProperty, value); }
        }

        public DateTime? MonthlyDateEnd
        {
            get { return (DateTime?)GetValue(MonthlyDateEndProperty); }
            set { SetValue(MonthlyDateEndProperty, value); }
        }

        public DateTime? QuarterlyDateEnd
        {
            get { return (DateTime?)GetValue(QuarterlyDateEndProperty); }
            set { SetValue(QuarterlyDateEndProperty, value); }
        }

        public DateTime? YearlyDateEnd
        {
            get { return (DateTime?)GetValue(YearlyDateEndProperty); }
            set { SetValue(YearlyDateEndProperty, value); }
        }

        public DateTime? WeeklyDateEnd
        {
            get { return (DateTime?)GetValue(WeeklyDateEndProperty); }
            set { SetValue(WeeklyDateEndProperty, value); }
        }

        /// <summary>
        /// This is a separate slot from MonthlyDateEnd; setting one leaves the other unchanged.
        /// </summary>
        public DateTime? MonthlyPeriodDateEnd
        {
            get { return (DateTime?)GetValue(MonthlyPeriodDateEndProperty); }
            set { SetValue(MonthlyPeriodDateEndProperty, value); }
        }

        public DateTime? QuarterlyPeriodDateEnd
        {
            get { return (DateTime?)GetValue(QuarterlyPeriodDateEndProperty); }
            set { SetValue(QuarterlyPeriodDateEndProperty, value); }
        }

        public DateTime? YearlyPeriodDateEnd
        {
            get { return (DateTime?)GetValue(YearlyPeriodDateEndProperty); }
            set { SetValue(YearlyPeriodDateEndProperty, value); }
        }

        public DateTime? WeeklyPeriodDateEnd
        {
            get { return (DateTime?)GetValue(WeeklyPeriodDateEndProperty); }
            set { SetValue(WeeklyPeriodDateEndProperty, value); }
        }

        /// <summary>
        /// The property reads AnnualDate.MinValue rather than null until set, because of the
        /// registered default.
        /// </summary>
        public AnnualDate? SeasonalDailyBegin
        {
            get { return (AnnualDate?)GetValue(SeasonalDailyBeginProperty); }
            set { SetValue(SeasonalDailyBeginProperty, value); }
        }

        public AnnualDate? SeasonalMonthlyBegin
        {
            get { return (AnnualDate?)GetValue(SeasonalMonthlyBeginProperty); }
            set { SetValue(SeasonalMonthlyBeginProperty, value); }
        }

        public AnnualDate? SeasonalWeeklyBegin
        {
            get { return (AnnualDate?)GetValue(SeasonalWeeklyBeginProperty); }
            set { SetValue(SeasonalWeeklyBeginProperty, value); }
        }

        /// <summary>
        /// The property reads AnnualDate.MaxValue until set, from the registered default.
        /// </summary>
        public AnnualDate? SeasonalDailyEnd
        {
            get { return (AnnualDate?)GetValue(SeasonalDailyEndProperty); }
            set { SetValue(SeasonalDailyEndProperty, value); }
        }

        public AnnualDate? SeasonalMonthlyEnd
        {
            get { return (AnnualDate?)GetValue(SeasonalMonthlyEndProperty); }
            set { SetValue(SeasonalMonthlyEndProperty, value); }
        }

        public AnnualDate? SeasonalWeeklyEnd
        {
            get { return (AnnualDate?)GetValue(SeasonalWeeklyEndProperty); }
            set { SetValue(SeasonalWeeklyEndProperty, value); }
        }

        /// <summary>
        /// This is a raw string that is null until set; the wrapper does no parsing.
        /// </summary>
        public string IntradayStartRange
        {
            get { return (string)GetValue(IntradayStartRangeProperty); }
            set { SetValue(IntradayStartRangeProperty, value); }
        }

        public string MonthlyStartRange
        {
            get { return (string)GetValue(MonthlyStartRangeProperty); }
            set { SetValue(MonthlyStartRangeProperty, value); }
        }

        public string QuarterlyStartRange
        {
            get { return (string)GetValue(QuarterlyStartRangeProperty); }
            set { SetValue(QuarterlyStartRangeProperty, value); }
        }

        public string WeeklyStartRange
        {
            get { return (string)GetValue(WeeklyStartRangeProperty); }
            set { SetValue(WeeklyStartRangeProperty, value); }
        }

        public string YearlyStartRange
        {
            get { return (string)GetValue(YearlyStartRangeProperty); }
            set { SetValue(YearlyStartRangeProperty, value); }
        }

        public string IntradayEndRange
        {
            get { return (string)GetValue(IntradayEndRangeProperty); }
            set { SetValue(IntradayEndRangeProperty, value); }
        }

        public string MonthlyEndRange
        {
            get { return (string)GetValue(MonthlyEndRangeProperty); }
            set { SetValue(MonthlyEndRangeProperty, value); }
        }

        public string QuarterlyEndRange
        {
            get { return (string)GetValue(QuarterlyEndRangeProperty); }
            set { SetValue(QuarterlyEndRangeProperty, value); }
        }

        public string WeeklyEndRange
        {
            get { return (string)GetValue(WeeklyEndRangeProperty); }
            set { SetValue(WeeklyEndRangeProperty, value); }
        }

        public string YearlyEndRange
        {
            get { return (string)GetValue(YearlyEndRangeProperty); }
            set { SetValue(YearlyEndRangeProperty, value); }
        }

        /// <summary>
        /// The property reads 12 until assigned, from the registered default.
        /// </summary>
        public int? MonthlyLastBarsFrom
        {
            get { return (int?)GetValue(MonthlyLastBarsFromProperty); }
            set { SetValue(MonthlyLastBarsFromProperty, value); }
        }

        public int? QuarterlyLastBarsFrom
        {
            get { return (int?)GetValue(QuarterlyLastBarsFromProperty); }
            set { SetValue(QuarterlyLastBarsFromProperty, value); }
        }

        public int? YearlyLastBarsFrom
        {
            get { return (int?)GetValue(YearlyLastBarsFromProperty); }
            set { SetValue(YearlyLastBarsFromProperty, value); }
        }

        /// <summary>
        /// The property reads 52 until assigned, from the registered default.
        /// </summary>
        public int? WeeklyLastBarsFrom
        {
            get { return (int?)GetValue(WeeklyLastBarsFromProperty); }
            set { SetValue(WeeklyLastBarsFromProperty, value); }
        }

        /// <summary>
        /// UseLocalTime is an int, not a bool, so callers assign an int, and the getter unboxes the
        /// stored value to int like the other int options.
        /// </summary>
        public int UseLocalTime
        {
            get { return (int)GetValue(UseLocalTimeProperty); }
            set { SetValue(UseLocalTimeProperty, value); }
        }
    }
}
