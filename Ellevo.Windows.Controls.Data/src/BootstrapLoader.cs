using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using QuadeRex.Authentication;
using QuadeRex.Diagnostics;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Loads the bootstrap parameters (the user's server environments among them) for the credentials typed in the
    /// <see cref="LoginDialog"/>: a request starts after a pause in typing, or at once, and replaces any earlier one.
    /// <see cref="Status"/> changes are raised on the dialog's dispatcher.
    /// </summary>
    public sealed class BootstrapLoader : INotifyPropertyChanged, IDisposable
    {
        private readonly string _userAgent;
        private readonly string _server;
        private readonly Dispatcher _dispatcher;
        private readonly TimeSpan _delay;
        private SecureCredentials _credentials;
        private CancellationTokenSource _cancellation;
        private SynchronizationStatus _status;

        public BootstrapLoader(string userAgent, string bootstrapServerOverride, Dispatcher dispatcher, TimeSpan delay)
        {
            _userAgent = userAgent;
            _server = string.IsNullOrEmpty(bootstrapServerOverride) ? AppConfig.Avalanche.BootstrapAddress : bootstrapServerOverride;
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _delay = delay;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public SynchronizationStatus Status
        {
            get => _status;
            private set
            {
                _status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        public KeyValuePair<string, string>[] Parameters { get; private set; }

        public string Username => _credentials?.Username;

        public string ErrorMessage { get; private set; }

        public WebRequestOutcome RequestOutcome { get; private set; }

        /// <summary>A copy of the credentials of the last request, for the caller to dispose.</summary>
        public SecureCredentials GetCredentials()
        {
            var credentials = _credentials;
            if (credentials == null)
                return null;
            using (var password = credentials.GetPassword())
                return SecureCredentials.TryMake(credentials.Username, password);
        }

        /// <summary>Starts loading for <paramref name="credentials"/>, at once or after the pause, cancelling the request before.</summary>
        public void InitiateRequest(SecureCredentials credentials, bool startImmediately)
        {
            CancelLoading();
            _credentials?.Dispose();
            _credentials = credentials;
            Parameters = null;
            ErrorMessage = null;
            RequestOutcome = WebRequestOutcome.None;
            if (credentials == null)
                return;

            var cancellation = _cancellation = new CancellationTokenSource();
            Status = SynchronizationStatus.Synchronizing;
            _ = LoadAsync(credentials, startImmediately ? TimeSpan.Zero : _delay, cancellation.Token);
        }

        public void CancelLoading()
        {
            _cancellation?.Cancel();
            _cancellation = null;
        }

        public void Dispose()
        {
            CancelLoading();
            _credentials?.Dispose();
            _credentials = null;
        }

        private async Task LoadAsync(SecureCredentials credentials, TimeSpan delay, CancellationToken cancellationToken)
        {
            KeyValuePair<string, string>[] parameters = null;
            Exception error = null;
            try
            {
                await Task.Delay(delay, cancellationToken);
                parameters = await Task.Run(() =>
                {
                    var connection = new AvalancheConnection(_server, credentials, null);
                    return BootstrapQueries.GetBootstrapParametersBlocking(connection, _userAgent).ToArray();
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                error = e;
            }

            await _dispatcher.InvokeAsync(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                    return;
                if (error == null)
                {
                    Parameters = parameters;
                    RequestOutcome = WebRequestOutcome.Success;
                    Status = SynchronizationStatus.Syncrhonized;
                }
                else
                {
                    TraceExt.TraceError(nameof(BootstrapLoader), "Loading bootstrap parameters failed: " + error.Message);
                    ErrorMessage = error.Message;
                    RequestOutcome = error is WebException || error is HttpRequestException ? WebRequestOutcome.ConnectivityIssues : WebRequestOutcome.Unknown;
                    Status = SynchronizationStatus.Error;
                }
            });
        }

        /// <summary>The public parameters of <paramref name="username"/> (such as the single sign-on authority); none when they can't be had.</summary>
        public static async Task<IEnumerable<KeyValuePair<string, string>>> GetUserPublicParams(string username, string userAgent, string url)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(url))
                return Enumerable.Empty<KeyValuePair<string, string>>();
            try
            {
                return await Task.Run(() =>
                {
                    var connection = new AvalancheConnection(url, (AuthData)null, null);
                    return BootstrapQueries.GetUserPublicParamsBlocking(connection, username).ToArray();
                });
            }
            catch (Exception e)
            {
                TraceExt.TraceError(nameof(BootstrapLoader), "Loading public parameters of '" + username + "' failed: " + e.Message);
                return Enumerable.Empty<KeyValuePair<string, string>>();
            }
        }
    }
}
