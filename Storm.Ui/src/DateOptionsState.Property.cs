/*
 * The static constructor registers every DateOptionsState option with WPF's property system
 * through PropertyHelper<DateOptionsState>. The helper writes each new DependencyProperty into the
 * static field passed by ref. Each registration names the CLR property with nameof, gives its
 * type, and supplies FrameworkPropertyMetadata that carries the change callback from the
 * DependencyProperties part and, for some, a default value. The calls are grouped by kind and
 * chained, and each Register call is made on the helper returned by the previous call.
 */
using System;
using System.Windows;
using QuadeRex;
using Ellevo.Presentation;

namespace Storm.Ui
{
	public partial class DateOptionsState
	{
		/// <summary>
		/// If any Register call here throws, the type becomes unusable: the runtime rethrows the
		/// failure as TypeInitializationException on every later use of DateOptionsState.
		/// </summary>
		static DateOptionsState()
		{
			var helper = new PropertyHelper<DateOptionsState>();

			// All six IncludeCurrent*Bar values default to 0. The wrapper unboxes GetValue's
			// result to int, so the type argument given here and the wrapper's type have to agree.
			helper = helper
				.Register<int>(ref IncludeCurrentDailyBarProperty, nameof(IncludeCurrentDailyBar), new FrameworkPropertyMetadata(0, OnIncludeCurrentDailyBarChanged))
				.Register<int>(ref IncludeCurrentWeeklyBarProperty, nameof(IncludeCurrentWeeklyBar), new FrameworkPropertyMetadata(0, OnIncludeCurrentWeeklyBarChanged))
				.Register<int>(ref IncludeCurrentMonthlyBarProperty, nameof(IncludeCurrentMonthlyBar), new FrameworkPropertyMetadata(0, OnIncludeCurrentMonthlyBarChanged))
				.Register<int>(ref IncludeCurrentQuarterlyBarProperty, nameof(IncludeCurrentQuarterlyBar), new FrameworkPropertyMetadata(0, OnIncludeCurrentQuarterlyBarChanged))
				.Register<int>(ref IncludeCurrentYearlyBarProperty, nameof(IncludeCurrentYearlyBar), new FrameworkPropertyMetadata(0, OnIncludeCurrentYearlyBarChanged))
				.Register<int>(ref IncludeCurrentIntradayBarProperty, nameof(IncludeCurrentIntradayBar), new FrameworkPropertyMetadata(0, OnIncludeCurrentIntradayBarChanged));

			// Mode choosers default to 0, and there is no Daily chooser among them.
			helper = helper
				.Register<int>(ref IntradayModeChooserProperty, nameof(IntradayModeChooser), new FrameworkPropertyMetadata(0, OnIntradayModeChooserChanged))
				.Register<int>(ref MonthlyModeChooserProperty, nameof(MonthlyModeChooser), new FrameworkPropertyMetadata(0, OnMonthlyModeChooserChanged))
				.Register<int>(ref QuarterlyModeChooserProperty, nameof(QuarterlyModeChooser), new FrameworkPropertyMetadata(0, OnQuarterlyModeChooserChanged))
				.Register<int>(ref SeasonalModeChooserProperty, nameof(SeasonalModeChooser), new FrameworkPropertyMetadata(0, OnSeasonalModeChooserChanged))
				.Register<int>(ref WeeklyModeChooserProperty, nameof(WeeklyModeChooser), new FrameworkPropertyMetadata(0, OnWeeklyModeChooserChanged))
				.Register<int>(ref YearlyModeChooserProperty, nameof(YearlyModeChooser), new FrameworkPropertyMetadata(0, OnYearlyModeChooserChanged));

			// Begin dates pass only a callback to the metadata, so no default value is supplied
			// here.
			helper = helper
				.Register<DateTime?>(ref WeeklyDateBeginProperty, nameof(WeeklyDateBegin), new FrameworkPropertyMetadata(OnWeeklyDateBeginChanged))
				.Register<DateTime?>(ref MonthlyDateBeginProperty, nameof(MonthlyDateBegin), new FrameworkPropertyMetadata(OnMonthlyDateBeginChanged))
				.Register<DateTime?>(ref QuarterlyDateBeginProperty, nameof(QuarterlyDateBegin), new FrameworkPropertyMetadata(OnQuarterlyDateBeginChanged))
				.Register<DateTime?>(ref YearlyDateBeginProperty, nameof(YearlyDateBegin), new FrameworkPropertyMetadata(OnYearlyDateBeginChanged))
				.Register<DateTime?>(ref IntradayDateBeginProperty, nameof(IntradayDateBegin), new FrameworkPropertyMetadata(OnIntradayDateBeginChanged));

			helper = helper
				.Register<DateTime?>(ref IntradayDateEndProperty, nameof(IntradayDateEnd), new FrameworkPropertyMetadata(OnIntradayDateEndChanged))
				.Register<DateTime?>(ref MonthlyDateEndProperty, nameof(MonthlyDateEnd), new FrameworkPropertyMetadata(OnMonthlyDateEndChanged))
				.Register<DateTime?>(ref QuarterlyDateEndProperty, nameof(QuarterlyDateEnd), new FrameworkPropertyMetadata(OnQuarterlyDateEndChanged))
				.Register<DateTime?>(ref YearlyDateEndProperty, nameof(YearlyDateEnd), new FrameworkPropertyMetadata(OnYearlyDateEndChanged))
				.Register<DateTime?>(ref WeeklyDateEndProperty, nameof(WeeklyDateEnd), new FrameworkPropertyMetadata(OnWeeklyDateEndChanged));

			// Period end dates are registered only for Monthly, Quarterly, Yearly and Weekly.
			helper = helper
				.Register<DateTime?>(ref MonthlyPeriodDateEndProperty, nameof(MonthlyPeriodDateEnd), new FrameworkPropertyMetadata(OnMonthlyPeriodDateEndChanged))
				.Register<DateTime?>(ref QuarterlyPeriodDateEndProperty, nameof(QuarterlyPeriodDateEnd), new FrameworkPropertyMetadata(OnQuarterlyPeriodDateEndChanged))
				.Register<DateTime?>(ref YearlyPeriodDateEndProperty, nameof(YearlyPeriodDateEnd), new FrameworkPropertyMetadata(OnYearlyPeriodDateEndChanged))
				.Register<DateTime?>(ref WeeklyPeriodDateEndProperty, nameof(WeeklyPeriodDateEnd), new FrameworkPropertyMetadata(OnWeeklyPeriodDateEndChanged));

			// Seasonal begins default to AnnualDate.MinValue, and the ends in the next group
			// default to AnnualDate.MaxValue, so with neither touched the window covers the type's
			// full range. The type is AnnualDate?, so null is also allowed and differs from those
			// defaults.
			helper = helper
				.Register<AnnualDate?>(ref SeasonalDailyBeginProperty, nameof(SeasonalDailyBegin), new FrameworkPropertyMetadata(AnnualDate.MinValue, OnSeasonalDailyBeginChanged))
				.Register<AnnualDate?>(ref SeasonalWeeklyBeginProperty, nameof(SeasonalWeeklyBegin), new FrameworkPropertyMetadata(AnnualDate.MinValue, OnSeasonalWeeklyBeginChanged))
				.Register<AnnualDate?>(ref SeasonalMonthlyBeginProperty, nameof(SeasonalMonthlyBegin), new FrameworkPropertyMetadata(AnnualDate.MinValue, OnSeasonalMonthlyBeginChanged));

			helper = helper
				.Register<AnnualDate?>(ref SeasonalDailyEndProperty, nameof(SeasonalDailyEnd), new FrameworkPropertyMetadata(AnnualDate.MaxValue, OnSeasonalDailyEndChanged))
				.Register<AnnualDate?>(ref SeasonalWeeklyEndProperty, nameof(SeasonalWeeklyEnd), new FrameworkPropertyMetadata(AnnualDate.MaxValue, OnSeasonalWeeklyEndChanged))
				.Register<AnnualDate?>(ref SeasonalMonthlyEndProperty, nameof(SeasonalMonthlyEnd), new FrameworkPropertyMetadata(AnnualDate.MaxValue, OnSeasonalMonthlyEndChanged));

			// SeasonalYears is a string with no default passed.
			helper = helper
				.Register<string>(ref SeasonalYearsProperty, nameof(SeasonalYears), new FrameworkPropertyMetadata(OnSeasonalYearsChanged));

			// The literals 30 and 5 are boxed as int. A boxed int? that has a value looks the same
			// as a boxed int, so these literals serve as defaults for the int? properties.
			helper = helper
				.Register<int?>(ref IntradayPeriodsProperty, nameof(IntradayPeriods), new FrameworkPropertyMetadata(30, OnIntradayPeriodsChanged))
				.Register<int?>(ref IntradayCompressionProperty, nameof(IntradayCompression), new FrameworkPropertyMetadata(5, OnIntradayCompressionChanged));

            // The start and end ranges in this group and the next are strings registered with no
            // explicit default.
            helper = helper
                .Register<string>(ref IntradayStartRangeProperty, nameof(IntradayStartRange), new FrameworkPropertyMetadata(OnIntradayStartRangeChanged))
                .Register<string>(ref MonthlyStartRangeProperty, nameof(MonthlyStartRange), new FrameworkPropertyMetadata(OnMonthlyStartRangeChanged))
                .Register<string>(ref QuarterlyStartRangeProperty, nameof(QuarterlyStartRange), new FrameworkPropertyMetadata(OnQuarterlyStartRangeChanged))
                .Register<string>(ref WeeklyStartRangeProperty, nameof(WeeklyStartRange), new FrameworkPropertyMetadata(OnWeeklyStartRangeChanged))
                .Register<string>(ref YearlyStartRangeProperty, nameof(YearlyStartRange), new FrameworkPropertyMetadata(OnYearlyStartRangeChanged));

            helper = helper
                .Register<string>(ref IntradayEndRangeProperty, nameof(IntradayEndRange), new FrameworkPropertyMetadata(OnIntradayEndRangeChanged))
                .Register<string>(ref MonthlyEndRangeProperty, nameof(MonthlyEndRange), new FrameworkPropertyMetadata(OnMonthlyEndRangeChanged))
                .Register<string>(ref QuarterlyEndRangeProperty, nameof(QuarterlyEndRange), new FrameworkPropertyMetadata(OnQuarterlyEndRangeChanged))
                .Register<string>(ref WeeklyEndRangeProperty, nameof(WeeklyEndRange), new FrameworkPropertyMetadata(OnWeeklyEndRangeChanged))
                .Register<string>(ref YearlyEndRangeProperty, nameof(YearlyEndRange), new FrameworkPropertyMetadata(OnYearlyEndRangeChanged));
            
            // The defaults here are 52 weekly, 12 monthly, 4 quarterly and 5 yearly, all stored as
            // int? so that callers can also assign null.
            helper = helper
                .Register<int?>(ref WeeklyLastBarsFromProperty, nameof(WeeklyLastBarsFrom), new FrameworkPropertyMetadata(52, OnWeeklyLastBarsFromChanged))
                .Register<int?>(ref MonthlyLastBarsFromProperty, nameof(MonthlyLastBarsFrom), new FrameworkPropertyMetadata(12, OnMonthlyLastBarsFromChanged))
                .Register<int?>(ref QuarterlyLastBarsFromProperty, nameof(QuarterlyLastBarsFrom), new FrameworkPropertyMetadata(4, OnQuarterlyLastBarsFromChanged))
                .Register<int?>(ref YearlyLastBarsFromProperty, nameof(YearlyLastBarsFrom), new FrameworkPropertyMetadata(5, OnYearlyLastBarsFromChanged))
                ;

			// The helper returned by this last Register call is discarded because nothing is
			// registered after UseLocalTime. This int is the only one registered without an
			// explicit default.
			helper
				.Register<int>(ref UseLocalTimeProperty, nameof(UseLocalTime), new FrameworkPropertyMetadata(OnUseLocalTimeChanged))
				;
		}
	}
}
