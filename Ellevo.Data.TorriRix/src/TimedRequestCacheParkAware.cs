namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A subscription of a <see cref="TimedRequestCache{TKey, TSub}"/> told when its last user lets it go (it is
    /// parked until the cache drops it) and when a new user takes it back.
    /// </summary>
    internal interface TimedRequestCacheParkAware
    {
        void OnParked();
        void OnResurrected();
    }
}
