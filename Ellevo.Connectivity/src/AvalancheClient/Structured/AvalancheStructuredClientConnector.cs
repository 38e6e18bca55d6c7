/*
 * Sends a request to one of several Avalanche server addresses, trying them in an order that
 * favours servers not recently marked unresponsive and moving to another when one cannot be
 * reached. SendRequestAsync walks indexes yielded by a per-call ServerPriorityIterator, which asks
 * GetNextServerIndex for the next untried server. After each attempt, UpdateResponseTime stamps or
 * clears that server's entry in a timestamp array shared by all calls on the instance. Building
 * the HttpWebRequest is left to a caller-supplied callback, and a successful response is handed to
 * AvalancheStructuredResponseHelper. A 401 on a bearer token can trigger a credential refresh
 * followed by a recursive resend.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Diagnostics;

namespace Ellevo.Connectivity.AvalancheClient.Structured
{
    /// <summary>
    /// Provides the means to communicate with the Avalanche server.
    /// </summary>
    public class AvalancheStructuredClientConnector : IDisposable
    {
        /// <summary>
        /// Invoked once per server attempt with that server's address, the tags from GenerateTags
        /// and the credentials in use (the refreshed ones on a resend); the returned request is
        /// sent as is, apart from its ConnectionGroupName being set.
        /// </summary>
        public delegate HttpWebRequest MakeRequestCallback(string serverUrl, IEnumerable<AvalancheRequestTag> tags, AuthData credentials);

        /// <summary>
        /// Shared default for TraceSource when none is given through the init-only property.
        /// </summary>
        private static readonly TraceSource __defaultSource = TraceSources.New(nameof(AvalancheStructuredClientConnector));
        private readonly string[] _serverAddresses;
        /// <summary>
        /// Parallel to _serverAddresses: entry i holds the UTC tick count when server i was last
        /// marked unresponsive, or 0 when its last attempt was not marked or it was never tried.
        /// Concurrent requests share it, and it is read and written under a lock on the array
        /// itself.
        /// </summary>
        private readonly long[] _serverUnresponsiveTimes;
        private readonly RequestFormat _requestFormat;

        /// <summary>
        /// One instance serves every call; because it creates a new iterator for each foreach,
        /// every request keeps its own set of tried servers.
        /// </summary>
        private readonly ServerPriorityIterable _serverPriorityIterator;
        /// <summary>
        /// 0 means live, 1 means OnDispose is running, 2 means disposed; the move from 0 to 1 is
        /// made atomically in Dispose(bool).
        /// </summary>
        private int _disposeState;


        /// <summary>Initializes a new instance of the AvalancheStructuredClientConnector class.</summary>
        /// <param name="environment">The name of avalanche environment to use, or null to use the default configured environment.</param>
        /// <param name="avalancheConnectionSemaphore">The semaphore used to limit the number of concurrent connections to the avalanche server.</param>
        public AvalancheStructuredClientConnector(string environment = default(string), AsyncSemaphore avalancheConnectionSemaphore = default(AsyncSemaphore))
            : this(new[] { Connectivity.IpcClient.AvalancheSettings.Default.DefaultAddress }, environment, avalancheConnectionSemaphore)
        { }

        /// <summary>Initializes a new instance of the AvalancheStructuredClientConnector class.</summary>
        /// <param name="serverAddress">The address of the Avalanche server.</param>
        /// <param name="environment">The name of avalanche environment to use, or null to use the default configured environment.</param>
        /// <param name="avalancheConnectionSemaphore">The semaphore used to limit the number of concurrent connections to the avalanche server.</param>
        public AvalancheStructuredClientConnector(string serverAddress, string environment = default(string), AsyncSemaphore avalancheConnectionSemaphore = default(AsyncSemaphore)) :
            this(new[] { serverAddress }, environment, avalancheConnectionSemaphore)
        { }

        /// <summary>
        /// Same as the single-address constructor but with an explicit request format, which is
        /// later passed on to response processing.
        /// </summary>
        public AvalancheStructuredClientConnector(string serverAdress, string envionment, AsyncSemaphore semaphore, RequestFormat format) :
            this(new[] { serverAdress }, envionment, semaphore, format)
        { }

        /// <summary>Initializes a new instance of the AvalancheStructuredClientConnector class.</summary>
        /// <param name="servers">The addresses of the avalanche servers to use.</param>
        /// <param name="environment">The name of avalanche environment to use, or null to use the default configured environment.</param>
        /// <param name="avalancheConnectionSemaphore">The semaphore used to limit the number of concurrent connections to the avalanche server (one shared instance for all servers).</param>
        public AvalancheStructuredClientConnector(IEnumerable<string> servers, string environment = default(string), AsyncSemaphore avalancheConnectionSemaphore = default(AsyncSemaphore), RequestFormat requestFormat = RequestFormat.Xml)
        {
            if (servers == null)
                ExceptionHelpers.ThrowIfNull(servers, nameof(servers));
            if (!servers.Any())
                ExceptionHelpers.ThrowArgument(nameof(servers), "Empty server addresses list.");

            // Without a caller-supplied semaphore, this connector limits itself with its own,
            // sized by AvalancheConnection.DefaultConnectionLimit.
            ConnectionSemaphore = avalancheConnectionSemaphore ?? new AsyncSemaphore(AvalancheConnection.DefaultConnectionLimit);
            _serverAddresses = servers.ToArray();
            _requestFormat = requestFormat;
            // An empty string is normalized to null, so GenerateTags emits no environment tag for
            // it.
            Environment = string.IsNullOrEmpty(environment) ? null : environment;
            // All zeros: every server starts out not marked unresponsive, so the first request
            // picks index 0.
            _serverUnresponsiveTimes = new long[_serverAddresses.Length];
            _serverPriorityIterator = new ServerPriorityIterable(this);

            TraceSource.TraceInformation($"Initialized with {string.Join(", ", servers)} env=[{environment ?? "<null>"}], format={requestFormat}");
        }
        /// <summary>
        /// The init-only setters run after the constructor body, so the initialization trace above
        /// goes to __defaultSource even when another source is supplied.
        /// </summary>
        public TraceSource TraceSource { internal get; init; } = __defaultSource;
        public TraceSwitch TrafficSwitch { internal get; init; } = TraceSwitches.AvalancheTraffic;
        public TraceSwitch ResponsesSwitch { internal get; init; } = TraceSwitches.AvalancheDecodedResponses;
        /// <summary>
        /// Runs OnDispose(false) when Dispose was never called; Dispose suppresses this finalizer.
        /// </summary>
        ~AvalancheStructuredClientConnector()
        {
            Dispose(false);
        }


        public AsyncSemaphore ConnectionSemaphore { get; }

        public IEnumerable<string> ServerAddresses => this._serverAddresses;

        public string Environment { get; }

        /// <summary>
        /// Fallback impersonated login read by GenerateTags on every attempt when the call passes
        /// no impersonatedAs.
        /// </summary>
        public string ImpersonatedUser { get; set; }

        /// <summary>
        /// IsDisposed is already true while OnDispose runs (state 1); IsDisposing is true only
        /// during that window.
        /// </summary>
        public bool IsDisposed => this._disposeState > 0;
        protected bool IsDisposing => this._disposeState == 1;

        /// <summary>
        /// Yields an environment tag when Environment is set, and an impersonation tag when either
        /// source names a user; a non-null impersonatedAs is used in preference to
        /// ImpersonatedUser.
        /// </summary>
        private IEnumerable<AvalancheRequestTag> GenerateTags(string impersonatedAs)
        {
            if (!string.IsNullOrEmpty(Environment))
            {
                yield return KnownTags.Environment(Environment);
            }

            if (!string.IsNullOrEmpty(ImpersonatedUser) || !string.IsNullOrEmpty(impersonatedAs))
            {
                yield return KnownTags.ImpersonatedLogin(impersonatedAs ?? ImpersonatedUser);
            }
        }

        /// <summary>
        /// Tries servers in priority order until one yields a processed response or an exception
        /// ends the request. Connect, name-resolution and timeout failures and 503 responses mark
        /// the server and move on. 401, 407, 404 and Avalanche error bodies become
        /// AvalancheStructuredResponseException, and cancellation surfaces as
        /// OperationCanceledException. reqId is passed on recursion so a resend is traced under the
        /// same id. When the iterator runs out, the method throws GeneralError.
        /// </summary>
        public async Task<AvalancheStructuredResponse> SendRequestAsync(MakeRequestCallback makeRequestCallback, AuthData authdata, string impersonatedAs, CancellationToken? cancellationToken, RefreshCredentialsCallback refreshCredentials, int? reqId)
        {
            if (IsDisposed) ExceptionHelpers.ThrowObjectDisposed(nameof(AvalancheStructuredClientConnector));
            // Cancellation is checked between steps, so a cancelled token stops the call before it
            // waits for a lock or sends anything.
            cancellationToken?.ThrowIfCancellationRequested();
            int requestId = reqId ?? AvalancheConnection.GetRequestId();

            // Enforce a paralell connections per user (web)
            var connectionGroupName = IdentityClaims.ExtractUsername(authdata);

            // Each pass is one server; the loop ends when GetNextServerIndex has no untried server
            // left or the connector has been disposed.
            foreach (int serverIndex in _serverPriorityIterator)
            {
                cancellationToken?.ThrowIfCancellationRequested();
                // Set only by a successful 401 refresh. It is checked after the using block, so
                // the resend happens once this attempt's connection token is released.
                AuthData? refreshedCredentials = null;
                // The token covers this attempt only and is released at the end of the using
                // block, including on continue and on exceptions.
                using (AsyncSemaphoreConnectionToken connectionLock = await ConnectionSemaphore.AcquireConnectionTokenAsync())
                {
                    // Failing to get a token ends the whole request rather than trying another
                    // server.
                    if (!connectionLock.IsAcquired)
                    {
                        if (TrafficSwitch.TraceInfo)
                        {
                            TraceSource.TraceInformation("Failed to acquire connection lock.");
                        }
                        throw new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.GeneralError, "Failed to acquire connection lock.");
                    }
                    cancellationToken?.ThrowIfCancellationRequested();

                    // Tags are rebuilt on every attempt, so a change to ImpersonatedUser between
                    // attempts is picked up.
                    List<AvalancheRequestTag> requestTags = GenerateTags(impersonatedAs).ToList();
                    var request = makeRequestCallback(_serverAddresses[serverIndex], requestTags, authdata);
                    cancellationToken?.ThrowIfCancellationRequested();
                    // Read by the finally block: true stamps the server with the current time, and
                    // false clears its stamp.
                    bool isServerUnresponsive = false;
                    Stopwatch sw = Stopwatch.StartNew();
                    try
                    {
                        if (TrafficSwitch.Level >= TraceLevel.Info)
                        {
                            TraceHelpers.TraceRequest(TraceSource, request, requestId);
                        }

                        // Keeps this user's connections in their own group of the HttpWebRequest
                        // connection pool; with no username, the request stays in the default
                        // group.
                        if (connectionGroupName != null)
                        {
                            request.ConnectionGroupName = connectionGroupName;
                        }

                        // The response is disposed after ProcessResponseAsync has read it.
                        // Returning from inside the try still runs the finally, which clears the
                        // server's unresponsive stamp.
                        using (HttpWebResponse response = await HttpResponseAsyncHelpers.GetResponseAsync(request, cancellationToken))
                        {
                            sw.Stop();

                            TraceHelpers.TraceResponse(TraceSource, TrafficSwitch, response, requestId, sw.Elapsed);
                            cancellationToken?.ThrowIfCancellationRequested();
                            var resp = await AvalancheStructuredResponseHelper.ProcessResponseAsync(this, response, requestId, cancellationToken, _requestFormat);
                            return resp;
                        }
                    }
                    catch (WebException webException)
                    {
                        sw.Stop();

                        TraceHelpers.TraceResponse(TraceSource, TrafficSwitch, request, webException, requestId, sw.Elapsed);

                        // Because this exception is thrown from a catch block, the
                        // OperationCanceledException handler below does not trace it. The token is
                        // attached only when it was itself cancelled.
                        if (webException.Status == WebExceptionStatus.RequestCanceled)
                        {
                            if (cancellationToken?.IsCancellationRequested == true)
                                throw new OperationCanceledException(webException.Message, webException, cancellationToken.Value);

                            throw new OperationCanceledException(webException.Message, webException);
                        }

                        // Nothing is thrown here: the catch ends, the finally stamps the server,
                        // and the foreach asks for the next one.
                        if (webException.Status == WebExceptionStatus.ConnectFailure ||
                            webException.Status == WebExceptionStatus.NameResolutionFailure ||
                            webException.Status == WebExceptionStatus.Timeout)
                        {
                            // Let's try another server if possible
                            isServerUnresponsive = true;
                            // Log additional diagnostics  as it should be quite visible failure
                            if (TrafficSwitch.Level >= TraceLevel.Verbose)
                            {
                                TraceSources.TraceVerbose(TraceSource, $"Current server unresponsive, moving on to the next one.");
                            }
                        }
                        else
                        {
                            using HttpWebResponse response = webException.Response as HttpWebResponse;
                            // A WebException whose status was not handled above and that carries
                            // no HTTP response falls through with isServerUnresponsive false, so
                            // the loop moves on without stamping the server.
                            if (response != null)
                            {
                                switch (response.StatusCode)
                                {
                                    case HttpStatusCode.Unauthorized:
                                        // Only bearer tokens are refreshed. A non-null result
                                        // breaks out of the switch, skips the error-body parsing
                                        // below, and is resent after the using block. Other
                                        // credential types, or a null refresh, end in
                                        // CredentialsError.
                                        if (authdata is BearerToken && refreshCredentials != null)
                                        {
                                            refreshedCredentials = await refreshCredentials();
                                            if (refreshedCredentials != null)
                                            {
                                                break;
                                            }
                                        }

                                        throw new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.CredentialsError, "Authentication failed.", webException);

                                    case HttpStatusCode.ProxyAuthenticationRequired:
                                        throw new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.CredentialsError, "Proxy authentication failed.", webException);

                                    case HttpStatusCode.NotFound:
                                        throw new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.GeneralError, "Query not found.", webException);

                                    // A 503 counts as unresponsive, like a connect failure. The
                                    // continue leaves the catch, disposes the response and runs
                                    // the finally before the next server is tried.
                                    case HttpStatusCode.ServiceUnavailable:
                                        isServerUnresponsive = true;
                                        continue;
                                }
                                // The range 400 to 500 is inclusive, so a 500 body is parsed too,
                                // while 503 was handled above. Codes outside it, for example 502,
                                // end the catch without throwing, and the next server is tried. A
                                // refreshed 401 is excluded by the first test.
                                if (refreshedCredentials == null && 400 <= ((int)response.StatusCode) && ((int)response.StatusCode) <= 500)
                                {
                                    try
                                    {
                                        // An Error body becomes the thrown exception; it escapes
                                        // because the inner catch handles only XmlException.
                                        AvalancheStructuredResponseException? exception = DeserializeAvalancheError(response, webException);

                                        if (exception != null)
                                        {
                                            throw exception;
                                        }
                                    }
                                    catch (System.Xml.XmlException xmle)
                                    {
                                        if (TrafficSwitch.Level >= TraceLevel.Error)
                                        {
                                            TraceHelpers.TraceRequestError(TraceSource, request, requestId, $"XML Parsing error: {xmle.Message} ({xmle.LineNumber}, {xmle.LinePosition})");
                                        }
                                        // An unparsable body is reported by status name, e.g.
                                        // "InternalServerError" for 500.
                                        throw new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.GeneralError, response.StatusCode.ToString(), webException);
                                    }
                                    // The body parsed but was not an Avalanche error, so the
                                    // original WebException is rethrown.
                                    throw;
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException ocException)
                    {
                        // Covers cancellations raised inside the try, such as the
                        // ThrowIfCancellationRequested calls or the response helpers; they are
                        // rethrown without trying another server.
                        sw.Stop();

                        if (TrafficSwitch.Level >= TraceLevel.Info)
                        {
                            TraceHelpers.TraceRequestError(TraceSource, request, requestId, $"Cancelled ({ocException.Message})");
                        }

                        throw;
                    }
                    catch (System.Xml.XmlException xmle)
                    {
                        // XML errors raised while processing a response are rethrown unchanged,
                        // without trying another server.
                        sw.Stop();

                        if (TrafficSwitch.Level >= TraceLevel.Info)
                        {
                            TraceHelpers.TraceRequestError(TraceSource, request, requestId, $"Xml Parsing error {xmle.Message} ({xmle.LineNumber}, {xmle.LinePosition}");
                        }

                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception raised in the try ends the request. Exceptions
                        // thrown from the WebException handler above bypass this trace.
                        sw.Stop();

                        if (TrafficSwitch.Level >= TraceLevel.Error)
                        {
                            TraceHelpers.TraceRequestError(TraceSource, request, requestId, ex.ToString());
                        }

                        throw;
                    }
                    finally
                    {
                        // Runs on success, on continue and on every exception path. A refreshed
                        // 401 or an unhandled status therefore clears the stamp, while connect
                        // failures and 503 set it.
                        UpdateResponseTime(serverIndex, isServerUnresponsive);
                    }
                }

                // The recursion starts a fresh server iteration with the same refreshCredentials
                // callback; the refreshed credentials are disposed once the resend finishes.
                if (refreshedCredentials != null)
                {
                    using (refreshedCredentials)
                    {
                        var resp = await SendRequestAsync(makeRequestCallback, refreshedCredentials, impersonatedAs, cancellationToken, refreshCredentials, requestId);
                        return resp;
                    }
                }
            }

            // Reached when every server was tried without a response or a thrown exception, or
            // when disposal stopped the iteration.
            if (TrafficSwitch.Level >= TraceLevel.Error)
            {
                TraceSources.TraceError(TraceSource, $"R{requestId} - No Avalanche server is accessible.");
            }

            throw new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.GeneralError, "No Avalanche server is accessible.");
        }

        /// <summary>
        /// Picks the next server for a request whose tried servers are the set bits of
        /// touchedServers. Scanning in index order, it returns the first untried server whose stamp
        /// is 0 or older than 60 minutes; otherwise it returns the untried server with the oldest
        /// stamp. Example: with server 0 tried, server 1 stamped 10 minutes ago and server 2
        /// stamped 5 minutes ago, it returns 1. It returns -1 when disposed or when every server
        /// has been tried.
        /// </summary>
        private int GetNextServerIndex(long touchedServers)
        {
            if (IsDisposed)
                return -1;

            lock (_serverUnresponsiveTimes)
            {
                long now = DateTime.UtcNow.Ticks;
                long oldestTime = now - 60L * TimeSpan.TicksPerMinute;

                int touchedServerCount = 0;
                int oldestServerIndex = -1;

                for (int i = 0; i < _serverUnresponsiveTimes.Length; ++i)
                {
                    if (IsTouchedServer(touchedServers, i))
                    {
                        ++touchedServerCount;
                        continue;
                    }

                    long lastUnresponsiveTime = _serverUnresponsiveTimes[i];

                    if (lastUnresponsiveTime == 0)
                    {
                        // responsive server that was not tried yet
                        return i;
                    }

                    if (lastUnresponsiveTime < oldestTime)
                    {
                        return i;
                    }

                    if (oldestServerIndex < 0)
                    {
                        oldestServerIndex = i;
                    }
                    else if (_serverUnresponsiveTimes[oldestServerIndex] > lastUnresponsiveTime)
                    {
                        oldestServerIndex = i;
                    }
                }

                // This count reaches the server count only when no untried server exists, in which
                // case oldestServerIndex is still -1 as well.
                if (touchedServerCount >= _serverAddresses.Length)
                    return -1;

                return oldestServerIndex;
            }
        }

        /// <summary>
        /// Called from the finally of every attempt, under the same lock that GetNextServerIndex
        /// takes.
        /// </summary>
        private void UpdateResponseTime(int serverIndex, bool isServerUnresponsive)
        {
            lock (_serverUnresponsiveTimes)
            {
                if (isServerUnresponsive)
                {
                    _serverUnresponsiveTimes[serverIndex] = DateTime.UtcNow.Ticks;
                }
                else
                {
                    _serverUnresponsiveTimes[serverIndex] = 0;
                }
            }
        }

        protected virtual void OnDispose(bool disposing) { }

        /// <summary>
        /// CompareExchange lets only the first caller run OnDispose, and the state becomes 2 even
        /// if OnDispose throws.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (Interlocked.CompareExchange(ref _disposeState, 1, 0) == 0)
            {
                try
                {
                    OnDispose(disposing);
                }
                finally
                {
                    _disposeState = 2;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Bit i of the mask marks server index i as tried in this request; the shift binds tighter
        /// than the &amp;.
        /// </summary>
        private static bool IsTouchedServer(long touchedServers, int serverIndex)
        {
            return 0L != (touchedServers & 1L << serverIndex);
        }

        /// <summary>
        /// Returns an exception only for a root element named Error that has an integer Code and a
        /// non-empty Message, e.g. &lt;Error Code="12" Message="..."/&gt;; any other XML gives
        /// null. DTD processing is prohibited and no resolver is set. Malformed XML throws
        /// XmlException to the caller.
        /// </summary>
        private static AvalancheStructuredResponseException? DeserializeAvalancheError(HttpWebResponse response, WebException webException)
        {
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (System.IO.Stream stream = response.GetResponseStream())
            {
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    XElement root = XElement.Load(reader);
                    if (root?.Name == "Error")
                    {
                        if (int.TryParse(root.Attribute("Code")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                        {
                            string? message = root.Attribute("Message")?.Value;
                            if (!string.IsNullOrEmpty(message))
                            {
                                return new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.GeneralError, message, code, webException);
                            }
                        }
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Enumerator over server indexes for one request: it records tried indexes as bits and
        /// asks the owner for the next index on each step.
        /// </summary>
        private sealed class ServerPriorityIterator : IEnumerator<int>
        {
            private readonly AvalancheStructuredClientConnector _owner;
            private int _currentIndex;
            private long _touchedServers;
            public ServerPriorityIterator(AvalancheStructuredClientConnector owner)
            {
                _owner = owner;
                _currentIndex = -1;
                _touchedServers = 0;
            }

            public int Current => _currentIndex;

            object? IEnumerator.Current => _currentIndex;

            public bool MoveNext()
            {
                // A value of -1 marks an exhausted iterator, so later MoveNext calls return false
                // without consulting the owner.
                if (_touchedServers >= 0)
                {
                    int currentIndex = _owner.GetNextServerIndex(_touchedServers);

                    if (currentIndex >= 0)
                    {
                        _touchedServers |= 1L << currentIndex;
                        _currentIndex = currentIndex;
                        return true;
                    }
                    _touchedServers = -1L;
                }
                return false;
            }

            /// <summary>
            /// Clears the tried-server bits, so a new pass would try every server again.
            /// </summary>
            public void Reset()
            {
                _currentIndex = -1;
                _touchedServers = 0L;
            }

            void IDisposable.Dispose() { }
        }

        /// <summary>
        /// Given to foreach; each GetEnumerator call returns a new iterator, so concurrent
        /// SendRequestAsync calls do not share tried-server masks.
        /// </summary>
        private sealed class ServerPriorityIterable : IEnumerable<int>
        {
            private readonly AvalancheStructuredClientConnector _owner;
            public ServerPriorityIterable(AvalancheStructuredClientConnector owner)
            {
                _owner = owner;
            }
            public IEnumerator<int> GetEnumerator()
            {
                return new ServerPriorityIterator(_owner);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new ServerPriorityIterator(_owner);
            }
        }
    }
}
