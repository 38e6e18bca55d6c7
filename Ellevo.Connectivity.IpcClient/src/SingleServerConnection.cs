using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// One link to one server over TCP (<c>bin</c>), TLS (<c>sbin</c>), through an HTTP proxy when
    /// one is set for the address: it logs in, writes requests and reads responses.
    /// </summary>
    internal sealed class SingleServerConnection : ISingleServerConnection
    {
        internal const string LoginService = "Authentication";
        internal const string LoginRequest = "LOGIN";
        internal const string HeartbeatService = "Server";
        internal const string HeartbeatRequest = "HEARTBEAT";

        private static readonly TimeSpan __readTimeout = TimeSpan.FromSeconds(60);

        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly object _writeLock = new object();
        private readonly byte[] _readBuffer = new byte[64 * 1024];
        private volatile bool _disposed;

        private SingleServerConnection(TcpClient client, Stream stream, string host, int port)
        {
            _client = client;
            _stream = stream;
            Host = host;
            Port = port;
        }

        public string Host { get; }

        public int Port { get; }

        public bool PasswordExpired { get; private set; }

        public string MessageOfTheDay { get; private set; }

        /// <summary>
        /// Opens the link; null for a connection point that is not a binary one.
        /// </summary>
        public static SingleServerConnection Open(ConnectionPoint point, TimeSpan timeout, string userAgent, ConnectionDetails details)
        {
            var target = point.Match<(string Host, int Port, bool Tls)?>(
                binary => (binary.Server, binary.Port, false),
                http => null,
                binarySsl => (binarySsl.Server, binarySsl.Port, true));

            if (target == null)
                return null;

            var (host, port, tls) = target.Value;
            details.ConnectionType = tls ? ConnectionPoint.UriSchemeSecureBinary : ConnectionPoint.UriSchemeBinary;
            details.ServerName = host + ":" + port;

            TcpClient client = null;
            Stream stream;
            var proxy = Ellevo.Connectivity.ProxySettings.GetProxy(new Uri($"http://{host}:{port}/"));

            if (proxy?.Address != null)
            {
                details.Proxy = proxy.Address.ToString();
                stream = ProxyTunnel.ConnectViaProxy(proxy.Address, __readTimeout, host, port,
                    proxy.Credentials as NetworkCredential ?? CredentialCache.DefaultNetworkCredentials, userAgent, details);
            }
            else
            {
                client = new TcpClient { NoDelay = true, ReceiveTimeout = (int)__readTimeout.TotalMilliseconds };
                if (!client.ConnectAsync(host, port).Wait(timeout))
                {
                    client.Dispose();
                    throw new TimeoutException($"Connection to {host}:{port} timed out.");
                }
                details.LocalIp = (client.Client.LocalEndPoint as IPEndPoint)?.Address.ToString();
                stream = client.GetStream();
            }

            if (tls)
            {
                var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
                ssl.AuthenticateAsClient(host);
                stream = ssl;
            }

            details.ConnectEndTime = DateTime.UtcNow;
            return new SingleServerConnection(client, stream, host, port);
        }

        /// <summary>
        /// Sends the login request and waits for its answer; null when the login succeeded, else
        /// the server's error.
        /// </summary>
        public ResponseMessage? Login(string conditions)
        {
            var streamId = IdGenerator.Generate();
            Send(streamId, LoginService, LoginRequest, string.Empty, conditions, default);

            while (true)
            {
                var message = ServerMessageCodec.ReadResponse(_stream, _readBuffer, 0);
                if (message.StreamId != streamId)
                    continue;

                if (message.ResponseCode.IsError)
                    return message;

                if (message.Payload is BinaryPayload row && row.Rows > 0)
                {
                    MessageOfTheDay = row.Columns > 0 ? row.Data[0].ToStringValue() : null;
                    PasswordExpired = row.Columns > 1 && row.Data[1].ToBoolean() == true;
                }

                return null;
            }
        }

        /// <summary>
        /// Reads responses until the link fails, the server ends the session or this is disposed.
        /// Stream 0 carries broadcast messages.
        /// </summary>
        public void Run(AsyncServerConnectionInstance instance, int session, Action<string> onBroadcast)
        {
            try
            {
                while (!_disposed)
                {
                    var message = ServerMessageCodec.ReadResponse(_stream, _readBuffer, session);

                    if (message.StreamId == 0)
                    {
                        if (message.Payload is BinaryPayload text && text.Data.Length > 0)
                            onBroadcast(text.Data[0].ToStringValue());
                    }
                    else
                    {
                        instance.Dispatch(in message);
                    }

                    if (message.ResponseCode.IsSessionTermination)
                        return;
                }
            }
            catch (Exception ex) when (!_disposed)
            {
                Trace.TraceWarning($"Connection to {Host}:{Port} lost: {ex.Message}");
            }
            catch
            {
                // closed by its owner
            }
        }

        public void Send(int streamId, string serviceName, string requestName, string fields, string conditions, ArraySegment<byte> dataBlock)
        {
            var message = ServerMessageCodec.WriteRequest(streamId, serviceName, requestName, fields, conditions, dataBlock);
            lock (_writeLock)
            {
                _stream.Write(message.Array, message.Offset, message.Count);
                _stream.Flush();
            }
        }

        public void SendHeartbeat(int id)
            => Send(id, HeartbeatService, HeartbeatRequest, string.Empty, string.Empty, default);

        public void Dispose()
        {
            _disposed = true;
            _stream.Dispose();
            _client?.Dispose();
        }
    }
}
