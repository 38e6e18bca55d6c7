/*
 * Opens a byte tunnel to host:port through an HTTP or HTTPS proxy using the CONNECT method, and
 * answers a 407 challenge with Basic, NTLM/Negotiate or Digest authentication. ConnectViaProxy
 * drives the exchange: ConnectToProxy opens the socket (plus TLS for an https proxy) and arms a
 * one-shot timer, SendToProxy writes each request, and ReadHttpResponse parses the reply one byte
 * at a time. The timer and the success path share a TimeoutCanary, and whichever increments it
 * first decides the outcome. A static counter supplies the Digest client nonce across all calls.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Linq;
using System.Net.Security;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Stateless apart from its static regexes and the Digest counter; only ConnectViaProxy is
    /// public.
    /// </summary>
    class ProxyTunnel
    {
        /// <summary>
        /// Splits a status line into its parts, e.g. "HTTP/1.1 407 Proxy Authentication Required"
        /// gives version "1.1", statuscode "407" and statusdescription "Proxy Authentication
        /// Required"; the description group is optional.
        /// </summary>
        private static readonly Regex _firstLine = new Regex(@"^HTTP/(?<version>([0-9]+.[0-9]+))[ \t]+(?<statuscode>([0-9]+))([ \t]+(?<statusdescription>(.*)))?$", RegexOptions.Singleline);

        /// <summary>
        /// Holds a parsed proxy reply. Headers stay in arrival order in a list, so repeated names
        /// such as several proxy-authenticate lines are all kept.
        /// </summary>
        private class HttpResponse
        {
            public int StatusCode;
            public string StatusDescription;
            public string HttpVersion;

            /// <summary>
            /// Used by TraceProxyResponse to log the whole reply as the status line followed by one
            /// "key: value" line per header.
            /// </summary>
            public override string ToString()
            {
                var sw = new System.IO.StringWriter();
                sw.WriteLine(HttpVersion + " - " + StatusCode + " - " + StatusDescription);
                foreach (var kv in Headers)
                    sw.WriteLine(kv.Key + ": " + kv.Value);
                sw.Flush();
                return sw.ToString();
            }

            /// <summary>
            /// HTTP/1.0 counts as open only with an explicit keep-alive; any other version counts
            /// as open unless a close is present. Keys are lowercased by ReadHttpResponse, but
            /// values are compared exactly, so "Keep-Alive" or "Close" do not match.
            /// </summary>
            public bool IsConnectionOpen
            {
                get
                {
                    if (HttpVersion == "1.0")
                    {
                        //According to RFC1945 - keep-alive is not standing in standard, but it is widely implemented
                        foreach (var kv in Headers)
                            if (kv.Key == "connection" || kv.Key == "proxy-connection")
                                if (kv.Value == "keep-alive")
                                    return true;
                        return false;
                    }
                    else
                    {
                        foreach (var kv in Headers)
                            if (kv.Key == "connection" || kv.Key == "proxy-connection")
                                if (kv.Value == "close")
                                    return false;
                        return true;
                    }
                }
            }
            /// <summary>
            /// Keys are lowercased with the invariant culture; values are trimmed of spaces and
            /// tabs.
            /// </summary>
            public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Succeeds only when the regex yields exactly one match. On failure the out values are set
        /// to "", 0 and "" so the caller can still assign them into HttpResponse fields.
        /// </summary>
        static bool ParseHttpResponseFirstLine(string line, out string httpVersion, out int statusCode, out string statusDescription)
        {
            var matches = _firstLine.Matches(line);
            if (matches.Count == 1)
            {
                var match = matches[0];
                httpVersion = match.Groups["version"].Value;
                statusCode = int.Parse(match.Groups["statuscode"].Value);
                statusDescription = match.Groups["statusdescription"].Value;
                return true;
            }
            else
            {
                httpVersion = "";
                statusCode = 0;
                statusDescription = "";
                return false;
            }
        }

        /// <summary>
        /// Reads one byte per call so it never consumes bytes past the line; after the 200 reply
        /// the same stream carries tunnelled data, which read-ahead buffering would swallow. Bytes
        /// map straight to chars, CR is dropped wherever it appears, and LF ends the line. Returns
        /// null only at end of stream with nothing read; a partial last line is returned as is.
        /// </summary>
        static string ReadAsciiLine(Stream stream)
        {
            var ret = new StringBuilder();
            var rep = new byte[1];
            for (; ; )
            {
                var cnt = stream.Read(rep, 0, 1);
                if (cnt == 0)
                    if (ret.Length == 0)
                        return null;
                    else
                        break;
                var c = (char)rep[0];
                if (c == '\r')
                    continue;
                if (c == '\n')
                    break;
                ret.Append(c);
            }
            return ret.ToString();
        }

        /// <summary>
        /// Headers end at the first empty line or at end of stream. A line starting with space or
        /// tab continues the previous header, with its trimmed text appended and no separator
        /// added.
        /// </summary>
        static HttpResponse ReadHttpResponse(Stream stream)
        {
            var firstLine = ReadAsciiLine(stream);
            if (firstLine == null) throw new Exception("Bad HTTP response, expected the status line");
            var response = new HttpResponse();
            if (!ParseHttpResponseFirstLine(firstLine, out response.HttpVersion, out response.StatusCode, out response.StatusDescription))
                throw new Exception("Bad first line of the HTTP response: " + firstLine);

            for (; ; )
            {
                var line = ReadAsciiLine(stream);
                if (line == null || line == "")
                    break;
                if (line[0] == ' ' || line[0] == '\t')
                {
                    if (response.Headers.Count == 0) throw new Exception("Badly formatted header line: " + line);
                    var previous = response.Headers[response.Headers.Count - 1];
                    previous = new KeyValuePair<string, string>(previous.Key, previous.Value + line.Trim(' ', '\t'));
                    response.Headers[response.Headers.Count - 1] = previous;
                }
                else
                {
                    var colon = line.IndexOf(':');
                    // colon < 1 rejects lines with no colon and lines whose name would be empty.
                    if (colon < 1) throw new Exception("Bad HTTP header.");
                    var key = line.Substring(0, colon).Trim().ToLower(CultureInfo.InvariantCulture);
                    var value = line.Substring(colon + 1).Trim(' ', '\t');
                    response.Headers.Add(new KeyValuePair<string, string>(key, value));
                }
            }

            // For non-200 replies the body is read off the stream so a later request on the same
            // connection starts at the next reply. A 200 to CONNECT has no body, and the bytes
            // after it belong to the tunnel.
            if (response.StatusCode != 200)
            {
                var contentLength = response.Headers.Where(x => x.Key == "content-length").FirstOrDefault();
                int length;
                if (contentLength.Key != null && int.TryParse(contentLength.Value, out length) && length > 0)
                {
                    var bodydata = new byte[length];
                    while (length > 0)
                    {
                        // The offset is the count already read, e.g. length 10 with a first read
                        // of 4 leaves length 6, so the next read fills from offset 4. A zero read
                        // ends the loop early.
                        var bytes = stream.Read(bodydata, bodydata.Length - length, length);
                        if (bytes == 0)
                            break;
                        length -= bytes;
                    }

                    var body = ASCIIEncoding.ASCII.GetString(bodydata);
                }
            }

            return response;
        }

        /// <summary>
        /// Shared by the timeout timer and the success path; each increments Changed atomically,
        /// and only the caller that sees 1 acts.
        /// </summary>
        private class TimeoutCanary
        {
            public int Changed;
        }

        /// <summary>
        /// Returns a stream to the proxy, or throws with the cause wrapped. The timer armed here
        /// stays running after return; ReturnStreamIfCanaryNotTouched or the 407 path must
        /// increment the canary before it fires, or the socket is disposed under the caller.
        /// </summary>
        static Stream ConnectToProxy(Uri proxy, TimeSpan timeOut, TimeoutCanary canary, ConnectionDetails connectionDetails)
        {
            Trace.TraceInformation("Establishing TCP connection to proxy " + proxy);

            // InterNetwork means only IPv4 addresses can be reached.
            var sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            Timer timer = null;
            // When it fires first, it disposes the socket so any blocked Connect, Read or Write
            // fails. When it fires after the success path, it only disposes the timer. Exceptions
            // are swallowed because this runs on a timer thread.
            TimerCallback somehowAction = delegate (object dummy)
            {
                try
                {
                    var self = System.Threading.Interlocked.Increment(ref canary.Changed);
                    if (self == 1)
                    {
                        Trace.TraceInformation("Communication with " + proxy + " did not finish in " + timeOut + ". Terminating the connection.");
                        sck.Dispose();
                    }
                    timer.Dispose();
                }
                catch { }
            };
            // Fires once after timeOut and never repeats (period Timeout.Infinite).
            timer = new Timer(somehowAction, null, (int)timeOut.TotalMilliseconds, Timeout.Infinite);

            try
            {
                // Per-call socket timeouts, separate from the overall timer, which bounds the
                // whole handshake.
                sck.ReceiveTimeout = sck.SendTimeout = (int)timeOut.TotalMilliseconds;
                sck.Connect(proxy.Host, proxy.Port);
                // Falls back to the endpoint's string form when it is not an IPEndPoint.
                connectionDetails.LocalIp = (sck.LocalEndPoint as IPEndPoint)?.Address.ToString() ?? sck.LocalEndPoint.ToString();
                Trace.TraceInformation("TCP connection to proxy " + proxy + " established.");
                // The true argument gives the stream ownership of the socket, so disposing any
                // outer stream closes the connection.
                Stream stream = new NetworkStream(sck, true);
                // All later traffic, including TLS and the tunnelled bytes, goes through the
                // stream returned here.
                stream = BandwidthResults.GetMeasuringStream(stream);
                // For an https proxy, TLS is negotiated with the proxy itself, using proxy.Host as
                // the server name, before CONNECT is sent.
                if (proxy.Scheme == "https")
                {
                    var sslstream = new SslStream(stream);
                    stream = sslstream;
                    sslstream.AuthenticateAsClient(proxy.Host);
                }
                return stream;
            }
            catch (Exception ex)
            {
                sck.Dispose();
                throw new Exception("Proxy connect failed.", ex);
            }
        }

        static string GetDomainAndUsername(NetworkCredential credential)
        {
            if (string.IsNullOrEmpty(credential.Domain))
                return credential.UserName;
            else
                return credential.Domain + "\\" + credential.UserName;
        }

        /// <summary>
        /// Hashes the ASCII bytes of input and returns 32 lowercase hex digits, the form Digest
        /// expects.
        /// </summary>
        static string CalculateMD5Hash(string input)
        {
            var md5 = MD5.Create();
            var inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            var hash = md5.ComputeHash(inputBytes);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Process-wide and incremented with Interlocked, so concurrent calls get distinct values;
        /// formatted as eight hex digits, e.g. 1 becomes "00000001".
        /// </summary>
        private static int DigestClientNumOnce = 0;

        /// <summary>
        /// E.g. `Digest realm="r", nonce="n", algorithm=MD5` gives name "Digest" and pairs realm=r,
        /// nonce=n, algorithm=MD5. A repeated key keeps its last value. Keys keep their case, so
        /// lookups for lowercase names miss uppercase keys. Returns false on any text that fits
        /// neither pattern or has no comma between pairs.
        /// </summary>
        static bool TryParseHeaderNameAndKeyValuePairs(string header, out string name, out SortedList<string, string> keyValuePairs)
        {
            /* Format of header:
             * name followed by space followed by key="value" separated by comma,
             * or name and single unquoted value
             */

            name = null;
            keyValuePairs = new SortedList<string, string>();

            header = header.Trim();

            // A header with no space is a bare name; that succeeds only if the name is non-empty.
            var firstspace = header.IndexOfAny(_spaceAndTab);
            if (firstspace < 0)
            {
                name = header;
                return name.Length > 0;
            }
            name = header.Substring(0, firstspace);
            header = header.Substring(firstspace + 1).TrimStart();

            var limit = 0;
            // The counter stops the parse on the 100th pass, so at most 99 pairs are accepted.
            while (header != "")
                if (++limit == 100)
                    //we really can't have 100 parameters in the header
                    return false;
                else
                {
                    // The quoted form is tried first so that commas inside quotes are not treated
                    // as separators.
                    var kv = _keyAndQuotedValue.Matches(header);
                    if (kv.Count == 0)
                        kv = _keyAndValue.Matches(header);
                    if (kv.Count == 1)
                    {
                        var match = kv[0];
                        var key = match.Groups["key"].Value.Trim();
                        var value = match.Groups["value"].Value;
                        keyValuePairs[key] = value;

                        // Drops the matched pair, then requires either the end of the header or a
                        // comma before the next pair.
                        header = header.Substring(match.Length).TrimStart();
                        if (header == "") return true;
                        if (header[0] == ',') header = header.Substring(1).TrimStart();
                        else return false;
                    }
                    else return false;
                }
            return true;
        }

        private static readonly char[] _spaceAndTab = new char[] { ' ', '\t' };

        //From RFC 2616
        // token          = 1*<any CHAR except CTLs or separators>
        // separators     = "(" | ")" | "<" | ">" | "@"
        //                | "," | ";" | ":" | "\" | <">
        //                | "/" | "[" | "]" | "?" | "="
        //                | "{" | "}" | SP | HT
        static readonly Regex _keyAndQuotedValue = new Regex(@"^(?<key>([^= \t]+))[ \t]*=[ \t]*""(?<value>([^""]*))""");

        /// <summary>
        /// An unquoted value runs up to the next comma, e.g. algorithm=MD5-sess.
        /// </summary>
        static readonly Regex _keyAndValue = new Regex(@"^(?<key>([^= \t]+))[ \t]*=[ \t]*(?<value>([^,]*))");

        /// <summary>
        /// Used for logging: "$1 ***" keeps "Proxy-Authorization: Basic" (the header and scheme
        /// word) and masks the rest of the line, e.g. "Proxy-Authorization: Basic &lt;token&gt;" is
        /// logged as "Proxy-Authorization: Basic ***".
        /// </summary>
        static readonly Regex _authorizationLine = new Regex(@"^(Proxy-Authorization:[ \t]*[^ \t\r\n]+)[^\r\n]*", RegexOptions.Multiline);

        /// <summary>
        /// Sent on every request. Keep-alive asks the proxy to hold the connection open across the
        /// multi-round 407 exchange.
        /// </summary>
        static readonly string[] _alwaysIncludeHeaders = new string[] { 
            "Connection: keep-alive",
            "Proxy-Connection: keep-alive",
            "Cache-Control: no-cache",
            "Pragma: no-cache"
        };

        /// <summary>
        /// Claims the canary for the success path; if the timer already claimed it, the socket may
        /// be gone, so this throws instead.
        /// </summary>
        static Stream ReturnStreamIfCanaryNotTouched(Stream stream, TimeoutCanary canary)
        {
            var self = System.Threading.Interlocked.Increment(ref canary.Changed);
            if (self == 1)
            {
                Trace.TraceInformation("Connection through the proxy established.");
                return stream;
            }
            else
                throw new Exception("Proxy tuneling manual timeout.");
        }

        /// <summary>
        /// Writes the request line and caller headers first, then the fixed headers, then
        /// User-Agent if given, then a blank line. ASCII encoding turns any non-ASCII character in
        /// a host or credential into '?'.
        /// </summary>
        static void SendToProxy(Stream stream, string userAgent, params string[] commandAndHeaders)
        {
            var sb = new StringBuilder();
            foreach (var header in commandAndHeaders)
            {
                sb.Append(header);
                sb.Append("\r\n");
            }
            foreach (var header in _alwaysIncludeHeaders)
            {
                sb.Append(header);
                sb.Append("\r\n");
            }
            if (userAgent != null)
            {
                sb.Append("User-Agent: ");
                sb.Append(userAgent);
                sb.Append("\r\n");
            }
            sb.Append("\r\n"); //empty line to finish the sent headers
            var payload = sb.ToString();
            // Credentials are masked before the request reaches the trace log.
            Trace.TraceInformation("Sending to proxy:\r\n" + _authorizationLine.Replace(payload, "$1 ***"));
            var payloadBytes = ASCIIEncoding.ASCII.GetBytes(payload);
            stream.Write(payloadBytes, 0, payloadBytes.Length);
        }

        static void TraceProxyResponse(HttpResponse response)
        {
            Trace.TraceInformation("Received from proxy:\r\n" + response);
        }

        /// <summary>
        /// Returns a stream whose reads and writes pass through to host:port once the proxy answers
        /// 200. Any failure disposes the current stream and throws "Connection through the proxy
        /// failed." with the cause inside.
        /// </summary>
        public static System.IO.Stream ConnectViaProxy(Uri proxy, TimeSpan readTimeout, 
            string host, int port, 
            NetworkCredential credential, string userAgent,
            ConnectionDetails connectionDetails)
        {
            var timeoutCanary = new TimeoutCanary();
            var stream = ConnectToProxy(proxy, readTimeout, timeoutCanary, connectionDetails);

            // Reference comparison; the default credential object is also what keeps Basic and
            // Digest from being tried below.
            if (credential == CredentialCache.DefaultNetworkCredentials)
                Trace.TraceInformation("Using default user credentials for the proxy.");
            else
                Trace.TraceInformation("Using overriden proxy credentials, " + GetDomainAndUsername(credential));

            try
            {
                // The first CONNECT carries no credentials; a 200 means the proxy needs none.
                SendToProxy(stream, userAgent,
                    "CONNECT " + host + ":" + port + " HTTP/1.1"
                );
                var response = ReadHttpResponse(stream);
                TraceProxyResponse(response);
                if (response.StatusCode == 200)
                {
                    return ReturnStreamIfCanaryNotTouched(stream, timeoutCanary);
                }
                else
                    if (response.StatusCode != 407)
                    throw new Exception("Unexpected HTTP status code: " + response.StatusCode + " " + response.StatusDescription);

                // proxy uses one-time connections and requires authentication, the server has asked for authentication
                if (!response.IsConnectionOpen)
                {
                    // Claims the canary so the old timer, when it fires, sees a count above 1 and
                    // leaves its socket alone.
                    System.Threading.Interlocked.Increment(ref timeoutCanary.Changed); //cancel any timing
                    stream.Dispose();
                    stream = null; //create new one later
                }

                // Schemes are tried in the order the proxy listed them. Basic, Digest with realm
                // and nonce, and a failed NTLM/Negotiate round all end in a return or a throw, so
                // later schemes are tried only when an earlier one is skipped.
                var authenticationProtocols = response.Headers.Where(x => x.Key == "proxy-authenticate").Select(x => x.Value);
                foreach (var scheme in authenticationProtocols)
                {
                    var limit = scheme.IndexOfAny(_spaceAndTab);
                    // Lowercased first word of the challenge, e.g. "Negotiate abc" gives
                    // "negotiate".
                    var header = limit < 0 ? scheme.ToLower(CultureInfo.InvariantCulture) : scheme.Substring(0, limit).ToLower(CultureInfo.InvariantCulture);

                    if (header == "basic" && credential != System.Net.CredentialCache.DefaultNetworkCredentials) //Basic authentication is only enabled when explicit credentials are provided
                    {
                        // Reconnects with a fresh canary when the proxy closed the connection
                        // after its 407.
                        if (stream == null)
                        {
                            timeoutCanary = new TimeoutCanary();
                            stream = ConnectToProxy(proxy, readTimeout, timeoutCanary, connectionDetails);
                        }
                        // Basic credentials are "user:password" (user possibly with a domain
                        // prefix), UTF-8 encoded then Base64.
                        var userNameAndPassword = GetDomainAndUsername(credential) + ":" + credential.Password;
                        var userNameAndPasswordBase64 = Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(userNameAndPassword));
                        var proxyAuthorization = "Proxy-Authorization: Basic " + userNameAndPasswordBase64;
                        SendToProxy(stream, userAgent,
                            "CONNECT " + host + ":" + port + " HTTP/1.1",
                            proxyAuthorization
                        );
                        response = ReadHttpResponse(stream);
                        TraceProxyResponse(response);
                        if (response.StatusCode == 200)
                        {
                            return ReturnStreamIfCanaryNotTouched(stream, timeoutCanary);
                        }
                        else
                            throw new Exception("Attempted basic authentication, received: " + response.StatusCode + " - " + response.StatusDescription);
                    }

                    // NTLM and Negotiate run even with default credentials, since the negotiator
                    // is given the credential object as is.
                    if (header == "ntlm" || header == "negotiate")
                    {
                        if (stream == null)
                        {
                            timeoutCanary = new TimeoutCanary();
                            stream = ConnectToProxy(proxy, readTimeout, timeoutCanary, connectionDetails);
                        }
                        // let hostname be hostname, debug proxy server always reports "HTTP/127.0.0.1" for this (e.g. MS Visual Studio 2015)
                        var targetName = "HTTP/" + proxy.Host;
                        var negotiator = new SSPINegotiator(targetName, credential);
                        byte[] bufferToSend = null;
                        for (; ; )
                        {
                            bool isCompleted;
                            byte[] sending;
                            // The first round passes null input; each later round passes the token
                            // decoded from the proxy's previous 407. The full challenge text from
                            // the header is used as the scheme word in the reply.
                            negotiator.InitializeClient(out sending, bufferToSend, out isCompleted, scheme);
                            var proxyAuthorization = "Proxy-Authorization: " + scheme + " " + Convert.ToBase64String(sending);
                            SendToProxy(stream, userAgent,
                                "CONNECT " + host + ":" + port + " HTTP/1.1",
                                proxyAuthorization
                            );
                            response = ReadHttpResponse(stream);
                            TraceProxyResponse(response);
                            if (response.StatusCode == 200)
                            {
                                //negotiated
                                return ReturnStreamIfCanaryNotTouched(stream, timeoutCanary);
                            }
                            // Any status other than 200 or 407 ends the loop and falls to the
                            // throw below.
                            if (response.StatusCode != 407)
                                break; //finally
                            // The next token is taken from the proxy-authenticate value that
                            // starts with the same scheme and a space.
                            var proxyServerResponse = response.Headers.Where(x => x.Key == "proxy-authenticate" && x.Value.StartsWith(scheme + " ")).Select(x => x.Value).FirstOrDefault();
                            if (proxyServerResponse == null) throw new Exception("Protocol error authenticating " + scheme);
                            var chunk = proxyServerResponse.Substring(scheme.Length + 1).Trim();
                            // Strips one pair of surrounding quotes, if present, before Base64
                            // decoding.
                            if (chunk.StartsWith("\"") && chunk.EndsWith("\"")) chunk = chunk.Substring(1, chunk.Length - 2);
                            bufferToSend = Convert.FromBase64String(chunk);
                        }
                        throw new Exception("Attempted " + scheme + " authentication, received: " + response.StatusCode + " - " + response.StatusDescription);
                    }

                    string realm;
                    SortedList<string, string> parameters;
                    // TryParse overwrites header with the scheme name in its original case; the
                    // "digest" check has already been made on the lowercased copy.
                    if (header == "digest" && credential != System.Net.CredentialCache.DefaultNetworkCredentials && 
                        TryParseHeaderNameAndKeyValuePairs(scheme, out header, out parameters))
                    {
                        string qopstring;
                        if (!parameters.TryGetValue("qop", out qopstring)) qopstring = null;
                        // qop is split on commas, e.g. "auth,auth-int" gives two entries.
                        var qops = qopstring == null ? new string[0] : qopstring.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        string opaque;
                        if (!parameters.TryGetValue("opaque", out opaque)) opaque = "";
                        var resourcename = host + ":" + port;

                        // Proceeds when qop is absent or offers "auth"; otherwise this challenge
                        // is skipped.
                        var auth = qopstring == null || qops.Contains("auth");

                        if (auth)
                        {
                            string algorithm;
                            if (!parameters.TryGetValue("algorithm", out algorithm)) algorithm = "MD5";
                            var onceVal = System.Threading.Interlocked.Increment(ref DigestClientNumOnce);
                            var onceTxt = onceVal.ToString("x8");
                            string nonce;
                            if (parameters.TryGetValue("realm", out realm) && parameters.TryGetValue("nonce", out nonce))
                            {
                                var domainAndName = GetDomainAndUsername(credential);
                                // HA1 = MD5(user:realm:password); for MD5-sess it is rehashed as
                                // MD5(HA1:nonce:cnonce).
                                var firstHash = CalculateMD5Hash(domainAndName + ":" + realm + ":" + credential.Password);
                                if (algorithm == "MD5-sess") firstHash = CalculateMD5Hash(firstHash + ":" + nonce + ":" + onceTxt);
                                // HA2 hashes method and URI, e.g. "CONNECT:example.org:443" for
                                // host example.org and port 443.
                                var resource = CalculateMD5Hash("CONNECT:" + resourcename);
                                // Without qop the response is MD5(HA1:nonce:HA2); with qop it is
                                // MD5(HA1:nonce:nc:cnonce:auth:HA2), and here the same counter
                                // text fills both nc and cnonce.
                                var response2 = qopstring == null ?
                                    CalculateMD5Hash(firstHash + ":" + nonce + ":" + resource) :
                                    CalculateMD5Hash(firstHash + ":" + nonce + ":" + onceTxt + ":" + onceTxt + ":auth:" + resource);

                                if (stream == null)
                                {
                                    timeoutCanary = new TimeoutCanary();
                                    stream = ConnectToProxy(proxy, readTimeout, timeoutCanary, connectionDetails);
                                }

                                // opaque is always sent, empty when the challenge had none.
                                string authorization = 
                                    "Proxy-Authorization: Digest" + 
                                    " username=\"" + domainAndName + "\"" + 
                                    ",realm=\"" + realm + "\"" + 
                                    ",nonce=\"" + nonce + "\"" +
                                    ",uri=\"" + resourcename + "\"" +
                                    (qopstring == null ? "" :
                                    ",qop=auth" +
                                    ",cnonce=\"" + onceTxt + "\"" +
                                    ",nc=\"" + onceTxt + "\"") +
                                    ",response=\"" + response2 + "\"" +
                                    ",opaque=\"" + opaque + "\"";

                                SendToProxy(stream, userAgent,
                                    "CONNECT " + host + ":" + port + " HTTP/1.1",
                                    authorization
                                );
                                response = ReadHttpResponse(stream);
                                TraceProxyResponse(response);
                                if (response.StatusCode == 200)
                                    return ReturnStreamIfCanaryNotTouched(stream, timeoutCanary);
                                else
                                    throw new Exception("Attempted basic authentication, received: " + response.StatusCode + " - " + response.StatusDescription);
                            }
                        }
                    }
                }
                // Reached when no listed scheme could be used, e.g. only Basic or Digest offered
                // while default credentials are in use.
                throw new Exception("Unable to find a common authentication protocol with the proxy at " + proxy);
            }
            catch (Exception ex)
            {
                // Disposal errors are ignored so the original failure is the one rethrown.
                try
                {
                    if (stream != null)
                        stream.Dispose();
                }
                catch { }
                throw new Exception("Connection through the proxy failed.", ex);
            }
        }
    }
}
