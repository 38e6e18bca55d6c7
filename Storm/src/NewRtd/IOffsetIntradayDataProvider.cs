namespace Storm.NewRtd
{
    /// <summary>
    /// A source of intraday bars counted back from a reference date, which asks its listeners how far back they need.
    /// </summary>
    internal interface IOffsetIntradayDataProvider
    {
    }
}
