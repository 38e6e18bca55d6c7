/*
 * Manages one process-wide market data connection through static state, with a lazily created
 * singleton instance for callers that need one. A caller supplies a server set and credentials,
 * and the server set is fetched from a bootstrap query first when none is given. A
 * GvIpcMarketConnection is then built and its events are wired to static handlers. A static
 * TaskCompletionSource records each login outcome: true when the connection reports AllOk or a
 * password change ends, cancelled when credentials are missing or rejected. Disconnect tears the
 * connection down and resets the flags so the next SupplyServerSet logs in again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Runtime.CompilerServices;
using Ellevo.Connectivity.AvalancheClient;

using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Authentication;

// Until we build against .NET 4.0 we will use Task-based Asynchronous Pattern using nuget from Microsoft.
using Tasks =  System.Threading.Tasks;

namespace Storm.DataSource {
    // Design note. The exposure of some statics is needed since we create an instance internally when initializing the StormRtd
    // We don't have control over its lifetime without uncessarily a lot of code.

    public partial class DataSourceManager : AvalancheListener {

        /// <summary>
        /// Raises CredentialsNeeded with an empty message at most once until Disconnect clears
        /// credentialsFired, and only while no connection exists and someone has subscribed.
        /// </summary>
        internal static void FireCredentialsNeeded() {
            if (!IsConnectionCreated && CredentialsNeeded != null && !credentialsFired) {
                // Fire it once
                CredentialsNeeded("");                
                credentialsFired = true;
            }
        }

        public static AsyncServerConnection GetAsyncServerConnection() {
            return connection.Connection;
        }

        public static IAvalancheConnection GetAvalancheConnection() {
            return connection.AvalancheConnection;
        }

        public static MarketConnection GetMarketConnection() {
            return connection;
        }

        public static ServerSet GetServerSet() {
            return serverSet;
        }

        /// <summary>
        /// TrySetCanceled fails if the source is already completed, so a fresh source is created
        /// and cancelled instead; tcs.Task then reflects this latest outcome, while tasks taken
        /// earlier keep their old result.
        /// </summary>
        private static void SetCanceled() {
            if (!tcs.TrySetCanceled()) {
                // Already triggered, replace it. 
                tcs = new Tasks.TaskCompletionSource<bool>();
                tcs.TrySetCanceled();
            }
        }

        /// <summary>
        /// Works like SetCanceled: if the current source already finished, a new one receives the
        /// result, so WaitForConnection callers after this point see it.
        /// </summary>
        private static void SetResult(bool result) {
            if (!tcs.TrySetResult(result)) {
                // Already triggered, replace it
                tcs = new Tasks.TaskCompletionSource<bool>();
                tcs.TrySetResult(result);
            }
        }

        /// <summary>
        /// SecureCredentials.TryMake builds the AuthData; a null result makes the overload below
        /// cancel the pending wait.
        /// </summary>
        public void SupplyServerSet(ServerSet set, string username, string password) {
            SupplyServerSet(set, SecureCredentials.TryMake(username, password));
        }

        public async void SupplyServerSet(ServerSet set, AuthData authData) {
            if (authData == null) {
                SetCanceled();
                return;
            }
            // connectionStarted is set before the bootstrap await, so a second call made while the
            // first is still awaiting is ignored rather than building a second connection.
            if (!connectionStarted) {
                // A completed source is replaced so that waiters on this login do not see the
                // outcome of a previous one.
                if (tcs.Task.IsCompleted)
                    tcs = new Tasks.TaskCompletionSource<bool>();
                connectionStarted = true;
                if (set == null) {
                    set = await GetServerSetFromBootstrap(authData);
                }
                // The semaphore caps concurrent requests at
                // AvalancheConnection.DefaultConnectionLimit, and the connection gets a single
                // product id.
                connection = GvIpcMarketConnection.FromServerSetAndProductIds(set, new QuadeRex.AsyncSemaphore(AvalancheConnection.DefaultConnectionLimit), new string[] { "MVXLT" });
                var credentials = connection.AsFacet<CredentialsFacet>();
                if (credentials != null) {
                    // The auth data is stored under the same key that OnPasswordExpiredInternal
                    // passes to ChangePassword.
                    credentials.SetAuthData("BraveTia", authData);
                }
                // The user agent is built as a name with the assembly version, plus
                // semicolon-separated key=value details, for example
                // "Excel=Excel.16;User=...;CPU#=8".
                string clientId = String.Format("ExcelTools/{0}", typeof(DataSourceManager).Assembly.GetName().Version);
                string clientDetails = String.Format("Excel={0}", String.Format("Excel.{0}", Process.GetCurrentProcess().MainModule.FileVersionInfo.ProductMajorPart));
                clientDetails += ";User=" + Environment.UserName;
                clientDetails += ";Machine=" + Environment.MachineName;
                clientDetails += ";OS=" + Environment.OSVersion;
                clientDetails += ";x64=" + Environment.Is64BitOperatingSystem;
                clientDetails += ";CPU#=" + Environment.ProcessorCount;
                clientDetails += ";Domain=" + Environment.UserDomainName;
                clientDetails += ";.NET=" + Environment.Version;
                connection.SetUserAgent(clientId, clientDetails);
                // The handlers are subscribed after the user agent and auth data are set.
                // StatusChanged completes the wait, CredentialsNeeded cancels it, and
                // PasswordExpired runs the change-password dialogs.
                connection.StatusChanged += OnConnectionStatusChanged;
                connection.CredentialsNeeded += OnCredentialsNeeded;
                connection.PasswordExpired += OnPasswordExpiredInternal;
                DataSourceManager.serverSet = set;
            }
        }

        /// <summary>
        /// Repeats the change dialog and progress dialog until the progress dialog does not return
        /// false. Cancelling the change dialog cancels the wait and clears connectionStarted so the
        /// next SupplyServerSet can start over.
        /// </summary>
        private void OnPasswordExpiredInternal(ChangePasswordFacet changePasswordFacet, string message) {
            if (changePasswordFacet == null)
                return;

            bool shouldRetry;
            do
            {
                var changePasswordDialog = new Ellevo.Windows.Controls.ChangeCredentialsDialog(message + " You can change your password later via Settings.");
                new System.Windows.Interop.WindowInteropHelper(changePasswordDialog);
                changePasswordDialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                if (changePasswordDialog.ShowDialog() != true)
                {
                    SetCanceled();
                    connectionStarted = false;
                    return;
                }

                var passwordChangeResult = changePasswordFacet.ChangePassword("BraveTia", changePasswordDialog.GetOldPassword(), changePasswordDialog.GetNewPassword());
                var passwordChangeProgress = new PasswordChangeProgressDisplay() { StatusSource = passwordChangeResult };
                new System.Windows.Interop.WindowInteropHelper(passwordChangeProgress);
                passwordChangeProgress.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                // ShowDialog returns a nullable bool, so only an explicit false retries, and a
                // null result ends the loop as a success.
                shouldRetry = passwordChangeProgress.ShowDialog() == false;
            } while (shouldRetry);

            // A completed password change counts as a successful login, so the wait completes with
            // true and DataSourceCreated is raised.
            SetResult(true);
            DataSourceCreated();
        }

        /// <summary>
        /// Reuses the static credentials handler with a fixed message, for when the caller judges
        /// the entered credentials invalid.
        /// </summary>
        public void OnUserCredentialsNeeded() {
            OnCredentialsNeeded(null, "Invalid username/password.");            
        }

        /// <summary>
        /// Cancels current waiters and then replaces the source, so the next WaitForConnection
        /// returns a task that is still pending while the user re-enters credentials.
        /// </summary>
        private static void OnCredentialsNeeded(string dummy, string errorMessage) {
            SetCanceled();
            connectionStarted = false;
            tcs = new Tasks.TaskCompletionSource<bool>();
            CredentialsNeeded(errorMessage);
        }

        /// <summary>
        /// Ignores status changes until AllOk holds, then completes the wait.
        /// </summary>
        private static void OnConnectionStatusChanged(QuadeRex.ReconnectReason reason) {
            if (connection.AllOk) {
                SetResult(true);
                if (DataSourceCreated != null) {
                    DataSourceCreated();
                }
                // Unsubscribing here means later reconnects on the same connection do not complete
                // the wait or raise DataSourceCreated again.
                connection.StatusChanged -= OnConnectionStatusChanged;
            }
        }

        /// <summary>
        /// Queries the bootstrap service for server addresses, with this instance registered as a
        /// listener on the current synchronization context.
        /// </summary>
        private async Tasks.Task<ServerSet> GetServerSetFromBootstrap(AuthData authData) {
            var avalancheConnection = new AvalancheConnection(AppConfig.Avalanche.BootstrapAddress, authData, null);
            avalancheConnection.AddListener(this, SynchronizationContext.Current);
            var query = BootstrapQueries.GetBootstrapParameters(avalancheConnection, null);

            var received = new Tasks.TaskCompletionSource<bool>();
            query.ResponseReceived += _ => received.TrySetResult(true);
            // The status is checked after the handler is attached, so a response that arrived
            // before subscription still ends the wait; TrySetResult makes a double completion
            // harmless.
            if (query.DownloadStatus == DownloadStatus.OK || query.DownloadStatus == DownloadStatus.Error)
                received.TrySetResult(true);
            await received.Task;

            // A key that is missing leaves its value null, so the server set gets no addresses for
            // that kind and no local-symbols setting.
            IEnumerable<string> avalancheAddresses = null, gvipcAddresses = null;
            bool? useLocalSymbols = null;
            foreach (var parameter in query) {
                if (parameter.Key == "AVALANCHE")
                    avalancheAddresses = SplitAddresses(parameter.Value.Trim());
                else if (parameter.Key == "MT")
                    gvipcAddresses = SplitAddresses(parameter.Value.Trim());
                else if (parameter.Key == "LOCAL_SYMBOLS") {
                    // A value that does not parse leaves 0, so "1" gives true and "abc" gives
                    // false.
                    int localSymbols;
                    int.TryParse(parameter.Value, out localSymbols);
                    useLocalSymbols = localSymbols != 0;
                }
            }
            return new ServerSet(ServerSetSource.Bootstrap, null, gvipcAddresses, avalancheAddresses, null, null, localSymbols: useLocalSymbols);
        }

        /// <summary>
        /// Splits on ';' and drops empty entries, so "a;;b;" gives a and b, while ";;" or an empty
        /// string gives null instead of an empty list.
        /// </summary>
        private static IEnumerable<string> SplitAddresses(string mt) {
            if (String.IsNullOrEmpty(mt)) {
                return null;
            }
            var firstTry = mt.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            return firstTry.Length > 0 ? (IEnumerable<string>)firstTry : null;            
        }

        /// <summary>
        /// True only when a connection exists and reports AllOk, whereas IsConnectionCreated is
        /// true as soon as SupplyServerSet has built the connection.
        /// </summary>
        public static bool IsCurrentlyConnected {
            get {
                return connection != null && connection.AllOk;
            }
        }

        public static bool IsConnectionCreated {
            get {
                return connection != null;
            }
        }

        // Fires another, new instance than the one called by Excel (that could cause support nightmares).
        public static event System.Action DataSourceCreated;

        /// <summary>
        /// Raised with an error message when the connection rejects credentials, and with an empty
        /// string by FireCredentialsNeeded.
        /// </summary>
        public static event System.Action<string> CredentialsNeeded;               

        /// <summary>
        /// Returns the task of the current source; callers should fetch it again after a
        /// cancellation, because handlers replace the source.
        /// </summary>
        public static Tasks.Task WaitForConnection() {
            return tcs.Task;
        }        

        // Closes the connection so that the next SupplyServerSet logs in again; used by Logout.
        internal static void Disconnect() {
            // The handlers are removed before Dispose so a disposing connection cannot complete or
            // cancel the wait for the next login.
            lock (Lock) {
                if (connection != null) {
                    connection.StatusChanged -= OnConnectionStatusChanged;
                    connection.CredentialsNeeded -= OnCredentialsNeeded;
                    connection.Dispose();
                    connection = null;
                }
                connectionStarted = false;
                credentialsFired = false;
                if (tcs.Task.IsCompleted)
                    tcs = new Tasks.TaskCompletionSource<bool>();
            }
        }

        /// <summary>
        /// Lazily creates the shared instance under Lock, so concurrent callers get the same
        /// object.
        /// </summary>
        public static DataSourceManager Get() {
            lock (Lock) {
                if (instance == null) {
                    instance = new DataSourceManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Guards FireCredentialsNeeded so it raises the event once per Disconnect cycle.
        /// </summary>
        private static bool credentialsFired = false;
        /// <summary>
        /// Carries the outcome of the current login attempt; SetResult, SetCanceled and the
        /// handlers may replace it.
        /// </summary>
        private static Tasks.TaskCompletionSource<bool> tcs = new Tasks.TaskCompletionSource<bool>();
        /// <summary>
        /// Set when SupplyServerSet begins a login; the cancellation paths and Disconnect clear it
        /// to allow a retry.
        /// </summary>
        private static bool connectionStarted = false;
        private static GvIpcMarketConnection connection;
        private static ServerSet serverSet;
        private static DataSourceManager instance;
        /// <summary>
        /// Serialises singleton creation and Disconnect.
        /// </summary>
        private static object Lock = new object();
    }
}
