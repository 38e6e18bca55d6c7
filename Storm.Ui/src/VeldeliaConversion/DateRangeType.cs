namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// How one end of a range's dates is given (<see cref="SeriesIndexer.GetDateRangeType"/>): a date, relative to
    /// today, or open (empty, "min" or "max").
    /// </summary>
    public enum DateRangeType
    {
        Custom,
        Relative,
        Open
    }
}
