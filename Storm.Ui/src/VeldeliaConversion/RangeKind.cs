namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// What a range URI of the converted workbook points at.
    /// </summary>
    public enum RangeKind
    {
        Invalid,
        Series,
        Vector
    }
}
