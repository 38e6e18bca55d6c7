namespace Storm.Ui
{
    /// <summary>
    /// How a curve date is given.
    /// </summary>
    public enum CurveDateKind
    {
        Latest,
        Today,
        Exact,
        CellReference,
        DaysBack,
        WeeksBack,
        MonthsBack,
        YearsBack
    }
}
