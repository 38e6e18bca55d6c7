namespace Storm.Ui
{
    /// <summary>
    /// The order of a date's parts as Excel reports it (<c>xlDateOrder</c>).
    /// </summary>
    public enum DateOrder
    {
        MonthDayYear = 0,
        DayMonthYear = 1,
        YearMonthDay = 2
    }
}
