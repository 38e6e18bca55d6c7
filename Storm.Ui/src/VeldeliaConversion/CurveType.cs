namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// What a converted curve range shows: a curve on a fixed date, the live curve, or a series of curves over dates.
    /// </summary>
    public enum CurveType
    {
        Static,
        Live,
        Series
    }
}
