using System;

namespace Ellevo.Data
{
    /// <summary>
    ///     This is a base interface for all market data info services.
    ///     The actual market connection will one/both of IMarketAccessFacet<T>,
    ///     and/or IAsyncMarketAccessFacet<T>.
    ///
    ///     Derived capability is only optional enhancement, such as adding
    ///     the ability to fetch the last close, alert on market alerts,
    ///     etc.
    ///
    ///     However, which derived capability is really supported is
    ///     implementation dependent, and has to be queried via .AsFacet<T>()
    ///     function.
    /// </summary>
    public interface MarketConnection : IDisposable
    {
        T AsFacet<T>() where T : class, MarketConnection;
        bool IsDisposed { get; }
    }

    public interface ICancellable
    {
        void Cancel();
    }
}
