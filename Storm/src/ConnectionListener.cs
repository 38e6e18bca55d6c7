using System.Security.Cryptography.X509Certificates;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Storm
{
    /// <summary>
    /// This class implements IServerConnectionListener which gets registered as a listener to
    /// the AsyncServerConnection.
    /// 
    /// This allows for our dll library to communicate any connection status to any subscribed
    /// services via the trace logger.
    /// 
    /// Implements the following callbacks:
    /// 
    /// OnConnected
    /// OnDisconnected
    /// OnLoginFailed
    /// OnConnectionAttemptFailed
    /// OnCredentialsExpired
    /// OnConnectedToServer
    /// 
    /// We can add more callbacks implementations here, but for now we are only using these.
    /// 
    /// </summary>
    public class ConnectionListener : AsyncServerConnectionListener, ICredentialsExpirationListener, IConnectionDiagnosticListener
    {
        private readonly ILogger _log;

        public ConnectionListener(ILogger log)
        {
            _log = log;
        }

        public void OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
        {
            _log?.Log("Connected.");
        }

        public void OnDisconnected(ReconnectReason reason)
        {
            _log?.Log("Disconnected.");
        }

        public void OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
        {
            _log?.Log("Login failed: (" + errorCode + ") " + (errorMessage ?? "unknown error"));
        }
        
        public void OnConnectedToServer(string server, int port)
        {
            _log?.Log("Server connection established.");
        }
        
        public void OnConnectionAttemptFailed(ConnectionDetails connectionDetails)
        {
            _log?.Log($"{connectionDetails.ConnectionType ?? string.Empty} connection attempt to {connectionDetails.ServerName} (env={connectionDetails.Environment ?? string.Empty}) failed with error: {connectionDetails.ErrorMsg}");
        }

        public void OnCredentialsExpired(AsyncServerConnectionInstance connection)
        {
            _log?.Log("User credentials expired.");
        }
    }
}
