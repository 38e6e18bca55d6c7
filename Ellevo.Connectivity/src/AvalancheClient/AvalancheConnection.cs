/*
 * Sends commands to one or more Avalanche HTTP servers and retries across those servers when an
 * attempt fails. Each Send or SendBlocking call first has PrepareRequest build one URL per server
 * from the command, format, tags and parameters, and wrap them in a Request: no body, a UTF-8
 * body, or a gzip-compressed multipart form. A per-call SendHelper then picks servers, builds each
 * HttpWebRequest and sorts failures into retry or rethrow. A DateTime array shared by all calls on
 * one connection records when each server last looked unreachable, so later calls prefer servers
 * that answered. Each attempt holds an AsyncSemaphore token, and the environment and impersonation
 * tags are read under a lock so setters can change them between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Mime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Diagnostics;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Class for handling communication with the Avalanche server
    /// </summary>
    public class AvalancheConnection : IAvalancheConnection
    {
        /// <summary>
        /// Upper bound, in characters, for a GET URL or for the estimate of its query part;
        /// PrepareRequestAutomatic switches to a multipart body above it.
        /// </summary>
        private const int MaxUrlLength = 2047;
        /// <summary>
        /// Literal written in place of a null parameter value, both in query strings and in
        /// multipart parts; Length counts null as its length.
        /// </summary>
        private const string NullString = "null";
        /// <summary>
        /// Content type declared on each part of a multipart body.
        /// </summary>
        private const string DefaultContentType = MediaTypeNames.Text.Plain + "; charset=utf-8";

        /// <summary>
        /// Default per-server connection limit; the main constructor clamps whatever is passed into
        /// the range 2 to 500.
        /// </summary>
        public const int DefaultConnectionLimit = 10;

        /// <summary>
        /// Milliseconds assigned to HttpWebRequest.Timeout in CreateWebRequest.
        /// </summary>
        private const int _defaultTimeout = 5000;
        /// <summary>
        /// First back-off delay (10 s) after a failed attempt in Send; each later delay doubles up
        /// to _maxDelay (60 s), giving 10, 20, 40, 60, 60 s.
        /// </summary>
        private const int _minDelay = 10000;
        private const int _maxDelay = 60000;

        /// <summary>
        /// Process-wide counter behind GetRequestId; because it is static, ids are unique across
        /// all connections and appear in traces as "R{id}".
        /// </summary>
        private static int __requestId;
        /// <summary>
        /// Guards _listeners; ForeachListener holds it while posting callbacks.
        /// </summary>
        private readonly object _listenersLock = new object();

        /// <summary>
        /// Guards the two tag fields so setters and URL building on different threads see a
        /// consistent value.
        /// </summary>
        private readonly object _tagLock = new object();
        /// <summary>
        /// Each listener mapped to the context its callbacks are posted to; a listener can be added
        /// once, since Dictionary.Add throws on a duplicate key.
        /// </summary>
        private readonly Dictionary<AvalancheListener, SynchronizationContext> _listeners = new Dictionary<AvalancheListener, SynchronizationContext>();
        private readonly HttpSettings _httpSettings = HttpSettings.Load();
        private readonly DateTime _creationTime = DateTime.UtcNow;
        /// <summary>
        /// Normalized base URIs, each ending with '/'. Their index order is also the order of every
        /// URL array built by CreateRequestUrls and of _serverUnresponsiveTimes.
        /// </summary>
        private readonly Uri[] _uris;
        private readonly AuthDataStore _authDataStore;
        /// <summary>
        /// Per-server time of the last attempt that marked the server unreachable, or
        /// DateTime.MinValue. Every SendHelper of this connection shares it, locking on the array
        /// itself.
        /// </summary>
        private readonly DateTime[] _serverUnresponsiveTimes;
        /// <summary>
        /// Tag prepended to every request URL, or null for none; read and written only under
        /// _tagLock.
        /// </summary>
        private AvalancheRequestTag _environmentTag;
        private AvalancheRequestTag _impersonatedloginTag;
        /// <summary>
        /// Limits the attempts in flight across all calls on this connection; it may be passed in
        /// and shared with other connections.
        /// </summary>
        private readonly AsyncSemaphore _parallelConnections;

        public IReadOnlyList<Uri> BaseUris => _uris;

        /// <summary>
        /// Creates an instance of AvalancheConnection
        /// </summary>
        public AvalancheConnection() : this(new string[] {DefaultServerAddress}, authData: null, oncredentialsNeeded: null)
        {
        }


        /// <summary>
        ///     Creates an instance of AvalancheConnection
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <param name="environment">Optional environment override</param>
        /// <param name="avalancheConnectionSemaphore">Optional connection limiter</param>
        [Obsolete("This constructor is insecure. Use overloads that accept SecureCredentials instead.")]
        public AvalancheConnection(string username, string password, string environment = null, AsyncSemaphore avalancheConnectionSemaphore = null) : this(new []{DefaultServerAddress}, SecureCredentials.TryMake(username, password), null, DefaultConnectionLimit, environment, avalancheConnectionSemaphore)
        {
        }

        /// <summary>
        ///     Creates an instance of AvalancheConnection
        /// </summary>
        /// <param name="server">URI of the server (e.g. "avalanche")</param>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <param name="environment">Optional environment override</param>
        /// <param name="avalancheConnectionSemaphore">Optional connection limiter</param>
        [Obsolete("This constructor is insecure. Use overloads that accept SecureCredentials instead.")]
        public AvalancheConnection(string server, string username, string password, string environment = null, AsyncSemaphore avalancheConnectionSemaphore = null) : this(new[]{server}, SecureCredentials.TryMake(username, password), null, DefaultConnectionLimit, environment, avalancheConnectionSemaphore)
        {
        }

        /// <summary>
        ///     Creates an instance of AvalancheConnection
        /// </summary>
        /// <param name="servers">URIs of the server (e.g. "http://avalanche:8860/")</param>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        [Obsolete("This constructor is insecure. Use overloads that accept SecureCredentials instead.")]
        public AvalancheConnection(string[] servers, string username, string password, string environment = null, AsyncSemaphore parallelConnectionSemaphore = null) : this(servers, SecureCredentials.TryMake(username, password), null, DefaultConnectionLimit, environment, parallelConnectionSemaphore)
        {
        }

        /// <summary>
        ///     Creates an instance of AvalancheConnection
        /// </summary>
        /// <param name="authData">Credentials</param>
        /// <param name="environment">Optional environment override</param>
        /// <param name="avalancheConnectionSemaphore">Optional connection limiter</param>
        public AvalancheConnection(AuthData authData, RefreshCredentialsCallback oncredentialsNeeded, int connectionLimit = DefaultConnectionLimit, string environment = null, AsyncSemaphore avalancheConnectionSemaphore = null) : this(new[] {DefaultServerAddress}, authData, oncredentialsNeeded, connectionLimit, environment, avalancheConnectionSemaphore)
        {
        }

        /// <summary>
        ///     Creates an instance of AvalancheConnection
        /// </summary>
        /// <param name="server">URI of the server (e.g. "http://avalanche:8860/")</param>
        /// <param name="authData">Credentials</param>
        /// <param name="environment">Optional environment override</param>
        /// <param name="avalancheConnectionSemaphore">Optional connection limiter</param>
        public AvalancheConnection(string server, AuthData authData, RefreshCredentialsCallback oncredentialsNeeded, int connectionLimit = DefaultConnectionLimit, string environment = null, AsyncSemaphore avalancheConnectionSemaphore = null) : this(new[] { server }, authData, oncredentialsNeeded, connectionLimit, environment, avalancheConnectionSemaphore)
        {
        }

        /// <summary>
        /// Same as the single-server overload, then sets the impersonation tag; a null or empty
        /// user leaves it null, so no tag is added to URLs.
        /// </summary>
        public AvalancheConnection(string server, AuthData authData, string impersonatedUser, RefreshCredentialsCallback oncredentialsNeeded, int connectionLimit = DefaultConnectionLimit, string environment = null, AsyncSemaphore avalancheConnectionSemaphore = null)
            : this(new[] { server }, authData, oncredentialsNeeded, connectionLimit, environment, avalancheConnectionSemaphore)
        {
            _impersonatedloginTag = string.IsNullOrEmpty(impersonatedUser) ? null : KnownTags.ImpersonatedLogin(impersonatedUser);
        }

        /// <summary>
        ///     Creates an instance of AvalancheConnection
        /// </summary>
        /// <param name="servers">URIs of the servers (e.g. "http://avalanche:8860/")</param>
        /// <param name="authData">Credentials</param>
        /// <param name="environment">Optional environment override</param>
        public AvalancheConnection(string[] servers, AuthData authData, RefreshCredentialsCallback oncredentialsNeeded, int connectionLimit = DefaultConnectionLimit, string environment = null, AsyncSemaphore parallelConnectionSemaphore = null)
        {
            // Clamp example: 0 becomes 2, 1000 becomes 500, and 10 stays 10. The clamped value
            // sets each ServicePoint limit and, when no semaphore is passed, the semaphore's
            // count.
            if (connectionLimit < 2)
            {
                connectionLimit = 2;
            }
            else if (connectionLimit > 500)
            {
                connectionLimit = 500;
            }

            // A null or empty environment means no environment tag is prepended to request URLs.
            _environmentTag = string.IsNullOrEmpty(environment) ? null : KnownTags.Environment(environment);

            // A supplied semaphore takes precedence; in that case connectionLimit only affects the
            // ServicePoint limits set below.
            _parallelConnections = parallelConnectionSemaphore ?? new AsyncSemaphore(connectionLimit);
            // One slot per server, index-aligned with _uris. MinValue means "not seen as
            // unreachable", so at start GetNextServer treats all servers as equal and picks the
            // lowest index.
            _serverUnresponsiveTimes = new DateTime[servers.Length];
            for (var i = 0; i < _serverUnresponsiveTimes.Length; i++)
            {
                _serverUnresponsiveTimes[i] = DateTime.MinValue;
            }

            var logMessage = new StringBuilder();
            _uris = new Uri[servers.Length];
            for (var i = 0; i < _uris.Length; i++)
            {
                // Normalizes the address so that commands can be appended directly in
                // CreateRequestUrls.
                var uri = GetServerUri(servers[i]);
                _uris[i] = uri;
                try
                {
                    // ServicePointManager keeps one ServicePoint per scheme, host and port, so
                    // this limit applies to every HttpWebRequest in the process that targets that
                    // server, not only to this connection's requests.
                    var servicePoint = ServicePointManager.FindServicePoint(uri);
                    servicePoint.ConnectionLimit = connectionLimit;
                    TraceSource.TraceInformation($"Setting connection limit for {uri} to {servicePoint.ConnectionLimit}.");
                }
                catch (Exception e)
                {
                    // A failure here is only traced; construction continues and the ServicePoint
                    // keeps whatever limit it already had.
                    TraceSources.TraceError(TraceSource, $"Failed to set connection limit towards {uri} to {connectionLimit}. Reason:\n{e}");
                }
                // Builds a comma-separated list of the URIs for the trace message written at the
                // end.
                if (i > 0)
                {
                    logMessage.Append(", ");
                }

                logMessage.Append(_uris[i]);
            }

            // A caller callback is used directly. Otherwise, when credentials are needed, each
            // registered listener's OnUserCredentialsNeeded is posted to its own context.
            if (oncredentialsNeeded != null)
            {
                _authDataStore = new AuthDataStore(authData, oncredentialsNeeded, true);
            }
            else
            {
                _authDataStore = new AuthDataStore(authData, () => { ForeachListener(listener => listener.OnUserCredentialsNeeded()); }, true);
            }

            TraceSource.TraceInformation($"Initialized for {logMessage}");
        }

        /// <summary>
        /// Trace source shared by the connection and its nested helper classes.
        /// </summary>
        internal static TraceSource TraceSource { get; } = TraceSources.New("Avalanche");

        /// <summary>
        ///     Address server uses on default
        /// </summary>
        public static string DefaultServerAddress { get; } = AvalancheSettings.Default.DefaultAddress;

        /// <summary>
        /// Thread-safe. It affects only URLs built afterwards, because PrependEnvironmentTag reads
        /// the tag each time URLs are created; null or empty clears the tag.
        /// </summary>
        public void SetEnvironment(string environmentId)
        {
            lock (_tagLock)
            {
                _environmentTag = string.IsNullOrEmpty(environmentId) ? null : KnownTags.Environment(environmentId);
            }
        }

        /// <summary>
        /// Works like SetEnvironment but for the impersonated login; the trace is written before
        /// the lock is taken.
        /// </summary>
        public void SetImpersonatedLogin(string impersonatedlogin)
        {
            TraceSource.TraceInformation("Impersonating " + impersonatedlogin);
            lock (_tagLock)
            {
                _impersonatedloginTag = string.IsNullOrEmpty(impersonatedlogin) ? null : KnownTags.ImpersonatedLogin(impersonatedlogin);
            }
        }

        /// <summary>
        /// Read under _tagLock so that a value written by SetEnvironment on another thread is seen.
        /// </summary>
        private AvalancheRequestTag EnvironmentTag
        {
            get
            {
                lock (_tagLock)
                {
                    return _environmentTag;
                }
            }
        }

        private AvalancheRequestTag ImpersonatedLoginTag
        {
            get
            {
                lock (_tagLock)
                {
                    return _impersonatedloginTag;
                }
            }
        }

        private static Uri GetServerUri(string server)
        {
            var logMessage = new StringBuilder();
            HttpSettings.EnsureDecoratedAddress(logMessage, server, true);

            if (!server.EndsWith("/"))
            {
                logMessage.Append('/');
            }

            return new Uri(logMessage.ToString());
        }
        /// <summary>
        /// Posts action once per listener to that listener's SynchronizationContext. Post returns
        /// without waiting, so the action runs later on the listener's context rather than under
        /// _listenersLock.
        /// </summary>
        private void ForeachListener(Action<AvalancheListener> action)
        {
            lock (_listenersLock)
            {
                foreach (var listener in _listeners)
                {
                    listener.Value.Post(dummy => action(listener.Key), null);
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException if the listener is already registered, as Dictionary.Add does.
        /// </summary>
        public void AddListener(AvalancheListener listener, SynchronizationContext context)
        {
            lock (_listenersLock)
            {
                _listeners.Add(listener, context);
            }
        }
        /// <summary>
        /// Removing a listener that is not registered does nothing.
        /// </summary>
        public void RemoveListener(AvalancheListener listener)
        {
            lock (_listenersLock)
            {
                _listeners.Remove(listener);
            }
        }

        /// <summary>
        /// Wraps the plain strings into credentials and hands them to the store, just as
        /// SetAuthData does.
        /// </summary>
        [Obsolete("This method is insecure. Use SetAuthData method instead.")]
        void IAvalancheConnection.SetCredentials(string username, string password)
        {
            _authDataStore.SetAuthData(SecureCredentials.TryMake(username, password));
        }
        [Obsolete("This method is obsolete. Use SetAuthData method instead.")]
        public void SetCredentials(SecureCredentials secureCredentials)
        {
            _authDataStore.SetAuthData(secureCredentials);
        }

        /// <summary>
        /// Replaces the credentials used by later attempts; each attempt reads the store afresh.
        /// </summary>
        public void SetAuthData(AuthData authData)
        {
            _authDataStore.SetAuthData(authData);
        }

        #region API

        /// <summary>
        /// The interlocked increment gives each call a distinct id, starting at 1, even when calls
        /// arrive on many threads at once.
        /// </summary>
        internal static int GetRequestId()
        {
            return Interlocked.Increment(ref __requestId);
        }

        /// <summary>
        /// Synchronous variant that makes at most one pass over the servers, with no back-off and
        /// no credential refresh. It returns the parser's result on the first successful response
        /// and rethrows errors that TryHandleException declines. After the pass, or when no
        /// connection token is obtained, it throws a cumulative AvalancheException built from the
        /// last failures.
        /// </summary>
        public X SendBlocking<X>(string command,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<QueryParameter> parameters,
            Func<Stream, int, X> parser,
            CancellationToken cancellationToken,
            string requestBody = null,
            string contentType = null,
            IEnumerable<AvalancheRequestTag> tags = null,
            bool requireAuthentication = true)
        {
            var requestId = GetRequestId();
            // The content type defaults to text/plain; PrepareRequest picks the Request subtype
            // and builds one URL per server.
            var requestInfo = PrepareRequest(requestId, command, format, method, tags, parameters, requestBody, contentType ?? MediaTypeNames.Text.Plain);
            // On HTTP 401 this callback throws at once, so the blocking path never asks the store
            // to refresh credentials.
            var sendHelper = new SendHelper(requestId, _ => throw new AvalancheException(new InvalidCredentialsErrorMessage("Bad credentials provided.")), _serverUnresponsiveTimes);
            // Yields one URL per server, best candidate first. The pass stops early once an
            // attempt ended without marking its server to move on, because PrepareNextRequest
            // clears that flag.
            foreach (var requestUrl in sendHelper.GetServersOnePass(requestInfo.Urls))
            {
                HttpWebRequest request;
                // The auth object stays alive for the whole attempt, including exception handling,
                // which passes it on.
                using (var authData = _authDataStore.GetAuthDataDirect())
                {
                    // Throws AvalancheException before any network work when authentication is
                    // required and the data is invalid.
                    request = sendHelper.PrepareNextRequest(method, requestUrl, authData, _httpSettings, requireAuthentication);
                    cancellationToken.ThrowIfCancellationRequested();

                    using (var connectionToken = _parallelConnections.AcquireConnectionToken())
                    {
                        // No token means no attempt; leaving the loop ends in the cumulative
                        // exception below.
                        if (!connectionToken.IsAcquired)
                        {
                            break;
                        }
                        cancellationToken.ThrowIfCancellationRequested();

                        var sw = Stopwatch.StartNew();
                        try
                        {
                            if (TraceSwitches.AvalancheTraffic.TraceInfo)
                            {
                                TraceHelpers.TraceRequest(TraceSource, request, requestId, "(blocking) " + requestInfo.ContentDebugDescription);
                            }

                            // Cancelling aborts the request, which unblocks GetRequestStream or
                            // GetResponse; the resulting WebException with status RequestCanceled
                            // is not retried.
                            using (cancellationToken.Register(request.Abort))
                            {
                                // Body requests are gzip-compressed into memory first and then
                                // copied; plain GET requests write nothing.
                                requestInfo.WriteRequestBlocking(request, cancellationToken);
                                cancellationToken.ThrowIfCancellationRequested();

                                if (TraceSwitches.AvalancheTraffic.TraceVerbose)
                                {
                                    TraceSources.TraceVerbose(TraceSource, $"Waiting on R{requestId} (blocking) ");
                                }

                                using (var response = (HttpWebResponse)request.GetResponse())
                                {
                                    // ReSharper disable once AccessToModifiedClosure (we need to stop it before starting consumption)
                                    sw.Stop();
                                    var duration = sw.Elapsed;
                                    TraceHelpers.TraceResponse(TraceSource, TraceSwitches.AvalancheTraffic, response, requestId, sw.Elapsed);

                                    cancellationToken.ThrowIfCancellationRequested();
                                    using (var responseStream = response.GetResponseStream())
                                    {
                                        // The response stream is disposed after the parser
                                        // returns, so the parser must consume it before returning.
                                        return parser(responseStream, requestId);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            sw.Stop();
                            var duration = sw.Elapsed;
                            // Blocks on the async handler. True means the failure was recorded and
                            // the next server may be tried; false rethrows the original exception.
                            if (!sendHelper.TryHandleException(request, authData, format, e, requestId, duration).Result)
                            {
                                // propagate whatever we don't want to handle
                                throw;
                            }
                            else
                            {
                                if (TraceSwitches.AvalancheTraffic.TraceVerbose)
                                {
                                    TraceSources.TraceVerbose(TraceSource, $"R{requestId} failed, moving on to the next server.");
                                }
                            }
                        }
                        finally
                        {
                            // Runs after a success too: the server is recorded as reachable
                            // (MinValue), or, when flagged unreachable, with the current time.
                            sendHelper.AttemptFinished();
                        }
                    }
                }
            }

            // Reached when the pass ends or when no connection token was acquired.
            TraceSources.TraceError(TraceSource, $"R{requestId} - No Avalanche server is accessible.");
            // "at least one instance is not accessible" is the closest when no attempt has been made at all
            throw sendHelper.CreateAvalancheRequestException();
        }

        /// <summary>
        /// Asynchronous variant that keeps retrying. GetServers repeats passes over the servers
        /// without end, so the loop only finishes when the parser returns, an unhandled error is
        /// rethrown, or no connection token is obtained. Between attempts that recorded an error it
        /// backs off 10 s, doubling up to 60 s. reqId lets a caller supply the id used in traces
        /// instead of a new one.
        /// </summary>
        public async Task<X> Send<X>(string command,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<QueryParameter> parameters,
            Func<Stream, int, X> parser,
            CancellationToken cancellationToken,
            string requestBody = null,
            string contentType = null,
            IEnumerable<AvalancheRequestTag> tags = null,
            bool requireAuthentication = true,
            int? reqId = null)
        {
            var requestId = reqId ?? GetRequestId();
            var requestInfo = PrepareRequest(requestId, command, format, method, tags, parameters, requestBody, contentType ?? MediaTypeNames.Text.Plain);
            // On 401, the store's Unauthorized decides whether to try again, possibly with
            // refreshed credentials.
            var sendHelper = new SendHelper(requestId, Unauthorized<X>, _serverUnresponsiveTimes);
            foreach (var requestUrl in sendHelper.GetServers(requestInfo.Urls))
            {
                // Waits on the credential store before each attempt.
                await _authDataStore.WaitAsync().ConfigureAwait(false);

                using (var authData = _authDataStore.GetAuthData())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // With invalid credentials the attempt is skipped without sending or backing
                    // off; the next iteration waits on the store again.
                    if (requireAuthentication && !authData.IsValidAuthData())
                    {
                        continue;
                    }

                    var request = sendHelper.PrepareNextRequest(method, requestUrl, authData, _httpSettings, requireAuthentication);
                    using (var connectionToken = await _parallelConnections.AcquireConnectionTokenAsync())
                    {
                        // No token ends the retry loop and throws the cumulative error below.
                        if (!connectionToken.IsAcquired)
                        {
                            break;
                        }
                        cancellationToken.ThrowIfCancellationRequested();

                        var sw = Stopwatch.StartNew();
                        try
                        {
                            using (cancellationToken.Register(request.Abort))
                            {
                                if (TraceSwitches.AvalancheTraffic.TraceInfo)
                                {
                                    TraceHelpers.TraceRequest(TraceSource, request, requestId, requestInfo.ContentDebugDescription);
                                }

                                // A body, if there is one, is gzip-compressed into memory, its
                                // length is set as ContentLength, and then it is copied to the
                                // request stream.
                                await requestInfo.WriteRequest(request, cancellationToken);
                                cancellationToken.ThrowIfCancellationRequested();

                                using (var response = (HttpWebResponse)(await request.GetResponseAsync()))
                                {
                                    // ReSharper disable once AccessToModifiedClosure (we need to stop it before starting consumption)
                                    sw.Stop();
                                    var duration = sw.Elapsed;
                                    TraceHelpers.TraceResponse(TraceSource, TraceSwitches.AvalancheTraffic, response, requestId, sw.Elapsed);

                                    // we want to cancel while waiting (1)
                                    cancellationToken.ThrowIfCancellationRequested();
                                    using (var responseStream = response.GetResponseStream())
                                    {
                                        return parser(responseStream, requestId);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            sw.Stop();
                            var duration = sw.Elapsed;
                            // Returns false for cancellation and invalid XML. Errors such as a 404
                            // or rejected credentials are thrown from inside the handler as
                            // AvalancheException instead.
                            if (!await sendHelper.TryHandleException(request, authData, format, e, requestId, duration))
                            {
                                // propagate whatever we don't want to handle
                                throw;
                            }
                            else
                            {
                                if (TraceSwitches.AvalancheTraffic.TraceVerbose)
                                {
                                    TraceSources.TraceError(TraceSource, $"(R{requestId}) failed attempt. Moving on to the next server.");
                                }
                            }
                        }
                        finally
                        {
                            sendHelper.AttemptFinished();
                        }
                    }

                    // Delays only if this attempt left _lastException set. After a 401 that the
                    // store allows to be retried, none is set (PrepareNextRequest cleared it), so
                    // the retry happens at once.
                    await sendHelper.BackOff();
                }
            }

            TraceSources.TraceError(TraceSource, $"R{requestId} - No Avalanche server is accessible.");
            // "at least one instance is not accessible" is the closest when no attempt has been made at all
            throw sendHelper.CreateAvalancheRequestException();
        }

        /// <summary>
        /// Forwards a 401 to the store; true means retry, and false makes HandleUnsuccessfulRequest
        /// throw a bad-credentials AvalancheException.
        /// </summary>
        private async Task<bool> Unauthorized<X>(AuthData authdata)
        {
            var result = await _authDataStore.Unauthorized(authdata);
            return result;
        }

        /// <summary>
        /// Retry state for a single call. It chooses servers by their recorded unreachable times,
        /// resets per-attempt flags, sorts exceptions into retry or rethrow, keeps the last five
        /// failures for the final error, and computes back-off delays.
        /// </summary>
        private class SendHelper
        {
            /// <summary>
            /// Number of recent failures kept in _failedRequests for
            /// CreateAvalancheRequestException; older ones are dropped first.
            /// </summary>
            private const int __previousErrorCountToSave = 5;
            private readonly int _requestId;
            private readonly Func<AuthData, Task<bool>> _onUnauthorizedAccess;
            /// <summary>
            /// Milliseconds of the next back-off. It starts at _minDelay, is doubled by BackOff, or
            /// is set from a 503 Retry-After header.
            /// </summary>
            private int _backOffTime;
            /// <summary>
            /// When true, GetServersOnePass continues to the next server. PrepareNextRequest clears
            /// it, and unreachable or 503 failures set it again.
            /// </summary>
            private bool _moveOntoNextServer = true;
            /// <summary>
            /// Bit mask of server indexes already tried in the current pass; if bit i is set,
            /// GetNextServer skips server i.
            /// </summary>
            private long _touchedServers;
            private readonly DateTime[] _serverUnresponsiveTimes;
            /// <summary>
            /// Index chosen by the last GetNextServer call; AttemptFinished updates this server's
            /// slot.
            /// </summary>
            private int _currentServerNo;
            /// <summary>
            /// Set by failures that show the server itself is down: name resolution, connect
            /// failure, a refused connection, a timeout, or 503.
            /// </summary>
            private bool _currentServerUnreachable;
            /// <summary>
            /// Last failure of the current attempt, or null; it drives back-off and is added to
            /// _failedRequests.
            /// </summary>
            public Exception _lastException { get; private set; }
            private readonly List<Tuple<Uri, Exception>> _failedRequests;

            public SendHelper(int requestId, Func<AuthData, Task<bool>> onUnauthorizedAccess, DateTime[] serverUnresponsiveTimes) : this(requestId, serverUnresponsiveTimes)
            {
                _onUnauthorizedAccess = onUnauthorizedAccess;
            }

            private SendHelper(int requestId, DateTime[] serverUnresponsiveTimes)
            {
                _requestId = requestId;
                _backOffTime = _minDelay;
                _serverUnresponsiveTimes = serverUnresponsiveTimes;
                _failedRequests = new List<Tuple<Uri, Exception>>();
            }

            /// <summary>
            /// Clears the per-attempt state so flags from a previous attempt don't carry over, then
            /// builds the web request. Invalid required credentials throw before that.
            /// </summary>
            public HttpWebRequest PrepareNextRequest(RequestMethod method, string server, AuthData authData, HttpSettings httpSettings, bool requireAuthentication)
            {
                if (requireAuthentication && !authData.IsValidAuthData())
                {
                    throw new AvalancheException(new InvalidCredentialsErrorMessage("Bad credentials provided."));
                }

                _moveOntoNextServer = false;
                _lastException = null;
                _currentServerUnreachable = false;
                return CreateWebRequest(method, server, authData, httpSettings);
            }

            /// <summary>
            /// Endless sequence: each pass resets the touched mask, the last error and the move-on
            /// flag, then yields servers as GetServersOnePass does. It ends only when the caller
            /// stops enumerating.
            /// </summary>
            public IEnumerable<string> GetServers(string[] urls)
            {
                while (true)
                {
                    _lastException = null;
                    _moveOntoNextServer = true;
                    _touchedServers = 0;
                    foreach (var server in GetServersOnePass(urls))
                    {
                        yield return server;
                    }
                }
            }

            public IEnumerable<string> GetServersOnePass(string[] urls)
            {
                // The flag is checked each time the caller asks for the next URL, that is, after
                // the previous attempt ran. A pass therefore covers at most urls.Length servers
                // and stops once an attempt ended without asking to move on. urls must be
                // index-aligned with _serverUnresponsiveTimes.
                for (var urlNo = 0; urlNo < urls.Length && _moveOntoNextServer; urlNo++)
                {
                    var currentServerNo = GetNextServer();
                    // Marks the chosen server so that the rest of this pass tries the others.
                    _touchedServers |= (1L << currentServerNo);
                    yield return urls[currentServerNo];
                }
            }

            /// <summary>
            /// Picks the untried server with the earliest recorded unreachable time, treating times
            /// more than an hour old as MinValue; ties keep the lower index. Example with times
            /// [now-5 min, MinValue, now-2 h] and none tried: index 0 is taken first, index 1
            /// (MinValue) is earlier so it wins, and index 2 counts as MinValue, which is not
            /// earlier, so 1 is returned.
            /// </summary>
            private int GetNextServer()
            {
                var currentServerNo = -1;
                
                var hourAgo = (DateTime.UtcNow - TimeSpan.FromHours(1));
                // Locks the array shared with other concurrent calls on the same connection.
                lock (_serverUnresponsiveTimes)
                {
                    for (var serverNo = 0; serverNo < _serverUnresponsiveTimes.Length; serverNo++)
                    {
                        if ((_touchedServers & (1L << serverNo)) != 0)
                        {
                            continue;
                        }
                        if (currentServerNo < 0)
                        {
                            currentServerNo = serverNo;
                        }
                        else
                        {
                            var currentServerUnresponsiveTime = _serverUnresponsiveTimes[currentServerNo];
                            if (currentServerUnresponsiveTime < hourAgo)
                            {
                                currentServerUnresponsiveTime = DateTime.MinValue;
                            }
                            var candidateServerUnresponsiveTime = _serverUnresponsiveTimes[serverNo];
                            if (candidateServerUnresponsiveTime < hourAgo)
                            {
                                candidateServerUnresponsiveTime = DateTime.MinValue;
                            }
                            if (candidateServerUnresponsiveTime < currentServerUnresponsiveTime)
                            {
                                currentServerNo = serverNo;
                            }
                        }
                    }
                }
                _currentServerNo = currentServerNo;
                return currentServerNo;
            }

            /// <summary>
            /// Called in finally after every attempt, success or failure. An unreachable server
            /// gets the current time; any other outcome resets it to MinValue so it is preferred
            /// again.
            /// </summary>
            public void AttemptFinished()
            {
                lock (_serverUnresponsiveTimes)
                {
                    _serverUnresponsiveTimes[_currentServerNo] =
                        _currentServerUnreachable ? DateTime.UtcNow : DateTime.MinValue;
                }
            }

            /// <summary>
            /// Returns false to make the caller rethrow: on cancellation, RequestCanceled or
            /// invalid XML. Returns true after recording a retryable failure. HTTP 404, a 401 that
            /// is not retried, and other 400–500 responses throw AvalancheException from
            /// HandleUnsuccessfulRequest. Any other exception, including one thrown by the parser,
            /// is recorded and retried.
            /// </summary>
            public async Task<bool> TryHandleException(HttpWebRequest request, AuthData authData, RequestFormat format, Exception e, int requestId, TimeSpan duration)
            {
                if (e is WebException exception)
                {
                    TraceHelpers.TraceResponse(TraceSource, TraceSwitches.AvalancheTraffic, request, exception, requestId, duration);

                    switch (exception.Status)
                    {
                        // The specified server was not found
                        case WebExceptionStatus.NameResolutionFailure:
                        // The remote service could not be contacted
                        case WebExceptionStatus.ConnectFailure:
                        // (.NET reports a refused connection as an unknown error with no response)
                        case WebExceptionStatus.UnknownError when exception.Response == null:
                        // The request timed out.
                        case WebExceptionStatus.Timeout:
                            // These statuses mean the server could not be reached, so the pass
                            // moves on and AttemptFinished marks the server with the current time.
                            _lastException = exception;
                            _moveOntoNextServer = true;
                            _currentServerUnreachable = true;
                            break;

                        // The request was cancelled.
                        case WebExceptionStatus.RequestCanceled:
                            // the goal is to abort the task, not to retry
                            return false;

                        // Any error not covered by the previous WebExceptionStatus values.
                        default:
                            await HandleUnsuccessfulRequest(request, authData, format, exception);
                            break;
                    }
                }
                else if (e is OperationCanceledException)
                {
                    if (TraceSwitches.AvalancheTraffic.TraceError)
                    {
                        TraceHelpers.TraceRequestError(TraceSource, request, requestId, "Cancelled " + ((OperationCanceledException)e).Message);
                    }

                    // the goal is to abort the task, not to retry
                    return false;
                }
                else if (e is XmlException)
                {
                    if (TraceSwitches.AvalancheTraffic.TraceError)
                    {
                        TraceHelpers.TraceRequestError(TraceSource, request, requestId,
                                                       $"Invalid XML {((XmlException)e).Message} ({((XmlException)e).LineNumber},{((XmlException)e).LinePosition})",
                                                       duration);
                    }

                    // the goal is to abort the task, not to retry
                    return false;
                }
                else
                {
                    if (TraceSwitches.AvalancheTraffic.TraceError)
                    {
                        TraceHelpers.TraceRequestError(TraceSource, request, requestId, e.Message, duration);
                    }
                    // Recorded without changing the server flags, so the current pass ends; Send
                    // then backs off and starts a new pass.
                    _lastException = e;
                }

                // Null here when a 401 led to a retry; nothing is recorded in that case.
                if (_lastException != null)
                {
                    _failedRequests.Add(Tuple.Create(request.RequestUri, _lastException));

                    // Keeps only the newest __previousErrorCountToSave entries: adding a sixth
                    // removes the oldest.
                    if (_failedRequests.Count > __previousErrorCountToSave)
                    {
                        _failedRequests.RemoveAt(0);
                    }
                }

                return true;
            }

            /// <summary>
            /// Maps the HTTP status of a failed response to either a recorded, retryable failure or
            /// a thrown AvalancheException. The response is disposed on exit.
            /// </summary>
            private async Task HandleUnsuccessfulRequest(HttpWebRequest request, AuthData authData, RequestFormat format, WebException ex)
            {
                using var response = ex.Response;
                if (ex.Response is HttpWebResponse webResponse)
                {
                    switch (webResponse.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            // True asks for a retry; returning without setting _lastException lets
                            // the caller retry without back-off.
                            var isRepeatSuggested = await _onUnauthorizedAccess?.Invoke(authData);
                            if (isRepeatSuggested)
                            {
                                return;
                            }
                            throw new AvalancheException(new InvalidCredentialsErrorMessage("Bad credentials provided."));

                        case HttpStatusCode.ProxyAuthenticationRequired:
                            // Recorded as a failure, so the request is retried after a back-off on
                            // a new pass.
                            _lastException = new Exception("Proxy unauthorized, retrying...");
                            return;

                        case HttpStatusCode.NotFound: // "Not found"
                            var errorMessage = new ServerErrorMessage(404, "Query not found");
                            throw new AvalancheException(errorMessage, ex);

                        // Treated like an unreachable server: move on, mark it with the current
                        // time, and use a Retry-After of 1 to 60 seconds as the next delay.
                        case HttpStatusCode.ServiceUnavailable:
                            _lastException = ex;
                            _moveOntoNextServer = true;
                            _currentServerUnreachable = true;

                            var retryAfter = webResponse.Headers[HttpResponseHeader.RetryAfter];

                            if (TraceSwitches.AvalancheTraffic.TraceVerbose)
                            {
                                TraceSources.TraceVerbose(TraceSource, $"Received following {"RetryAfter"} header from {request.Address}: {retryAfter}");
                            }

                            if (!string.IsNullOrEmpty(retryAfter))
                            {
                                int retryAfterValue;
                                // Only whole seconds from 1 to 60 are used. For example, "5" sets
                                // the next delay to 5000 ms, after which BackOff doubles it to
                                // 10000. A date value or an out-of-range number leaves the delay
                                // as it was.
                                if (int.TryParse(retryAfter, NumberStyles.Any, CultureInfo.InvariantCulture, out retryAfterValue) && retryAfterValue > 0 && retryAfterValue <= 60)
                                {
                                    _backOffTime = retryAfterValue * 1000;
                                }
                            }
                            break;
                        default:
                            // Codes 400 through 500 inclusive, other than those handled above,
                            // throw with the server's error body parsed in the request format.
                            // Other codes, such as 502, are recorded and retried.
                            if (400 <= (int)webResponse.StatusCode && (int)webResponse.StatusCode <= 500)
                            {
                                using (var responseStream = webResponse.GetResponseStream())
                                {
                                    var deserializedError = ErrorDeserializer.Deserialize(format, responseStream, webResponse.StatusCode, _requestId);
                                    throw new AvalancheException(deserializedError, ex);
                                }
                            }
                            _lastException = ex;
                            break;
                    }
                }
                else
                {
                    // A WebException without an HTTP response is recorded and retried.
                    _lastException = ex;
                }
            }

            /// <summary>
            /// Waits only after a recorded failure; delays go 10, 20, 40, 60, 60 s, capped by
            /// _maxDelay.
            /// </summary>
            public async Task BackOff()
            {
                if (_lastException != null)
                {
                    if (TraceSwitches.AvalancheTraffic.TraceVerbose)
                    {
                        TraceSources.TraceVerbose(TraceSource, $"(R{_requestId}) Backing off for {_backOffTime} ms.");
                    }

                    await TaskEx.Delay(_backOffTime);
                    _backOffTime = Math.Min(2 * _backOffTime, _maxDelay);
                }
            }

            /// <summary>
            /// Wraps up to five recent URL and exception pairs; the list is empty when no attempt
            /// failed, for example when no connection token was obtained.
            /// </summary>
            public Exception CreateAvalancheRequestException()
            {
                var errorMessage = new CumulativeErrorMessage(_failedRequests);
                return new AvalancheException(errorMessage);
            }
        }

        /// <summary>
        /// Holds the per-server URLs and writes no body, which is what GET requests use. Subclasses
        /// override the write methods to send a body through the shared gzip helpers.
        /// </summary>
        private class Request
        {
            /// <summary>
            /// Already completed task returned by WriteRequest when there is no body to write.
            /// </summary>
            private static readonly Task _completedTask = TaskEx.FromResult(true);

            protected const int __copyBufferSize = 4096;
            public readonly int Id;
            public readonly string[] Urls;

            public Request(int id, string[] urls)
            {
                Id = id;
                Urls = urls;
            }

            public virtual void WriteRequestBlocking(HttpWebRequest request, CancellationToken token)
            {
            }

            public virtual Task WriteRequest(HttpWebRequest request, CancellationToken token)
            {
                return _completedTask;
            }

            public virtual string ContentDebugDescription => "";

            /// <summary>
            /// writer fills a GZipStream over a MemoryStream, which is then copied to the request.
            /// Compressing in memory first gives the exact ContentLength before the request stream
            /// is opened. An ObjectDisposedException during the copy, which occurs when
            /// cancellation aborts the request, is turned into an OperationCanceledException.
            /// </summary>
            protected static async Task WriteRequest(HttpWebRequest request, Func<Stream, Task> writer, CancellationToken cancellationToken)
            {
                request.Headers.Add(HttpRequestHeader.ContentEncoding, "gzip");

                using (var memoryStream = new MemoryStream())
                {
                    // leaveOpen true keeps memoryStream usable after the gzip stream is disposed.
                    // Disposing is what writes the gzip trailer, so Length is read only after this
                    // block.
                    using (var gzipStream = new System.IO.Compression.GZipStream(memoryStream, System.IO.Compression.CompressionMode.Compress, true))
                    {
                        await writer(gzipStream);
                    }

                    // try to cancel before blocking on request (1)
                    cancellationToken.ThrowIfCancellationRequested();

                    // Compressed length; it must be set before the request stream is opened.
                    request.ContentLength = memoryStream.Length;
                    // Rewind so the copy starts at the first compressed byte.
                    memoryStream.Position = 0;
                    using (var requestStream = await request.GetRequestStreamAsync())
                    {
                        // try to cancel after blocking on request
                        cancellationToken.ThrowIfCancellationRequested();

                        try
                        {
                            await memoryStream.CopyToAsync(requestStream, __copyBufferSize,
                                /*do not throw again(1) because we don't hold HttpWebRequest anymore*/
                                cancellationToken);
                        }
                        catch (ObjectDisposedException e) when (cancellationToken.IsCancellationRequested)
                        {
                            ExceptionHelpers.ThrowOperationCanceled($"HTTP Request was disposed during write.", e, cancellationToken);
                        }
                        catch (ObjectDisposedException e)
                        {
                            ExceptionHelpers.ThrowOperationCanceled($"HTTP Request was disposed during write.", e);
                        }
                    }
                }
            }

            /// <summary>
            /// Synchronous counterpart of WriteRequest with the same steps. Here the copy takes no
            /// token, so cancellation shows up only as the ObjectDisposedException caused by the
            /// abort.
            /// </summary>
            protected static void WriteRequestBlocking(HttpWebRequest request, Action<Stream> writer, CancellationToken cancellationToken)
            {
                request.Headers.Add(HttpRequestHeader.ContentEncoding, "gzip");

                using (var memoryStream = new MemoryStream())
                {
                    using (var gzipStream = new System.IO.Compression.GZipStream(memoryStream, System.IO.Compression.CompressionMode.Compress, true))
                    {
                        writer(gzipStream);
                    }

                    // try to cancel before blocking on request (1)
                    cancellationToken.ThrowIfCancellationRequested();

                    request.ContentLength = memoryStream.Length;
                    memoryStream.Position = 0;
                    using (var requestStream = request.GetRequestStream())
                    {
                        // try to cancel after blocking on request
                        cancellationToken.ThrowIfCancellationRequested();

                        try
                        {
                            memoryStream.CopyTo(requestStream, __copyBufferSize);
                        }
                        catch (ObjectDisposedException e) when (cancellationToken.IsCancellationRequested)
                        {
                            ExceptionHelpers.ThrowOperationCanceled($"HTTP Request was disposed during write.", e, cancellationToken);
                        }
                        catch (ObjectDisposedException e)
                        {
                            ExceptionHelpers.ThrowOperationCanceled($"HTTP Request was disposed during write.", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends parameters as a gzip-compressed multipart/form-data body with one part per
        /// parameter.
        /// </summary>
        private class MultipartRequest : Request
        {
            private readonly IEnumerable<QueryParameter> _content;

            public MultipartRequest(int id, string[] urls, IEnumerable<QueryParameter> content)
                : base(id, urls)
            {
                _content = content;
            }

            public override Task WriteRequest(HttpWebRequest request, CancellationToken token)
            {
                return WriteMultipartRequest(request, _content, token);
            }

            public override void WriteRequestBlocking(HttpWebRequest request, CancellationToken token)
            {
                // Runs the async writer to completion on the calling thread.
                WriteMultipartRequest(request, _content, token).GetAwaiter().GetResult();
            }

            public override string ContentDebugDescription
            {
                get
                {
                    // For example, two parameters give " with the content " followed by their
                    // ToString values joined with ", "; empty content gives "". _content is
                    // enumerated on each read.
                    return _content.Any()
                        ? " with the content " + _content.Select(x => x.ToString())
                            .Aggregate((x, y) => x + ", " + y)
                        : "";
                }
            }

            /// <summary>
            /// Layout with boundary B: for each parameter, "--B", a Content-Disposition line, a
            /// Content-Type line, a blank line and the value (or "null"); then "--B--" at the end.
            /// A fresh GUID boundary for each write is unlikely to appear inside a value.
            /// </summary>
            private async Task WriteMultipartRequest(HttpWebRequest request, IEnumerable<QueryParameter> parameters, CancellationToken cancellationToken)
            {
                var guid = Guid.NewGuid().ToString("D");
                var prefixed = "--" + guid;
                var suffixed = prefixed + "--";

                request.ContentType = "multipart/form-data; boundary=" + guid;
                await WriteRequest(request, async stream =>
                {
                    // Flushed at the end so that all buffered text reaches the gzip stream before
                    // WriteRequest disposes it.
                    var writer = new StreamWriter(stream);
                    foreach (var parameter in parameters)
                    {
                        await writer.WriteLineAsync(prefixed);
                        await writer.WriteLineAsync($"Content-Disposition: form-data; name={MimeHelper.EncodeFieldName(parameter.Name)}");
                        await writer.WriteLineAsync($"Content-Type: {DefaultContentType}");
                        await writer.WriteLineAsync();
                        await writer.WriteLineAsync(parameter.Value ?? NullString);
                    }
                    await writer.WriteLineAsync(suffixed);
                    await writer.FlushAsync();
                }, cancellationToken);
            }
        }

        /// <summary>
        /// Sends a caller-provided string as a gzip-compressed UTF-8 body.
        /// </summary>
        private class RequestWithBody : Request
        {
            private readonly string _requestBody;
            private readonly string _contentType;

            public RequestWithBody(int id, string[] urls, string body, string contentType)
                : base(id, urls)
            {
                _requestBody = body;
                _contentType = contentType;
            }

            public override Task WriteRequest(HttpWebRequest request, CancellationToken token)
            {
                // The charset is appended to whatever content type was given; for example,
                // "text/plain" becomes "text/plain; charset=utf-8".
                request.ContentType = _contentType + "; charset=utf-8";

                TraceHelpers.TraceRequestBody(TraceSource, TraceSwitches.AvalancheRequestBodies, request, Id, _requestBody);

                var encoded = Encoding.UTF8.GetBytes(_requestBody);

                return WriteRequest(request, async x => await x.WriteAsync(encoded, 0, encoded.Length), token);
            }

            public override void WriteRequestBlocking(HttpWebRequest request, CancellationToken token)
            {
                request.ContentType = _contentType + "; charset=utf-8";

                TraceHelpers.TraceRequestBody(TraceSource, TraceSwitches.AvalancheRequestBodies, request, Id, _requestBody);

                var encoded = Encoding.UTF8.GetBytes(_requestBody);

                WriteRequestBlocking(request, stream => stream.Write(encoded, 0, encoded.Length), token);
            }
        }

        #endregion

        #region conversion and request creation

        /// <summary>
        /// Lazily yields the environment tag, then the impersonation tag, then the caller's tags.
        /// The shared tags are read during enumeration, so a setter called between calls affects
        /// later URLs.
        /// </summary>
        private IEnumerable<AvalancheRequestTag> PrependEnvironmentTag(IEnumerable<AvalancheRequestTag> tags)
        {
            var environmentTag = EnvironmentTag;
            if (environmentTag != null)
            {
                yield return environmentTag;
            }

            var impersonatedLoginTag = ImpersonatedLoginTag;
            if (impersonatedLoginTag != null)
            {
                yield return impersonatedLoginTag;
            }

            if (tags != null)
            {
                foreach (var tag in tags)
                {
                    yield return tag;
                }
            }
        }

        public string[] GetRequestUrls(string command, RequestFormat format, IEnumerable<AvalancheRequestTag> tags, IEnumerable<QueryParameter> parameters)
        {
            return CreateRequestUrls(command, format, tags, parameters);
        }

        private string[] CreateRequestUrls(string command, RequestFormat format, IEnumerable<AvalancheRequestTag> tags, IEnumerable<QueryParameter> parameters)
        {
            var requestFormat = GetFormatString(format);
            var temp = AvalancheRequestTag.Join(PrependEnvironmentTag(tags));
            var requestTags = string.IsNullOrEmpty(temp) ? string.Empty : @"/[" + temp + "]";
            var temp2 = TryFormatQueryString(parameters);
            var requestParameters = temp2 == null ? string.Empty : @"?" + temp2;

            return _uris.Select(serverUrl => $"{serverUrl}{command}/{requestFormat}{requestTags}{requestParameters}")
                .ToArray();
        }

        private static string TryFormatQueryString(IEnumerable<QueryParameter> parameters)
        {
            // Null or empty parameters give null, so no "?" is added.
            return parameters != null && parameters.Any() ? FormatQueryString(parameters) : null;
        }

        /// <summary>
        /// Escapes names and values with Uri.EscapeDataString and writes a null value as the
        /// literal null. For example, q = "a b" gives "q=a%20b", and parameters are joined with
        /// "&amp;".
        /// </summary>
        private static string FormatQueryString(IEnumerable<QueryParameter> parameters)
        {
            return string.Join(@"&", parameters.Select(parameter =>
                                                      {
                                                          var name = Uri.EscapeDataString(parameter.Name);
                                                          var value = parameter.Value != null ? Uri.EscapeDataString(parameter.Value) : NullString;
                                                          return name + @"=" + value;
                                                      }));
        }

        /// <summary>
        /// Maps the format to its URL path segment; any other value throws ArgumentException.
        /// </summary>
        private static string GetFormatString(RequestFormat format)
        {
            switch (format)
            {
                case RequestFormat.Xml:
                    return @"xml";
                case RequestFormat.Csv:
                    return @"csv";
                case RequestFormat.Json:
                    return @"json";
                default:
                    throw new ArgumentException(@"Unsupported request format", nameof(format));
            }
        }

        /// <summary>
        /// Creates one configured request per attempt: method, optional authentication, a Timeout
        /// of _defaultTimeout and a 30 s ReadWriteTimeout, gzip/deflate response decompression,
        /// cache bypass, a proxy if ProxySettings returns one, and the user agent from settings or
        /// the default.
        /// </summary>
        private static HttpWebRequest CreateWebRequest(RequestMethod method, string uri, AuthData authData, HttpSettings httpSettings)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);

            var proxy = ProxySettings.GetProxy(new Uri(uri), TraceSwitches.AvalancheTraffic.Level);
            request.Method = method.AsString();
            request.UseDefaultCredentials = false;
            if(authData != null)
            {
                authData.ConfigureHttpRequestAuthentication(request, false);
            }
            request.Timeout = _defaultTimeout;
            request.ReadWriteTimeout = 30000;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.PreAuthenticate = true;
            request.AllowWriteStreamBuffering = true;
            request.UnsafeAuthenticatedConnectionSharing = true;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
            if (proxy != null)
            {
                request.Proxy = proxy;
            }

            request.UserAgent = httpSettings?.UserAgent ?? HttpSettings.DefaultUserAgent;
#pragma warning disable 618
            // Connections are pooled per group name, so requests whose auth data yield different
            // names use separate connections.
            request.ConnectionGroupName = authData?.GetConnectionGroupName();
#pragma warning restore 618
            return request;
        }

        /// <summary>
        /// Chooses how parameters travel. GET puts all of them in the URL, and POST uses an
        /// explicit body or a multipart form. Any other method splits by parameter Type when every
        /// parameter has a non-default Type, and otherwise decides by URL length.
        /// </summary>
        private Request PrepareRequest(int id, string command,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<AvalancheRequestTag> tags,
            IEnumerable<QueryParameter> parameters,
            string requestBody,
            string contentType)
        {
            switch (method)
            {
                case RequestMethod.Get:
                    return PrepareGetRequest(id, command, format, tags, parameters);
                case RequestMethod.Post:
                    return PreparePostRequest(id, command, format, tags, parameters, contentType, requestBody);
                default:
                    return parameters.Any() && parameters.All(parameter => parameter.Type != default(ParameterType))
                        ? PrepareRequestManual(id, command, format, tags, parameters) : PrepareRequestAutomatic(id, command, format, tags, parameters);
            }
        }

        private Request PrepareGetRequest(int id, string command, RequestFormat format, IEnumerable<AvalancheRequestTag> tags, IEnumerable<QueryParameter> parameters)
        {
            return new Request(id, CreateRequestUrls(command, format, tags, parameters));
        }

        /// <summary>
        /// With an explicit body, the parameters go into the URL and Body-typed ones are rejected.
        /// Without one, all parameters become multipart parts and the URL carries none.
        /// </summary>
        private Request PreparePostRequest(int id, string command, RequestFormat format, IEnumerable<AvalancheRequestTag> tags, IEnumerable<QueryParameter> parameters, string contentType, string requestBody = null)
        {
            if (requestBody != null)
            {
                if (parameters.Any(x => x.Type == ParameterType.Body))
                {
                    throw new ArgumentException("Body parameters are not allowed when request body is explicitly set");
                }

                return new RequestWithBody(id, CreateRequestUrls(command, format, tags, parameters), requestBody, contentType);
            }

            return new MultipartRequest(id, CreateRequestUrls(command, format, tags, Enumerable.Empty<QueryParameter>()), parameters);
        }

        private Request PrepareRequestManual(int id, string command,
            RequestFormat format,
            IEnumerable<AvalancheRequestTag> tags,
            IEnumerable<QueryParameter> parameters)
        {
            // Url-typed parameters go into the URL and Body-typed ones into the multipart content;
            // a parameter of any other type is in neither.
            var bodyParameters = parameters.Where(parameter => parameter.Type == ParameterType.Url);
            var otherParameters = parameters.Where(parameter => parameter.Type == ParameterType.Body);
            var requestUrls = CreateRequestUrls(command, format, tags, bodyParameters);
            var content = otherParameters;
            return new MultipartRequest(id, requestUrls, content);
        }

        /// <summary>
        /// Uses a GET-style URL unless it would be too long; in that case all parameters move to a
        /// multipart body and the URL carries none.
        /// </summary>
        private Request PrepareRequestAutomatic(int id, string command,
            RequestFormat format,
            IEnumerable<AvalancheRequestTag> tags,
            IEnumerable<QueryParameter> parameters)
        {
            // Lazy so that URLs are only built when the cheaper estimate is within the limit.
            var getRequestUrls = new Lazy<string[]>(() => CreateRequestUrls(command, format, tags, parameters), false);
            // Estimate before escaping: name + value + 1 per parameter, with null counting 4. For
            // example, two parameters with 3-character names and 1000-character values give 2 ×
            // 1004 = 2008, within 2047, so the actual escaped URLs are checked next.
            var getRequestLength = parameters.Sum(parameter => Length(parameter.Name) + Length(parameter.Value) + 1);

            if (getRequestLength > MaxUrlLength || getRequestUrls.Value.Any(x => x.Length > MaxUrlLength))
            {
                return new MultipartRequest(id,
                    CreateRequestUrls(command, format, tags, Enumerable.Empty<QueryParameter>()),
                    parameters);
            }

            return new Request(id, getRequestUrls.Value);
        }

        /// <summary>
        /// Length of a value as FormatQueryString writes it before escaping, so null counts as the
        /// 4 characters of "null".
        /// </summary>
        private static int Length(string s)
        {
            return s == null ? NullString.Length : s.Length;
        }

        #endregion
    }
}
