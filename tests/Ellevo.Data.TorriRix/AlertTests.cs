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
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using QuadeRex.Authentication;
using Xunit;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class AlertTests
    {
        // The query service on 127.0.0.1: the alerts it holds, as XML rows; a saved alert is added to them.
        private sealed class AlertService : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly List<string> Alerts = new List<string>();
            public readonly List<string> Posts = new List<string>();

            public AlertService()
            {
                var socket = new TcpListener(IPAddress.Loopback, 0);
                socket.Start();
                Address = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}/";
                socket.Stop();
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
                    if (context.Request.Headers["Authorization"] == null)
                    {
                        context.Response.StatusCode = 401;
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"query\"");
                        context.Response.Close();
                        continue;
                    }
                    var input = context.Request.Headers["Content-Encoding"] == "gzip"
                        ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress)
                        : context.Request.InputStream;
                    var body = new StreamReader(input).ReadToEnd();
                    string answer;
                    lock (Alerts)
                    {
                        if (context.Request.Url.AbsolutePath.StartsWith("/SavePriceAlert"))
                            Posts.Add(body);
                        answer = "<Results><Result>" + string.Concat(Alerts) + "</Result></Results>";
                    }
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose() => _listener.Close();
        }

        private static string Row(params (string Name, string Value)[] fields)
            => "<Row>" + string.Concat(fields.Select(field => $"<Field Name=\"{field.Name}\">{field.Value}</Field>")) + "</Row>";

        private static void WaitUntil(Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!done() && DateTime.UtcNow < until)
                Thread.Sleep(20);
            Assert.True(done(), "timed out");
        }

        [Fact]
        public void AlertListReadsTheServersAlertsAndASavedAlertJoinsIt()
        {
            using var service = new AlertService();
            var id = Guid.NewGuid();
            service.Alerts.Add(Row(("rowguid", id.ToString()), ("DateCreated", "2026-12-01T10:00:00"), ("Symbol", "CLZ6"), ("FID", "close"),
                ("Above", "75.5"), ("AboveBy", "2"), ("AboveByAbsolute", "false"), ("Enabled", "true"), ("frequency", "EveryTime"), ("Message", "Crude up"), ("Sound", "Beep1")));
            // the list as GvIpcMarketConnection.PriceAlerts makes it over its query-service connection
            var list = new PriceAlertsList(new AvalancheConnection(new[] { service.Address }, SecureCredentials.TryMake("user", "secret"), null));

            WaitUntil(() => list.Status == SynchronizationStatus.Stable && list.Items.Any());
            var alert = Assert.Single(list.Items);
            Assert.Equal((id, "CLZ6", "Crude up", AlertFrequency.EveryTime, Sounds.Beep1, true), (alert.Id, alert.Symbol, alert.Notifications.Message, alert.Notifications.Frequency, alert.Notifications.Sound, alert.Notifications.Enabled));
            Assert.Equal(75.5, alert.Above.Value.Match(price => price, field => double.NaN));
            Assert.Equal((2.0, PriceThresholdType.Relative), (alert.Above.Amount.Value, alert.Above.Amount.Type));
            Assert.Null(alert.Below);

            var added = new PriceAlert(Guid.NewGuid(), new DateTime(2026, 12, 2), "NGF7", AlertsFields.DefaultField,
                null, new AlertThreshold(new ValueOrField(3.1), null), new Notifications(true, AlertFrequency.Once, "Gas down", Sounds.None, true, false));
            Assert.Equal(SynchronizationStatus.Stable, list.Save(added).Result);
            Assert.Equal(new[] { "CLZ6", "NGF7" }, list.Items.Select(item => item.Symbol));
            Assert.Contains("NGF7", service.Posts.Single());
            Assert.Contains("3.1", service.Posts.Single());
        }
    }
}
