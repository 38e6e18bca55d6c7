using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ellevo.CrashReporting;
using QuadeRex;
using Xunit;

namespace Storm.Tests.Ellevo
{
    public class CrashReporterTests
    {
        private sealed class Upload
        {
            public string Method;
            public string Path;
            public string Authorization;
            public string Body;
        }

        // A report server on loopback: asks for basic credentials, then takes every report (the folder may hold other programs'
        // reports, which go up in the same upload) and hands on the first of the application's.
        private static Task<Upload> ReceiveReport(HttpListener listener, string app)
        {
            var received = new TaskCompletionSource<Upload>();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; } // the listener is closed
                    var authorization = context.Request.Headers["Authorization"];
                    if (authorization == null)
                    {
                        context.Response.StatusCode = 401;
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"crashreports\"");
                        context.Response.Close();
                        continue;
                    }
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        var upload = new Upload
                        {
                            Method = context.Request.HttpMethod,
                            Path = context.Request.Url.AbsolutePath,
                            Authorization = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring("Basic ".Length))),
                            Body = await reader.ReadToEndAsync(),
                        };
                        context.Response.StatusCode = 200;
                        context.Response.Close();
                        if (System.IO.Path.GetFileName(upload.Path).StartsWith(app + "."))
                            received.TrySetResult(upload);
                    }
                }
            });
            return received.Task;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task QuickReportIsSavedAndUploadedOnceIn30Seconds()
        {
            const string app = "StormCrashReporterTest";
            var port = FreePort();
            var settings = MvEnvironment.GetUserFilePath("CrashReporterSettings.xml");
            var reports = MvEnvironment.GetUserFolderPath("Crash Reports");
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/crashreports/");
                listener.Start();
                new XElement("Settings", new XElement("ServerAddress", $"http://127.0.0.1:{port}/crashreports/")).Save(settings);
                try
                {
                    var received = ReceiveReport(listener, app);
                    var reporter = new CrashReporter(app, false, false) { GVUsernameGetter = () => "alice" };
                    Trace.TraceInformation("loading the chain");

                    reporter.QuickReport(new InvalidOperationException("outer", new ArgumentException("inner")));
                    // a second report within 30 seconds is dropped
                    reporter.QuickReport(new InvalidOperationException("again"));

                    var upload = await received.WaitAsync(TimeSpan.FromSeconds(30));
                    // the report is renamed once the server's answer is read
                    string sent = null;
                    for (var i = 0; i < 100 && !(sent = Directory.GetFiles(reports, app + ".*").Single()).EndsWith(".sent"); i++)
                        await Task.Delay(100);
                    Assert.EndsWith(".quick.report.sent", sent);
                    Assert.Equal("PUT", upload.Method);
                    Assert.Equal("/crashreports/" + Path.GetFileName(sent).Replace(".sent", ""), upload.Path);
                    Assert.StartsWith("crashreport:", upload.Authorization);

                    var report = XElement.Parse(upload.Body);
                    Assert.Equal(File.ReadAllText(sent), upload.Body);
                    Assert.Equal(app, (string)report.Element("ApplicationName"));
                    Assert.Equal("alice", (string)report.Element("LoginCredentials"));
                    Assert.Equal(Environment.UserName, (string)report.Element("UserName"));
                    Assert.Equal(new[] { "ArgumentException", "InvalidOperationException" },
                        report.Element("ExceptionDetails").Elements("Exception").Select(e => (string)e.Attribute("Type")));
                    Assert.Contains("loading the chain", (string)report.Element("Trace"));
                    Assert.Single(Directory.GetFiles(reports, app + ".*"));
                }
                finally
                {
                    File.Delete(settings);
                    foreach (var file in Directory.GetFiles(reports, app + ".*"))
                    {
                        File.Delete(file);
                    }
                }
            }
        }
    }
}
