/*
 * Describes where a client connects: a plain binary endpoint, an SSL binary endpoint or an HTTP(S)
 * URI, modelled as variants of one abstract type. Its private constructor lets only nested types
 * derive from it directly. Server strings are parsed in stages: SplitServerString breaks the text
 * into scheme, host and optional port; GetServerUri defaults the scheme to bin, checks it and
 * builds a Uri; and FromUri picks the variant by scheme. Match lets callers handle each variant
 * without type checks, and each variant defines its own equality, comparing host names without
 * regard to case.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.IpcClient
{
    public abstract class ConnectionPoint : IEquatable<ConnectionPoint>
    {
        public const string UriSchemeBinary = "bin";
        public const string UriSchemeSecureBinary = "sbin";

        public abstract string Host { get; }

        /// <summary>
        /// Each variant calls exactly one of the three delegates, passing itself, and returns that
        /// delegate's result.
        /// </summary>
        public abstract T Match<T>(Func<BinaryConnectionPoint, T> binary, Func<HttpConnectionPoint, T> http, Func<SslBinaryConnectionPoint, T> binarySsl);

        /// <summary>
        /// Each variant returns false for null or for a different variant type.
        /// </summary>
        public abstract bool Equals(ConnectionPoint? other);

        public sealed class BinaryConnectionPoint : ConnectionPoint
        {
            /// <summary>
            /// A null port falls back to DefaultPort, 6487.
            /// </summary>
            public BinaryConnectionPoint(string server, int? port = null)
            {
                Server = server ?? throw new ArgumentNullException(nameof(server));
                Port = port ?? DefaultPort;
            }

            public const ushort DefaultPort = 6487;
            public string Server { get; }
            public int Port { get; }
            public override string Host => Server;

            public override T Match<T>(Func<BinaryConnectionPoint, T> binary, Func<HttpConnectionPoint, T> http, Func<SslBinaryConnectionPoint, T> binarySsl) =>
                binary(this);

            public override bool Equals(ConnectionPoint? other)
            {
                if (ReferenceEquals(this, other)) return true;
                if (!(other is BinaryConnectionPoint bcp)) return false;

                // Hosts match regardless of case, so "SRV" and "srv" on the same port are equal.
                // GetHashCode lower-cases the host so that equal instances also hash alike.
                return Port == bcp.Port && string.Equals(Server, bcp.Server, StringComparison.OrdinalIgnoreCase);
            }

            public override int GetHashCode()
            {
                return HashCodeUtils.Combine(Server.ToLowerInvariant().GetHashCode(), Port);
            }
        }

        /// <summary>
        /// Result of SplitServerString before any Uri is built; Scheme and Port are null when the
        /// string does not contain them.
        /// </summary>
        public struct ConnectionPointSpec : IEquatable<ConnectionPointSpec>
        {
            public ConnectionPointSpec(string? scheme, string host, ushort? port)
            {
                Scheme = scheme;
                Host = host ?? throw new ArgumentNullException(nameof(host));
                Port = port;
            }

            public string? Scheme { get; }
            public string Host { get; }
            public ushort? Port { get; }

            public override bool Equals(object? obj)
            {
                if (obj is ConnectionPointSpec spec)
                {
                    return Equals(spec);
                }

                return false;
            }

            /// <summary>
            /// Host and scheme are compared without regard to case, and a null scheme matches only
            /// another null scheme. Ports must match exactly, and two null ports count as a match.
            /// </summary>
            public bool Equals(ConnectionPointSpec other)
            {
                return string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase)
                       && string.Equals(Scheme, other.Scheme, StringComparison.OrdinalIgnoreCase)
                       && Port == other.Port;
            }

            public override int GetHashCode()
            {
                // Lower-cases both strings to agree with Equals. An absent scheme contributes 0,
                // and an absent port hashes the same as port 0.
                return HashCodeUtils.Combine(Scheme?.ToLowerInvariant().GetHashCode() ?? 0, Host.ToLowerInvariant().GetHashCode(), Port.GetValueOrDefault());
            }

            public static bool operator ==(ConnectionPointSpec left, ConnectionPointSpec right) => left.Equals(right);
            public static bool operator !=(ConnectionPointSpec left, ConnectionPointSpec right) => !left.Equals(right);

            public override string ToString()
            {
                if (!string.IsNullOrEmpty(Scheme))
                {
                    if (Port != null)
                    {
                        return $"{Scheme}{Uri.SchemeDelimiter}{Host}{':'}{Port.Value.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat)}";
                    }
                    else
                    {
                        return $"{Scheme}{Uri.SchemeDelimiter}{Host}";
                    }
                }
                else
                {
                    if (Port != null)
                    {
                        return $"{Host}{':'}{Port.Value.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat)}";
                    }
                    else
                    {
                        return Host;
                    }
                }
            }
        }

        public sealed class HttpConnectionPoint : ConnectionPoint
        {
            public HttpConnectionPoint(Uri uri)
            {
                Uri = uri ?? throw new ArgumentNullException(nameof(uri));
            }

            public Uri Uri { get; }
            public override string Host => Uri.Host;
            /// <summary>
            /// True only for the https scheme, in any letter case.
            /// </summary>
            public bool IsHttps => string.Equals(Uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

            public override T Match<T>(Func<BinaryConnectionPoint, T> binary, Func<HttpConnectionPoint, T> http, Func<SslBinaryConnectionPoint, T> binarySsl) =>
                http(this);

            public override bool Equals(ConnectionPoint? other)
            {
                if (ReferenceEquals(this, other)) return true;
                if (!(other is HttpConnectionPoint hcp)) return false;

                // Equality and hashing are those of System.Uri.
                return Uri.Equals(hcp.Uri);
            }

            public override int GetHashCode()
            {
                return Uri.GetHashCode();
            }
        }

        public class SslBinaryConnectionPoint : ConnectionPoint
        {
            public SslBinaryConnectionPoint(string server, int? port = null)
            {
                Server = server ?? throw new ArgumentNullException(nameof(server));
                Port = port ?? DefaultPort;
            }

            /// <summary>
            /// A null port falls back to 443.
            /// </summary>
            public const ushort DefaultPort = 443;
            public string Server { get; }
            public int Port { get; }
            public override string Host => Server;

            public override T Match<T>(Func<BinaryConnectionPoint, T> binary, Func<HttpConnectionPoint, T> http, Func<SslBinaryConnectionPoint, T> binarySsl) =>
                binarySsl(this);

            public override bool Equals(ConnectionPoint? other)
            {
                if (ReferenceEquals(this, other)) return true;
                if (!(other is SslBinaryConnectionPoint cp)) return false;

                return Port == cp.Port && string.Equals(Server, cp.Server, StringComparison.OrdinalIgnoreCase);
            }

            public override int GetHashCode()
            {
                return HashCodeUtils.Combine(Server.ToLowerInvariant().GetHashCode(), Port);
            }
        }

        private const char __portDelimiter = ':';

        /// <summary>
        /// These factories return the base type, and the variant constructors still apply their
        /// null checks.
        /// </summary>
        public static ConnectionPoint Binary(string server, int? port = null) => new BinaryConnectionPoint(server, port);
        public static ConnectionPoint Http(Uri uri) => new HttpConnectionPoint(uri);
        public static ConnectionPoint Http(string uriString) => new HttpConnectionPoint(new Uri(uriString));
        public static ConnectionPoint SslBinary(string server, int? port = null) => new SslBinaryConnectionPoint(server, port);

        /// <summary>
        /// Picks the variant by scheme. System.Uri stores schemes in lower case, so these exact
        /// comparisons also accept upper-case input. When the Uri reports its default port, bin and
        /// sbin use their own DefaultPort. Any other scheme throws ArgumentException.
        /// </summary>
        public static ConnectionPoint FromUri(Uri uri)
        {
            if (uri.Scheme == UriSchemeBinary) return Binary(uri.Host, uri.IsDefaultPort ? BinaryConnectionPoint.DefaultPort : uri.Port);
            if (uri.Scheme == UriSchemeSecureBinary) return SslBinary(uri.Host, uri.IsDefaultPort ? SslBinaryConnectionPoint.DefaultPort : uri.Port);
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) return Http(uri);

            throw new ArgumentException("Scheme not supported: " + uri.Scheme);
        }

        /// <summary>
        /// Returns null whenever GetServerUri yields no Uri, so an empty string, an empty host or
        /// an unknown scheme gives null instead of an exception.
        /// </summary>
        public static ConnectionPoint? FromServerString(string serverString)
        {
            var serverUri = GetServerUri(serverString);
            if (serverUri != null)
            {
                return FromUri(serverUri);
            }

            return null;
        }

        /// <summary>
        /// A null input gives null. Strings that do not parse are skipped, and the remaining points
        /// keep their input order.
        /// </summary>
        public static ConnectionPoint[]? FromServerStrings(IEnumerable<string>? serverStrings)
        {
            if (serverStrings == null) return null;

            var roRoResult = serverStrings.Select(srv => new { srv, cp = FromServerString(srv) }).Where(a => a.cp != null).Select(a => a.cp!);
            return roRoResult.ToArray_NullIfEmpty();
        }

        public static Uri? GetServerUri(string serverString)
        {
            var spec = SplitServerString(serverString);
            if (spec != null && !string.IsNullOrEmpty(spec.Value.Host))
            {
                // если схема не задана в строке подключения, можно считать, что это bin, а не http
                var scheme = spec.Value.Scheme ?? UriSchemeBinary;
                if (IsValidConnectionScheme(scheme))
                {
                    return new UriBuilder(scheme, spec.Value.Host, spec.Value.Port ?? -1, null).Uri;
                }
            }

            return null;
        }

        /// <summary>
        /// Any text before "://" becomes the scheme; if the delimiter starts the string, the
        /// delimiter is removed and there is no scheme. The last colon then separates host from
        /// port, so any earlier colons stay in the host.
        /// </summary>
        public static ConnectionPointSpec? SplitServerString(string serverString)
        {
            if (string.IsNullOrEmpty(serverString)) return null;

            string? scheme = null;
            var schemePos = serverString.IndexOf(Uri.SchemeDelimiter);
            if (schemePos >= 0)
            {
                if (schemePos > 0)
                {
                    scheme = serverString.Substring(0, schemePos);
                }

                serverString = serverString.Substring(schemePos + Uri.SchemeDelimiter.Length);
            }

            var last = serverString.LastIndexOf(__portDelimiter);
            // A colon at index 0 does not count, so ":80" becomes a host of ":80" with no port.
            if (last > 0)
            {
                var server = serverString.Substring(0, last);

                // A trailing colon is ignored, so "h:" gives host "h" and no port.
                if (last + 1 == serverString.Length) return new ConnectionPointSpec(scheme, server, null);

                var portString = serverString.Substring(last + 1);
                // A port that is not a number from 0 to 65535, such as "h:99999" or "h:abc", is
                // dropped rather than rejected.
                if (!ushort.TryParse(portString, out var port)) return new ConnectionPointSpec(scheme, server, null);

                // The binary default port 6487 is stored as no port when the scheme is absent or
                // bin, so "h:6487" and "h" give equal specs. With sbin or http the port is kept.
                if (port == BinaryConnectionPoint.DefaultPort && (scheme == null || string.Equals(scheme, UriSchemeBinary, StringComparison.OrdinalIgnoreCase))) return new ConnectionPointSpec(scheme, server, null);

                return new ConnectionPointSpec(scheme, server, port);
            }

            // Порт указывать необязательно
            return new ConnectionPointSpec(scheme, serverString, null);
        }

        /// <summary>
        /// Accepts bin, sbin, http and https in any letter case.
        /// </summary>
        public static bool IsValidConnectionScheme(string scheme)
        {
            return string.Equals(scheme, UriSchemeBinary, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(scheme, UriSchemeSecureBinary, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Private, so only types nested in ConnectionPoint can derive from it directly.
        /// </summary>
        private ConnectionPoint()
        {
        }

        public override bool Equals(object? obj)
        {
            if (!(obj is ConnectionPoint connectionPoint)) return false;
            return Equals(connectionPoint);
        }

        /// <summary>
        /// Each nested variant overrides this with a hash consistent with its own Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }

        /// <summary>
        /// Two nulls or the same reference are equal, and null is never equal to a non-null point.
        /// Otherwise the left operand's Equals decides.
        /// </summary>
        public static bool operator ==(ConnectionPoint? x, ConnectionPoint? y)
        {
            if (ReferenceEquals(x, y)) return true;

            if (x is null) return y is null;
            return x.Equals(y);
        }

        public static bool operator !=(ConnectionPoint? x, ConnectionPoint? y)
        {
            if (ReferenceEquals(x, y)) return false;

            return !(x is object ? x.Equals(y) : y is null);
        }
    }
}
