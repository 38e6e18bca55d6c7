using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.AvalancheClient.FileStore;
using Ellevo.Connectivity.AvalancheClient.Structured;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using Xunit;

namespace Storm.Tests.EllevoConnectivity
{
    public class AvalancheConnectionTests
    {
        // The web service on 127.0.0.1: answers each request with what the test's handler returns.
        private sealed class Peer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly Func<HttpListenerRequest, string, (int Status, string Body)> _handler;
            public readonly List<(string Method, string Url, string ContentType, string Body, string Authorization)> Requests = new();

            public Peer(Func<HttpListenerRequest, string, (int, string)> handler)
            {
                _handler = handler;
                Address = $"http://127.0.0.1:{FreePort()}/";
                _listener.Prefixes.Add(Address);
                _listener.Start();
                Task.Run(Serve);
            }

            public string Address { get; }

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    var input = context.Request.Headers["Content-Encoding"] == "gzip"
                        ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress)
                        : context.Request.InputStream;
                    var body = new StreamReader(input).ReadToEnd();
                    if (context.Request.Headers["Authorization"] == null)
                    {
                        context.Response.StatusCode = 401;
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"query\"");
                        context.Response.Close();
                        continue;
                    }
                    lock (Requests)
                    {
                        Requests.Add((context.Request.HttpMethod, context.Request.Url.PathAndQuery, context.Request.ContentType, body, context.Request.Headers["Authorization"]));
                    }
                    var (status, answer) = _handler(context.Request, body);
                    context.Response.StatusCode = status;
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose() => _listener.Close();
        }

        private static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        // Waits for an asynchronous query's answer.
        private static bool Received<R>(IAsyncQueryResult<R> rows)
        {
            var done = new ManualResetEventSlim();
            rows.ResponseReceived += _ => done.Set();
            return done.Wait(TimeSpan.FromSeconds(20)) || rows.DownloadStatus == DownloadStatus.OK || rows.DownloadStatus == DownloadStatus.Error;
        }

        private static AvalancheConnection Connect(params string[] servers) =>
            new AvalancheConnection(servers, SecureCredentials.TryMake("user", "secret"), null);

        [Fact]
        public void GetRequestCarriesCommandFormatAndParametersAndReadsCsvRows()
        {
            using var peer = new Peer((request, body) => (200, "symbol,name\r\nCLZ6,Crude Oil Dec 26\r\n"));

            var rows = AvalancheQueries.ExactSymbolSearch(Connect(peer.Address)).Blocking
                .Where(x => x.Symbol == "CLZ6")
                .Select(x => new { x.Symbol, x.Name })
                .ToList();

            var sent = Assert.Single(peer.Requests);
            Assert.Equal("GET", sent.Method);
            Assert.Equal("/ExactSymbolSearch/csv?symbol=CLZ6", sent.Url);
            Assert.StartsWith("Basic ", sent.Authorization);
            Assert.Equal(new[] { ("CLZ6", "Crude Oil Dec 26") }, rows.Select(r => (r.Symbol, r.Name)));
        }

        [Fact]
        public void PostRequestSendsParametersInTheBodyAndReadsXmlAndJsonRows()
        {
            using var peer = new Peer((request, body) => request.Url.AbsolutePath.EndsWith("/xml")
                ? (200, "<Results><Result><Row><Field Name=\"symbol\">CLZ6</Field><Field Name=\"name\">Crude</Field></Row></Result></Results>")
                : (200, "{\"result\":[{\"symbol\":\"NGF7\",\"name\":\"Gas\"}]}"));
            var connection = Connect(peer.Address);

            var xmlRows = AvalancheQueries.SavePriceAlert(connection).Blocking
                .Where(x => x.AlertSymbol == "CLZ6")
                .Select(x => x.Symbol)
                .ToList();
            var jsonRows = new AvalancheBlockingRequest<AvalancheKnownFields>(connection, "GetSymbolInformation", RequestFormat.Json, RequestMethod.Get)
                .Select(x => x.Name)
                .ToList();

            var post = peer.Requests[0];
            Assert.Equal("POST", post.Method);
            Assert.Equal("/SavePriceAlert/xml", post.Url);
            Assert.StartsWith("multipart/form-data", post.ContentType);
            Assert.Contains("form-data; name=Symbol", post.Body);
            Assert.Contains("CLZ6", post.Body);
            Assert.Equal(new[] { "CLZ6" }, xmlRows);
            Assert.Equal(new[] { "Gas" }, jsonRows);
        }

        [Fact]
        public void ErrorBodyBecomesTheErrorStatusOfTheQuery()
        {
            using var peer = new Peer((request, body) => (400, "ErrorCode,ErrorMessage\r\n12,Unknown symbol\r\n"));

            var rows = AvalancheQueries.ExactSymbolSearch(Connect(peer.Address))
                .Where(x => x.Symbol == "XXX")
                .Select(x => x.Symbol);

            Assert.True(Received(rows));
            Assert.Equal(DownloadStatus.Error, rows.DownloadStatus);
            var error = Assert.IsType<ServerErrorMessage>(rows.ErrorDescription);
            Assert.Equal((12, "Unknown symbol"), (error.ErrorCode, error.Message));
        }

        [Fact]
        public void UnauthorizedAsksForNewCredentialsAndRetries()
        {
            using var peer = new Peer((request, body) => request.Headers["Authorization"] == "Bearer fresh"
                ? (200, "symbol\r\nCLZ6\r\n")
                : (401, ""));
            var asked = 0;
            var connection = new AvalancheConnection(new[] { peer.Address }, new BearerToken("stale"),
                () => { asked++; return Task.FromResult<AuthData>(new BearerToken("fresh")); });

            var rows = AvalancheQueries.ExactSymbolSearch(connection)
                .Where(x => x.Symbol == "CLZ6")
                .Select(x => x.Symbol);
            Assert.True(Received(rows));
            Assert.Equal(1, asked);
            Assert.Equal(new[] { "CLZ6" }, rows.GetResult());
        }

        [Fact]
        public void FailsOverToTheSecondBaseAddress()
        {
            using var peer = new Peer((request, body) => (200, "symbol\r\nCLZ6\r\n"));
            var deadServer = $"http://127.0.0.1:{FreePort()}/";

            var rows = AvalancheQueries.ExactSymbolSearch(Connect(deadServer, peer.Address)).Blocking
                .Where(x => x.Symbol == "CLZ6")
                .Select(x => x.Symbol)
                .ToList();

            Assert.Equal(new[] { "CLZ6" }, rows);
        }

        [Fact]
        public void BlockingRequestWithABodySendsTheBodyOnce()
        {
            using var peer = new Peer((request, body) => (200, "symbol\r\nCL.F27\r\n"));

            var rows = AvalancheQueries.UploadSymbolProperties(Connect(peer.Address))
                .Where(x => x.Symbol == "CL.F27")
                .WithBody("NAME,VALUE\r\nColor,Red\r\n")
                .Blocking
                .Select(x => x.Symbol)
                .ToList();

            var sent = Assert.Single(peer.Requests);
            Assert.Equal(("POST", "text/csv; charset=utf-8", "NAME,VALUE\r\nColor,Red\r\n"), (sent.Method, sent.ContentType, sent.Body));
            Assert.Equal(new[] { "CL.F27" }, rows);
        }

        [Fact]
        public void BlockingRequestWithABodyKeepsTheMethodItWasMadeWith()
        {
            using var peer = new Peer((request, body) => (200, "[\"CL\"]"));

            using var favorites = AvalancheQueries.GetCurveBuilderFavorites(Connect(peer.Address)).Blocking.Select();

            Assert.Equal(("GET", "[\"CL\"]"), (Assert.Single(peer.Requests).Method, favorites.GetResult()));
        }

        [Fact]
        public void JsonRowsReadANullValueAndStepOverANestedObject()
        {
            using var peer = new Peer((request, body) => (200, "{\"result\":[{\"symbol\":\"NGF7\",\"name\":null,\"exchange\":{\"name\":\"NYMEX\"}}]}"));

            var rows = new AvalancheBlockingRequest<AvalancheKnownFields>(Connect(peer.Address), "GetSymbolInformation", RequestFormat.Json, RequestMethod.Get)
                .Select(x => new { x.Symbol, x.Name })
                .ToList();

            Assert.Equal(new[] { ("NGF7", (string)null) }, rows.Select(r => (r.Symbol, r.Name)));
        }

        [Fact]
        public void ExpiredTokenIsRefreshedWhenTheOnlyConnectionSlotIsTaken()
        {
            using var peer = new Peer((request, body) => request.Headers["Authorization"] == "Bearer fresh"
                ? (200, "symbol\r\nCLZ6\r\n")
                : (401, ""));
            var connection = new AvalancheConnection(new[] { peer.Address }, new BearerToken("stale"),
                () => Task.FromResult<AuthData>(new BearerToken("fresh")), 2, null, new AsyncSemaphore(1));

            var rows = AvalancheQueries.ExactSymbolSearch(connection)
                .Where(x => x.Symbol == "CLZ6")
                .Select(x => x.Symbol);

            Assert.True(Received(rows));
            Assert.Equal(new[] { "CLZ6" }, rows.GetResult());
        }

        [Fact]
        public async Task FileStoreRefreshesAnExpiredTokenWhenTheOnlyConnectionSlotIsTaken()
        {
            using var peer = new Peer((request, body) => request.Headers["Authorization"] == "Bearer fresh"
                ? (200, "<Results><Result><Row><Field Name=\"errorCode\">0</Field></Row></Result></Results>")
                : (401, ""));
            using var service = new FileStoreService(new AvalancheStructuredClientConnector(peer.Address, null, new AsyncSemaphore(1)), new BearerToken("stale"))
            {
                RefreshCredentials = () => Task.FromResult<AuthData>(new BearerToken("fresh"))
            };

            var revisions = service.ListRevisionsAsync("Workbooks", "Book1.xlsx");

            Assert.Same(revisions, await Task.WhenAny(revisions, Task.Delay(TimeSpan.FromSeconds(20))));
            Assert.Empty(await revisions);
        }

        [Fact]
        public async Task FileStoreListsRevisionsThroughAConnectorMadeWithoutASemaphore()
        {
            using var peer = new Peer((request, body) => (200, "<Results><Result><Row><Field Name=\"errorCode\">0</Field></Row></Result></Results>"));
            using var service = new FileStoreService(new AvalancheStructuredClientConnector(new[] { peer.Address }), new BearerToken("token"));

            Assert.Empty(await service.ListRevisionsAsync("Workbooks", "Book1.xlsx"));
        }
    }
}
