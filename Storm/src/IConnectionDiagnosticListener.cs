using Ellevo.Connectivity.IpcClient;

namespace Storm
{
    /// <summary>
    /// Told of each attempt to reach a data server, for diagnostics.
    /// </summary>
    public interface IConnectionDiagnosticListener
    {
        void OnConnectedToServer(string server, int port);

        void OnConnectionAttemptFailed(ConnectionDetails connectionDetails);
    }
}
