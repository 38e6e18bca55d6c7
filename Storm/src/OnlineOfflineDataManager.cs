using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Storm
{
    /// <summary>
    /// This is an instance of <c>ServerConnectionEvents</c> that simply pokes our 
    /// <c>IManageData</c> instance to start or stop gathering new updates or cancel updates.
    /// This pretty much invalidates the connection event subscription in this class.
    /// </summary>
    public class OnlineOfflineDataManager : AsyncServerConnectionListener
    {
        private readonly ICanGoOnlineOffline _client;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="client">the <c>ICanGoOnlineOffline</c> instance</param>
        public OnlineOfflineDataManager(ICanGoOnlineOffline client)
        {
            _client = client;
        }

        /// <summary>
        /// This class gets called when we connect to a data server.
        /// </summary>
        /// <param name="connectionInstance">the asynchServerConnectionInstance which has information regarding the server name & port</param>
        public void OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
        {
            _client.GoOnline();
            System.Console.WriteLine(connectionInstance + " connected");            
        }

        /// <summary>
        /// The server gets called when login attempt fails.
        /// </summary>
        /// <param name="errorCode">the code will be 1 if the login failed because of invalid credentials; 
        /// for more detailed errors you need to check the log</param>
        /// <param name="errorMessage">returns the error message of login failure in string</param>
        /// <param name="credentialsNeededBeforeContinuing">this is currently not yet implemented</param>
        public void OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
        {
            
        }
        
        /// <summary>
        /// Called when the application gets disconnected from the quotedat server
        /// </summary>
        public void OnDisconnected(ReconnectReason reason)
        {
            _client.GoOffline();
            System.Console.WriteLine("Disconnected");
        }
    }
}
