using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Told by <see cref="IAsyncServerConnection"/> when a logged-in link is ready, lost, or refused.
    /// Calls come in the synchronization context given to <see cref="IAsyncServerConnection.AddListener"/>.
    /// </summary>
    public interface AsyncServerConnectionListener
    {
        void OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason);

        void OnDisconnected(ReconnectReason reason);

        void OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing);
    }
}
