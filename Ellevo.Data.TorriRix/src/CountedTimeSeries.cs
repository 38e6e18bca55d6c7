using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A time series shared by reference count between the callers of the timed request caches.
    /// </summary>
    public interface CountedTimeSeries : TimeSeries, IRefCounted
    {
    }
}
