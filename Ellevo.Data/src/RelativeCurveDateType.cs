namespace Ellevo.Data
{
    /// <summary>
    /// Describes the unit for the relative date
    /// </summary>
    public enum RelativeCurveDateType
    {
        Days,
        Weeks,
        Months,
        Years,
        Day = Days,
        CalendarWeek = Weeks,
        CalendarMonth = Months,
        CalendarYear = Years,
    }
}
