namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// How a range URI of the converted workbook gives its dates.
    /// </summary>
    public enum RangeMethod
    {
        Default,
        Custom,
        OpenEnded,
        Preset,
        Relative
    }
}
