/*
 * IBrowser implementation that drives login through the system's default browser and a loopback
 * listener. The port is chosen once, in the constructor, and fixed for the instance. Each
 * InvokeAsync starts a fresh LoopbackHttpListener on that port, opens the start URL, and waits up
 * to 300 seconds for the redirect. It then converts the captured query string, a timeout or an
 * error into a BrowserResult. OpenBrowser falls back to platform launch commands when starting the
 * URL directly fails.
 */
using IdentityModel.OidcClient.Browser;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeRex.Authentication.OidcClient
{
    public class SystemBrowser : IBrowser
    {
        /// <summary>
        /// Appended to the redirect URL the listener reports; Authenticator never sets it.
        /// </summary>
        readonly string? _path = null;

        public int Port { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemBrowser"/> class.
        /// </summary>
        /// <param name="ports"> ports to try for listening; if null will listen on a random port.</param>
        /// <param name="path">Optional path name used for constructing the redirect URL.</param>
        public SystemBrowser(int[]? ports = null, string? path = null)
        {
            _path = path;

            if (ports == null)
            {
                // Without a port list, the port is whatever the operating system hands out for
                // port 0.
                Port = GetRandomUnusedPort();
            }
            else
            {
                // One snapshot of active TCP listeners is taken here, so a chosen port is known to
                // be free only at construction time.
                var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                var tcpConnInfoArray = ipGlobalProperties.GetActiveTcpListeners();
                foreach (var port in ports)
                {
                    // Only the port number is compared, so a listener on any local address marks
                    // the port as busy.
                    var inUse = tcpConnInfoArray
                        .Where(val => val.Port == port)
                        .Select(val => val.Port)
                        .Count() > 0;

                    if (inUse == false)
                    {
                        Port = port;
                        break;
                    }
                }

                // Port is still 0 only when every listed port was busy.
                if (Port == default)
                {
                    throw new Exception("Could not listen on any of specified ports");
                }
            }
        }

        /// <summary>
        /// Binding to port 0 makes the operating system choose a free port. The socket is closed
        /// straight away, so only the number is returned.
        /// </summary>
        private int GetRandomUnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken)
        {
            // The listener is started before the browser opens, so the redirect always has
            // somewhere to land. Disposing at the end of the block schedules the listener's stop.
            using (var listener = new LoopbackHttpListener(Port, _path))
            {
                OpenBrowser(options.StartUrl);

                try
                {
                    // The same 300 seconds as the listener's default timeout.
                    var waitTimeoutSeconds = 300;
                    var result = await listener.WaitForCallbackAsync(waitTimeoutSeconds);
                    // Example: a redirect with no query string yields "" and is reported as
                    // UnknownError.
                    if (string.IsNullOrWhiteSpace(result))
                        return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = "Empty response." };

                    return new BrowserResult { Response = result, ResultType = BrowserResultType.Success };
                }
                catch (TaskCanceledException ex)
                {
                    // Cancellation by the listener's timer surfaces as TaskCanceledException and
                    // maps to Timeout. Any other failure maps to UnknownError.
                    return new BrowserResult { ResultType = BrowserResultType.Timeout, Error = ex.Message };
                }
                catch (Exception ex)
                {
                    return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = ex.Message };
                }
            }
        }

        /// <summary>
        /// Returns the started process, or null if none was created. The fallbacks run only when
        /// starting the URL directly throws.
        /// </summary>
        public static Process OpenBrowser(string url)
        {
            try
            {
                var process = Process.Start(url);
                return process;
            }
            catch
            {
                // hack because of this: https://github.com/dotnet/corefx/issues/10361
                if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Example: "a=1&b=2" becomes "a=1^&b=2", so cmd does not split the command at
                    // "&". Carets are doubled first so the carets added afterwards are not doubled
                    // again.
                    url = url.Replace("^", "^^").Replace("&", "^&").Replace("|", "^|").Replace("<", "^<").Replace(">", "^>");
                    var openedProcess = Process.Start(new ProcessStartInfo("cmd", $"/c start {url}") { CreateNoWindow = false });
                    return openedProcess;
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    var openedProcess = Process.Start("xdg-open", url);
                    return openedProcess;
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    var openedProcess = Process.Start("open", url);
                    return openedProcess;
                }
                else
                {
                    // On other platforms the original exception is rethrown unchanged.
                    throw;
                }
            }
        }
    }
}
