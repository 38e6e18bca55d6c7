using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Time zone of an exchange, kept up to date from the server.
    /// </summary>
    public interface LiveExchangeTimeZone : ExchangeTimeZone, WithSynchronizationStatus, IDisposable
    {
    }
}
