namespace Storm
{
    /// <summary>
    /// Number format of the cell that shows a field.
    /// </summary>
    public enum CellFormat
    {
        None,
        Default,
        Last,
        Price,
        Number,
        Integer,
        Quantity,
        Percentage,
        Cash,
        Date,
        Time,
        DateTime,
        Annual,
        DayOfYear,
    }
}
