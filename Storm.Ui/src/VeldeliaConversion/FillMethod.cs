namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// How a range URI of the converted workbook fills missing values.
    /// </summary>
    public enum FillMethod
    {
        None,
        Forward,
        Backward,
        Interpolate,
        Average
    }
}
