using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Authentication;

namespace Storm.Tests.IpcClient
{
    /// <summary>
    /// The server's side of the binary protocol on 127.0.0.1, driven step by step by a test.
    /// </summary>
    internal sealed class FakeServer : IDisposable
    {
        public const long StreamEnd = 1 << 30;
        public const long Error = 1 << 28;
        public const long Json = 1 << 5;

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly byte[] _buffer = new byte[4096];
        private TcpClient _client;
        private Stream _stream;

        public FakeServer() => _listener.Start();

        public AsyncServerConnection Connect(AuthData authData)
        {
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            var connection = new AsyncServerConnection(new ConnectionPointSet(ConnectionPoint.Binary("127.0.0.1", port)));
            connection.SetAuthData(authData, true);
            return connection;
        }

        /// <summary>Reads the next request frame through the client's own big-endian reader.</summary>
        public (int StreamId, string Service, string Request, string Fields, string Conditions) Read()
        {
            if (_client == null)
            {
                var accept = _listener.AcceptTcpClientAsync();
                if (!accept.Wait(TimeSpan.FromSeconds(10)))
                    throw new TimeoutException("The client did not connect.");
                _client = accept.Result;
                _client.ReceiveTimeout = 10000;
                _stream = _client.GetStream();
            }

            var reader = BigEndianReader.BeginRead(_stream, _buffer, out _);
            var streamId = reader.ReadInt32();
            var service = reader.ReadString(reader.ReadByte(), Encoding.UTF8);
            var request = reader.ReadString(reader.ReadByte(), Encoding.UTF8);
            var fields = reader.ReadString(reader.ReadUInt16(), Encoding.UTF8);
            var conditions = reader.ReadString(reader.ReadUInt16(), Encoding.UTF8);
            reader.ReadRemainingBytes();
            return (streamId, service, request, fields, conditions);
        }

        /// <summary>Reads the login request and accepts it.</summary>
        public string AcceptLogin()
        {
            var login = Read();
            Reply(login.StreamId, StreamEnd, null, Table(1, 2, V(10), S16(""), V(29), V(0)));
            return login.Service + "/" + login.Request + "?" + login.Conditions;
        }

        public void Reply(int streamId, long code, string error, byte[] payload)
        {
            var body = new MemoryStream();
            body.Write(I32(streamId));
            body.Write(I64(code));
            if (error != null)
                body.Write(S16(error));
            body.Write(payload ?? Array.Empty<byte>());
            _stream.Write(I32((int)body.Length + 4));
            _stream.Write(body.ToArray());
        }

        public static byte[] Table(int rows, int columns, params byte[][] values)
        {
            var table = new MemoryStream();
            table.Write(I32(rows));
            table.Write(I32(columns));
            foreach (var value in values)
                table.Write(value);
            return table.ToArray();
        }

        public static byte[] V(byte marker) => new[] { marker };
        public static byte[] I32(int value) => BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
        public static byte[] I64(long value) => BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
        public static byte[] S16(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var result = new byte[bytes.Length + 2];
            result[0] = (byte)(bytes.Length >> 8);
            result[1] = (byte)bytes.Length;
            bytes.CopyTo(result, 2);
            return result;
        }

        public void Dispose()
        {
            _client?.Dispose();
            _listener.Stop();
        }
    }
}
