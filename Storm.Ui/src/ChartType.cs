namespace Storm.Ui
{
    /// <summary>
    /// The chart a history chart table draws: lines, or one of Excel's stock charts (high-low-close, open-high-low-close,
    /// with volume).
    /// </summary>
    public enum ChartType
    {
        Line,
        HLC,
        OHLC,
        VHLC,
        VOHLC,

        NoStock = Line
    }
}
