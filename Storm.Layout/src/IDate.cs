/*
 * Declares the enums and interfaces that describe a history request's dates. They cover the
 * period, how the range is specified, how daily counts treat days, the seasonal range and curve
 * dates. IDateOptions gathers all of these choices, and IHistoryDateMaker produces the resulting
 * sequence of dates.
 */
using QuadeRex;
using QuadeRex.Reflection;
using Ellevo.Data;
using QuadeRex;
using System;
using System.Collections.Generic;

namespace Storm.Layout
{
    public enum HistoryRequestPeriod
    {
        Daily,
        Weekly,
        Monthly,
        Quarterly,
        Yearly,
        ContractMonths,
        Intraday,
        Seasonal
    };

    /// <summary>
    /// The three bits combine freely, and All (7) is their union. For example, FirstCell|LastBar is
    /// 5. Formatted is only another name for All.
    /// </summary>
    [Flags]
    public enum FormulaFilling { FirstCell = 0x1, LastCell = 0x2, LastBar = 0x4, All = 0x7, Formatted = All }

    /// <summary>
    /// Only three distinct values exist, 0, 1 and 2. Every other member is an alias of one of them,
    /// so Count, Last and NumberOfPeriods all equal Periods, and an alias and its target cannot
    /// both be case labels in one switch.
    /// </summary>
    public enum HistoryRequestSpecType
    {
        Periods,
        DataRange,
        DynamicDataRange,

        Count = Periods,
        Dates = DataRange,
        Last = Periods,
        LastNBars = Periods,
        ExtendedRange = DynamicDataRange,
        IntradayDateRange = DataRange,
        SpecifyDates = DataRange,
        SpecifyReferences = DynamicDataRange,
        StartAndEnd = DataRange,
        EXPLICIT = DynamicDataRange,

        Relative = Periods,
        Period = Periods,
        NumOfPeriods = Periods,
        NumberOfPeriods = Periods,
        DateRange = DataRange,
        Dynamic = DynamicDataRange,
        /// <summary>
        /// This is an alias of an alias. EXPLICIT already equals DynamicDataRange, so this member
        /// does too.
        /// </summary>
        EXPLICIT_DATE_RANGE_SPEC = EXPLICIT
    }

    public enum DailyLastMode
    {
        [DisplayNameEx("weekdays")]
        Weekdays,
        [DisplayNameEx("calendar days")]
        CalendarDays,
        [DisplayNameEx("traded days")]
        TradedDays,
        [DisplayNameEx("common pricing days")]
        CommonPricing,

        /// <summary>
        /// Members from here on carry no display-name attribute. Their values continue from
        /// CommonPricing as 4, 5, 6 and so on.
        /// </summary>
        LastTradeableDay,
        Executable,
        ClosingPrice,
        Current,
        Previous,
        DailyOnly,
        LastDay,
        LastOHLC,
        IncludeAll,
        IncludeData,
        ShowingAll,
        ShowingOnlyLast,

        /// <summary>
        /// These aliases reuse values 0, 1 and 2, so, for example, ExcludingWeekends and Weekdays
        /// are the same value.
        /// </summary>
        ExcludingWeekends = Weekdays,
        IncludingWeekends = CalendarDays,
        TradingDays = TradedDays
    }

    public enum SeasonalRange
    {
        Daily,
        Weekly,
        Monthly,
    }

    public interface ICurveDate
    {
        string DateString { get; }
        WithValue DateValue { get; }
        string DisplayString { get; }
    }

    public interface IDateOptions : IEquatable<IDateOptions>
    {
        AggregationType SelectedPeriod { get; }
        HistoryRequestSpecType SelectedSpecType { get; }
        DailyLastMode DailyLastMode { get; }

        DateTime? StartDate { get; }
        DateTime? EndDate { get; }
        string StartDateRange { get; }
        string EndDateRange { get; }

        int? NumOfPeriods { get; }

        /// <summary>
        /// Unlike the other request dates, this value and the date collections below have setters,
        /// so code holding the options can assign them.
        /// </summary>
        DateTime? LastDate { get; set; }

        /// <summary>
        /// A SortedSet keeps these dates in ascending order and silently ignores duplicates.
        /// </summary>
        SortedSet<DateTime> PrefetchedDates { get; set; }
        SortedSet<DateTime> Holidays { get; set; }
        IEnumerable<DateTime> IntradayDates { get; set; }

        int? IntradayCompression { get; }
        bool SkipCurrentBar { get; }
        bool? DailyRangeIncludeWeekends { get; }

        SeasonalType SelectedSeasonalRange { get; }
        int[] SeasonalYears { get; }
        AnnualDate? SeasonalStart { get; }
        AnnualDate? SeasonalEnd { get; }
        int? DaysIntoAccount { get; }
        int? WeeklyStartDay { get; }

        bool UseLocalTime { get; set; }
    }

    public interface IHistoryDateMaker
    {
        IEnumerable<DateTime> GetDates();
    }
}
