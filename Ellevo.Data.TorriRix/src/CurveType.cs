namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Which curves a curve tree shows: all of them, or only the curve series.
    /// </summary>
    public enum CurveType
    {
        None,
        CurveSeries
    }
}
