namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// How a range URI of the converted workbook aggregates values to its frequency.
    /// </summary>
    public enum ScaleMethod
    {
        Default,
        None,
        Averaged,
        Summed,
        High,
        Low,
        Beginning,
        End,
        And,
        Or,
        Multiplied,
        MissingAmounted,
        NonMissingAmounted
    }
}
