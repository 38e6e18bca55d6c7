using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using QuadeRex;
using QuadeRex.Authentication;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The connection to the binary market-data server. Once it has credentials and a listener, a
    /// thread of its own tries the connection points in turn, logs in, hands the logged-in
    /// <see cref="AsyncServerConnectionInstance"/> to the listeners, reads responses, and reconnects
    /// when the link is lost or the credentials or servers change.
    /// </summary>
    public sealed class AsyncServerConnection : IAsyncServerConnection, IDisposable
    {
        private static readonly TimeSpan __connectTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan __maxRetryDelay = TimeSpan.FromSeconds(30);

        private readonly object _lock = new object();
        private readonly List<(AsyncServerConnectionListener Listener, SynchronizationContext Context)> _listeners
            = new List<(AsyncServerConnectionListener, SynchronizationContext)>();

        private ConnectionPointSet _connectionPointSet;
        private AuthData _authData;
        private string _userAgent;
        private string _userAgentParams;
        private string _impersonatedLogin;
        private string _impersonatedEnvironment;
        private AsyncServerConnectionInstance _instance;
        private bool _passwordExpired;
        private ReconnectReason? _restartReason;
        private bool _loginRefused;
        private int _session;
        private int _nextPoint;
        private Thread _thread;
        private bool _disposed;

        public AsyncServerConnection(ConnectionPointSet connectionPointSet)
        {
            _connectionPointSet = connectionPointSet ?? throw new ArgumentNullException(nameof(connectionPointSet));
        }

        /// <summary>
        /// The servers used when a server set names none, for the given environment.
        /// </summary>
        public static ConnectionPointSet GetDefaultConnectionPointSet(string environmentId)
            => new ConnectionPointSet(ServerSettings.Default1.ConnectionPointSet.ConnectionPoints, environmentId);

        public ConnectionPointSet ConnectionPointSet
        {
            get { lock (_lock) return _connectionPointSet; }
        }

        /// <summary>
        /// The details of the current link, or null when not connected.
        /// </summary>
        public ConnectionDetails ConnectionDetails
        {
            get { lock (_lock) return _instance?.ConnectionDetails; }
        }

        public void SetUserAgent(string userAgent, string userAgentParams)
        {
            lock (_lock)
            {
                _userAgent = userAgent;
                _userAgentParams = userAgentParams;
            }
        }

        public void SetAuthData(AuthData authData, bool setAnonymous)
        {
            lock (_lock)
            {
                _authData?.Dispose();
                _authData = authData?.Copy();
                Restart(ReconnectReason.CredentialsChanged);
            }
        }

        internal void SetAuthDataInternal(SecureCredentials credentials, bool setAnonymous)
            => SetAuthData(credentials, setAnonymous);

        /// <summary>
        /// A copy of the credentials, for the caller to dispose; null when none are set.
        /// </summary>
        public AuthData GetAuthData()
        {
            lock (_lock)
                return _authData?.Copy();
        }

        public void SetImpersonatedLogin(string impersonatedLogin, string environmentId)
        {
            lock (_lock)
            {
                _impersonatedLogin = impersonatedLogin;
                _impersonatedEnvironment = environmentId;
                Restart(ReconnectReason.ServerChanged);
            }
        }

        public void SetNewServersWithImpersonatedLogin(string impersonatedLogin, ConnectionPointSet connectionPointSet)
        {
            lock (_lock)
            {
                _impersonatedLogin = impersonatedLogin;
                _impersonatedEnvironment = null;
                _connectionPointSet = connectionPointSet ?? _connectionPointSet;
                _nextPoint = 0;
                Restart(ReconnectReason.ServerChanged);
            }
        }

        public void AddListener(AsyncServerConnectionListener listener, SynchronizationContext context)
        {
            if (listener == null)
                throw new ArgumentNullException(nameof(listener));

            AsyncServerConnectionInstance instance;
            bool passwordExpired;

            lock (_lock)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(AsyncServerConnection));

                _listeners.RemoveAll(l => ReferenceEquals(l.Listener, listener));
                _listeners.Add((listener, context));
                instance = _instance;
                passwordExpired = _passwordExpired;
                EnsureThread();
            }

            if (instance != null)
                NotifyConnected((listener, context), instance, passwordExpired, ReconnectReason.Initial);
        }

        public void RemoveListener(AsyncServerConnectionListener listener)
        {
            lock (_lock)
                _listeners.RemoveAll(l => ReferenceEquals(l.Listener, listener));
        }

        public void Dispose()
        {
            AsyncServerConnectionInstance instance;
            lock (_lock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                instance = _instance;
                _instance = null;
                _authData?.Dispose();
                _authData = null;
                Monitor.PulseAll(_lock);
            }
            instance?.Dispose();
        }

        private void Restart(ReconnectReason reason)
        {
            _restartReason = reason;
            _loginRefused = false;
            _instance?.Dispose();
            EnsureThread();
            Monitor.PulseAll(_lock);
        }

        private void EnsureThread()
        {
            if (_thread != null || _disposed || _authData == null || _listeners.Count == 0)
                return;

            _thread = new Thread(Run) { IsBackground = true, Name = "AsyncServerConnection" };
            _thread.Start();
        }

        private bool CanConnect => _authData != null && !_loginRefused && _listeners.Count > 0;

        private void Run()
        {
            var reason = ReconnectReason.Initial;
            var retryDelay = TimeSpan.FromSeconds(1);
            var unreachable = false;

            while (true)
            {
                ConnectionPoint[] points;
                string conditions;
                string userAgent;
                string environment;

                lock (_lock)
                {
                    while (!_disposed && !CanConnect)
                        Monitor.Wait(_lock);
                    if (_disposed)
                        return;

                    _restartReason = null;
                    points = _connectionPointSet.ConnectionPoints.ToArray();
                    userAgent = UserAgentHelpers.EnsureUserAgent(_userAgent);
                    environment = _impersonatedEnvironment ?? _connectionPointSet.Environment;
                    conditions = LoginRequestConditionBuilder.Build(_authData, _userAgent, _userAgentParams, null, environment, null, false, _impersonatedLogin);
                }

                string lastError = "No server to connect to.";
                var linked = false;

                for (var attempt = 0; attempt < points.Length; attempt++)
                {
                    var index = (_nextPoint + attempt) % points.Length;
                    var details = new ConnectionDetails { Environment = environment, UserAgent = userAgent };
                    SingleServerConnection link = null;

                    try
                    {
                        link = SingleServerConnection.Open(points[index], __connectTimeout, userAgent, details);
                        if (link == null)
                            continue;

                        var refusal = link.Login(conditions);
                        details.LoginTime = DateTime.UtcNow - details.ConnectStartTime;

                        if (refusal is ResponseMessage refused)
                        {
                            link.Dispose();
                            lock (_lock)
                                _loginRefused = _restartReason == null;
                            Notify(l => l.OnLoginFailed(refused.ResponseCode.ErrorCode, refused.ErrorMessage, true));
                            break;
                        }

                        _nextPoint = index;
                        retryDelay = TimeSpan.FromSeconds(1);

                        if (unreachable)
                        {
                            unreachable = false;
                            Notify<IServerUnreachabilityListener>(l => l.OnServerReachable());
                        }

                        RunLink(link, details, reason);
                        link = null;
                        linked = true;

                        lock (_lock)
                        {
                            if (_disposed)
                                return;
                            reason = _restartReason ?? ReconnectReason.ConnectionLost;
                        }

                        var lostReason = reason;
                        Notify(l => l.OnDisconnected(lostReason));
                        break;
                    }
                    catch (Exception ex)
                    {
                        link?.Dispose();
                        details.ErrorMsg = ex.Message;
                        lastError = $"{points[index].Host}: {ex.Message}";
                        Trace.TraceWarning("Unable to connect to " + lastError);
                    }
                }

                lock (_lock)
                {
                    if (_disposed)
                        return;
                    if (!linked && CanConnect && _restartReason == null)
                    {
                        if (!unreachable)
                        {
                            unreachable = true;
                            var error = lastError;
                            Notify<IServerUnreachabilityListener>(l => l.OnServerUnreachable(error));
                        }
                        Monitor.Wait(_lock, retryDelay);
                        retryDelay = TimeSpan.FromTicks(Math.Min(retryDelay.Ticks * 2, __maxRetryDelay.Ticks));
                    }
                }
            }
        }

        private void RunLink(SingleServerConnection link, ConnectionDetails details, ReconnectReason reason)
        {
            var instance = new AsyncServerConnectionInstance(link, details);
            (AsyncServerConnectionListener, SynchronizationContext)[] listeners;
            int session;

            lock (_lock)
            {
                if (_disposed || _restartReason != null)
                {
                    instance.Dispose();
                    return;
                }
                _instance = instance;
                _passwordExpired = link.PasswordExpired;
                session = ++_session;
                listeners = _listeners.ToArray();
            }

            if (!string.IsNullOrEmpty(link.MessageOfTheDay))
                Notify<MessageOfTheDayListener>(l => l.OnMessageOfTheDay(link.MessageOfTheDay));

            foreach (var listener in listeners)
                NotifyConnected(listener, instance, link.PasswordExpired, reason);

            link.Run(instance, session, text => Notify<IBroadcastMessageListener>(l => l.OnBroadcastMessage(text)));

            lock (_lock)
            {
                if (ReferenceEquals(_instance, instance))
                    _instance = null;
            }
            instance.Dispose();
        }

        private static void NotifyConnected((AsyncServerConnectionListener Listener, SynchronizationContext Context) listener,
            AsyncServerConnectionInstance instance, bool passwordExpired, ReconnectReason reason)
        {
            if (!passwordExpired)
                SynchronizationHelpers.SafePost(listener.Context, () => listener.Listener.OnConnected(instance, reason));
            else if (listener.Listener is ICredentialsExpirationListener expirationListener)
                SynchronizationHelpers.SafePost(listener.Context, () => expirationListener.OnCredentialsExpired(instance));
        }

        private void Notify(Action<AsyncServerConnectionListener> action)
            => Notify<AsyncServerConnectionListener>(action);

        private void Notify<T>(Action<T> action) where T : class
        {
            (AsyncServerConnectionListener Listener, SynchronizationContext Context)[] listeners;
            lock (_lock)
                listeners = _listeners.ToArray();

            foreach (var (listener, context) in listeners)
            {
                if (listener is T typed)
                    SynchronizationHelpers.SafePost(context, () => action(typed));
            }
        }
    }
}
