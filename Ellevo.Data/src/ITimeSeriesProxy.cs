namespace Ellevo.Data
{
    /// <summary>
    /// Proxy of a time series
    /// </summary>
    public interface ITimeSeriesProxy
    {
        TimeSeries Real { get; }
    }
}
