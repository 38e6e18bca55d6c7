namespace Ellevo.Data.Curve
{
  public enum CurveNodePeriodType
  {
    // Default - backend may apply any available calculation logic
    // taking into consideration available parameters such as forced
    // business day calendars, etc. Generally - follow the default logic
    // in the system.
    Automatic,
    // All the calendar days of the week.
    Day,
    // Business days only (without weekends and holidays).
    Workday,
    // Non-business days, usually weekends.
    Weekend,
    // Aggregation by calendar week.
    Week,
    // Aggregation by calendar month.
    Month,

    Quarter,
    Season,
    Year,
    Summer,
    Winter,
    Cycle,
    GasYear,
    // Names callers give to the members above, and members of their own.
    CommodityPeriod,
    DailyDays,
    GovYears,
    Months,
    Quarters,
    SemisPeriod,
    SerialDays,
    WeeklyDays,
    WeeklyEOW,
    WeeklyNone,
    WeeklyWeeks,
    Years
  }
}
