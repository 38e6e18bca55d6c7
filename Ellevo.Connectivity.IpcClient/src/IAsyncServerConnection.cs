using System.Threading;

using QuadeRex.Authentication;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A connection to the binary market-data server that logs in by itself and keeps reconnecting.
    /// Queries register as listeners and send their requests on the instance handed to
    /// <see cref="AsyncServerConnectionListener.OnConnected"/>.
    /// </summary>
    public interface IAsyncServerConnection
    {
        /// <summary>
        /// Adds a listener, told in <paramref name="context"/> (or on the connection's thread when
        /// null); a listener added while connected is told at once.
        /// </summary>
        void AddListener(AsyncServerConnectionListener listener, SynchronizationContext context);

        void RemoveListener(AsyncServerConnectionListener listener);

        /// <summary>
        /// Sets the credentials to log in with, and logs in again with them.
        /// </summary>
        void SetAuthData(AuthData authData, bool setAnonymous);
    }
}
