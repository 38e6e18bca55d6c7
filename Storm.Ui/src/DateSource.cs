namespace Storm.Ui
{
    /// <summary>
    /// Where a calendar table's start or end date comes from: a date given, or the cell that holds it.
    /// </summary>
    public enum DateSource
    {
        Date,
        Cell
    }
}
