using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Exposes system broadcast messages from server side. 
    /// To receive notifications receiver must be allowed to receive administrative messages.
    /// Also VeldeliaRelay must have permissions to send administrative messages.
    /// </summary>
    public interface BroadcastMessageFacet : MarketConnection
    {
        /// <summary>
        /// Raised when message from server is received.
        /// </summary>
        event Action<DateTime, string> BroadcastMessage;
    }
}
