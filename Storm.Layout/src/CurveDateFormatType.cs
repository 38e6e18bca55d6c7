namespace Storm.Layout
{
    public enum CurveDateFormatType
    {
        Short,
        Long,
        YearMonth,
        MonthDay,
        Custom
    }
}
