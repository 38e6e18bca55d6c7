/*
 * Represents one Avalanche command with named parameters and turns it into HttpWebRequests for the
 * connector to send. SendRequestAsync snapshots the command and parameters and passes the
 * connector a callback. For each server address tried, that callback builds the URL with
 * MakeRequestString and the request with CreateRequest. Subclasses must supply a credential
 * refresh and may override credentials, impersonation, body content, user agent and proxy through
 * the virtual hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuadeRex;
using QuadeRex.Authentication;

namespace Ellevo.Connectivity.AvalancheClient.Structured
{
    public abstract class AvalancheStructuredRequest : IEnumerable<AvalancheCommandParam>
    {
        private readonly List<AvalancheCommandParam> _parameters;
        private readonly AvalancheStructuredClientConnector _connector;

        public AvalancheStructuredRequest(AvalancheStructuredClientConnector connector)
        {
            _connector = connector ?? throw new ArgumentNullException(nameof(connector), "Connector instance is required.");
            // Starts with capacity 4; the command constructor grows it to fit larger parameter
            // arrays.
            _parameters = new List<AvalancheCommandParam>(4);
        }

        /// <summary>
        /// Parameters passed here are appended as given, so duplicate names are kept, whereas Add
        /// would replace an existing one.
        /// </summary>
        public AvalancheStructuredRequest(AvalancheStructuredClientConnector connector, string command, params AvalancheCommandParam[] parameters) : this(connector)
        {
            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentException("Invalid server command.", nameof(command));
            }

            Command = command;

            if (parameters != null && parameters.Length != 0)
            {
                if (parameters.Length > _parameters.Capacity)
                {
                    _parameters.Capacity = parameters.Length;
                }
                _parameters.AddRange(parameters);
            }
        }
        /// <summary>
        /// Handed to the connector, which calls it after a 401 when the credentials are a bearer
        /// token; returning null turns that 401 into a credentials error.
        /// </summary>
        protected abstract Task<AuthData?> RefreshCredentials();
        public string Command { get; set; }

        public int ParameterCount => _parameters.Count;

        public IEnumerable<AvalancheCommandParam> Parameters => _parameters;

        public bool UseTransportCompression { get; set; } = false;

        /// <summary>
        /// Replaces the first parameter with the same name in place (ordinal, case-sensitive
        /// comparison), keeping its position in the query string; otherwise the parameter is
        /// appended.
        /// </summary>
        public void Add(string name, string value)
        {
            for (int count = _parameters.Count, i = 0; i < count; i++)
            {
                if (string.Equals(name, _parameters[i].Name))
                {
                    _parameters[i] = new AvalancheCommandParam(name, value);
                    return;
                }
            }
            _parameters.Add(new AvalancheCommandParam(name, value));
        }

        /// <summary>
        /// Removes the first parameter with that name and returns false when none matches.
        /// </summary>
        public bool Remove(string name)
        {
            for (int count = _parameters.Count, i = 0; i < count; i++)
            {
                if (string.Equals(name, _parameters[i].Name))
                {
                    _parameters.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        public async Task<AvalancheStructuredResponse> SendRequestAsync(int? responseTimeout = null, int? readTimeout = null, CancellationToken? cancellationToken = null)
        {
            // Let's snapshot all request args as the async processing is repeatable so all needs to stay the same
            cancellationToken?.ThrowIfCancellationRequested();
            string command = this.Command;
            var parameters = this.Parameters.ToArray();
            // The override credentials are disposed when the send completes, including any resend;
            // null means CreateRequest sets no authentication.
            using (AuthData? authData = ProvideCredentialsOverride())
            {
                // The callback runs once per server attempt, so each attempt gets a freshly built
                // URL with that server's address and tags, plus a new HttpWebRequest. The null
                // request id lets the connector assign one.
                return await _connector.SendRequestAsync((serverAddress, tags, credentials) =>
                {
                    string requestString = MakeRequestString(serverAddress, tags, command, parameters);
                    return CreateRequest(requestString, credentials, responseTimeout, readTimeout);
                }, authData, ImpersonatedAs(), cancellationToken, RefreshCredentials, null);
            }
        }

        protected virtual AuthData? ProvideCredentialsOverride()
        {
            return null;
        }

        protected virtual string? ImpersonatedAs()
        {
            return null;
        }

        protected virtual bool HasContent => false;

        /// <summary>
        /// The default writes nothing. Overrides write the body into outputStream, which is
        /// gzip-wrapped when UseTransportCompression is set.
        /// </summary>
        protected virtual bool ProvideContentOverride(System.IO.Stream outputStream)
        {
            return HasContent;
        }

        protected virtual string? ProvideUserAgentStringOverride()
        {
            return null;
        }

        /// <summary>
        /// Returns a proxy when the system default proxy exists, does not bypass requestUri and
        /// maps it to a URI; that proxy uses the process's default credentials. Null makes
        /// CreateRequest leave the request's Proxy unchanged.
        /// </summary>
        internal static WebProxy? GetDefaultProxy(Uri requestUri)
        {
            IWebProxy? proxyObject = WebRequest.DefaultWebProxy;
            return proxyObject?.IsBypassed(requestUri) == false && proxyObject.GetProxy(requestUri) is Uri proxyUri ?
                new WebProxy(proxyUri.AbsoluteUri) { Credentials = CredentialCache.DefaultCredentials } :
                null;
        }

        protected virtual WebProxy? ProvideProxyOverride(Uri requestUri)
        {
            return GetDefaultProxy(requestUri);
        }

        /// <summary>
        /// Timeouts are in milliseconds and overwrite the HttpWebRequest defaults only when given.
        /// When HasContent is true, the request is a PUT whose XML body is written now, during
        /// creation; otherwise it is a GET.
        /// </summary>
        protected virtual HttpWebRequest CreateRequest(string requestString, AuthData? credentials, int? responseTimeout = null, int? readTimeout = null)
        {
            if (string.IsNullOrEmpty(requestString))
            {
                throw new ArgumentException("Invalid request string.", nameof(requestString));
            }

            // requestString comes from MakeRequestString, which already decorated the address; it
            // is decorated again here before being parsed into a Uri.
            string actualRequestString = HttpSettings.EnsureDecoratedAddress(new StringBuilder(), requestString, true).ToString();
            Uri requestUri = new Uri(actualRequestString);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);

            string? useragent = ProvideUserAgentStringOverride();
            if (useragent != null)
            {
                request.UserAgent = useragent;
            }

            if (credentials != null)
            {
                // Stops the request from using the process's default credentials, so only the
                // supplied AuthData authenticates it.
                request.UseDefaultCredentials = false;
                AuthDataHelper.ConfigureHttpRequestAuthentication(credentials, request);
            }

            WebProxy? proxy = ProvideProxyOverride(requestUri);
            if (proxy != null)
            {
                request.Proxy = proxy;
            }

            if (responseTimeout != null)
            {
                request.Timeout = responseTimeout.Value;
            }

            if (readTimeout != null)
            {
                request.ReadWriteTimeout = readTimeout.Value;
            }

            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            // Lets later requests to the same URI send authentication up front instead of waiting
            // for a challenge.
            request.PreAuthenticate = true;

            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Default);


            // HasContent, not the return value of ProvideContentOverride, decides between PUT and
            // GET.
            if (HasContent)
            {
                request.Method = "PUT";
                request.ContentType = "text/xml; charset=utf-8";

                if (UseTransportCompression)
                {
                    request.Headers.Add(HttpRequestHeader.ContentEncoding, "gzip");
                }

                // The body is written while the request is being created, before the connector
                // sends it, so each server attempt writes its own copy.
                using (System.IO.Stream stream = request.GetRequestStream())
                {
                    bool hasContent;
                    if (UseTransportCompression)
                    {
                        // The gzip stream has to be disposed to complete the compressed body
                        // announced by the Content-Encoding header.
                        using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Compress))
                        {
                            hasContent = ProvideContentOverride(gzipStream);
                        }
                    }
                    else
                    {
                        hasContent = ProvideContentOverride(stream);
                    }
                    stream.Flush();
                }
            }
            else
            {
                request.Method = "GET";
            }

            if (proxy != null)
            {
                Trace.TraceInformation("Avalanche Client: throgh proxy {0} req: {1}", proxy.Address, requestUri);
            }
            else
            {
                Trace.TraceInformation("Avalanche Client: direct req: {0}", requestUri);
            }
            return request;
        }

        public IEnumerator<AvalancheCommandParam> GetEnumerator()
        {
            return _parameters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _parameters.GetEnumerator();
        }

        /// <summary>
        /// Builds the decorated address, then the command, then an optional bracketed tag segment,
        /// then the query string. Example: with command "Items", joined tags "T" and two parameters
        /// p and q, the text "/Items/[T]?p&amp;q" follows the address, where p and q stand for each
        /// parameter's escaped text.
        /// </summary>
        protected static string MakeRequestString(string serverAddress, IEnumerable<AvalancheRequestTag> tags, string command, IList<AvalancheCommandParam> parameters)
        {
            if (string.IsNullOrEmpty(serverAddress))
            {
                throw new ArgumentException("Invalid server address.", nameof(serverAddress));
            }

            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentException("Invalid server command.", nameof(command));
            }

            StringBuilder sb = new StringBuilder();

            HttpSettings.EnsureDecoratedAddress(sb, serverAddress, true);

            // The slash is inserted only when neither the address nor the command supplies one.
            if (!serverAddress.EndsWith("/") && !command.StartsWith("/"))
            {
                sb.Append('/');
            }

            sb.Append(command);

            string requestTags = AvalancheRequestTag.Join(tags);

            // Tags become a square-bracketed path segment after the command, and a separating
            // slash is added unless the command ends with one.
            if (!string.IsNullOrEmpty(requestTags))
            {
                if (!command.EndsWith("/"))
                {
                    sb.Append('/');
                }
                sb.Append("[" + requestTags + "]");
            }

            // Parameters keep their list order and are joined with '&', each rendering its own
            // URI-escaped name and value.
            if (parameters.Count > 0)
            {
                sb.Append('?');

                for (int i = 0; i < parameters.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append('&');
                    }
                    sb.Append(parameters[i].ToUriEscapedString());
                }
            }
            return sb.ToString();
        }
    }
}
