namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// What a mapped symbol holds on the server.
    /// </summary>
    public enum SymbolType
    {
        Unknown,
        TimeSeries,
        ForwardCurve,
        CurveSeries,
        Both
    }
}
