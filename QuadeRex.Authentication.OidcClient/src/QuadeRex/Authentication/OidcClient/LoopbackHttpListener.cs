using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeRex.Authentication.OidcClient
{
    public class LoopbackHttpListener : IDisposable
    {
        /// <summary>
        /// 300 seconds.
        /// </summary>
        private const int DefaultTimeout = 5 * 60; // 5 mins (in seconds)

        private HttpListener? httpListener;
        private string? _url;
        private string? _path;
        public string? Url => _url;

        /// <summary>
        /// Completed at most once, since both writers use TrySet and any later attempt is ignored.
        /// </summary>
        private TaskCompletionSource<string?> _source = new TaskCompletionSource<string?>();

        public LoopbackHttpListener(int port, string? path)
        {
            _path = path ?? string.Empty;
            _url = string.Format("http://127.0.0.1:{0}/{1}", port, path);

            httpListener = new HttpListener();
            // The listener prefix always covers the whole port, whatever path is used in _url.
            var prefix = string.Format("http://127.0.0.1:{0}/", port);
            httpListener.Prefixes.Add(prefix);
            httpListener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
            // If the port cannot be bound, Start throws here and the constructor fails.
            httpListener.Start();
            // Not awaited, so the constructor returns while RunListener waits for a request in the
            // background.
            RunListener(httpListener);
        }

        /// <summary>
        /// Handles only the first request; nothing calls GetContextAsync again afterwards.
        /// </summary>
        private async void RunListener(HttpListener listener)
        {
            //Thread.Yield should be called before the task to ensure that the UI thread doesn't stall on GetContextAsync
            await System.Threading.Tasks.Task.Yield();
            // blocks
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // GetContextAsync fails once the listener is stopped, for example by Dispose.
                // _source is then left pending until the timeout cancels it.
                return;
            }

            if (context.Request.HttpMethod == "GET")
            {
                var col = context.Request.QueryString;
                // Keys and values are escaped again, and null keys become empty. Example: "?code=a
                // b&state=x" gives "code=a%20b&state=x".
                string value = String.Join("&", col.Cast<string>().Select(x => Uri.EscapeDataString(x ?? string.Empty) + "=" + Uri.EscapeDataString(col[x] ?? string.Empty)));
                // The result is set before the page is written, so the waiting login continues
                // even if sending the page fails.
                _source.TrySetResult(value);

                using (var response = context.Response)
                {
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "text/html";
                    // On load, the page replaces the URL with the same path minus its query
                    // string, which removes the code from the visible address. After two seconds
                    // it calls window.close.
                    var msg = @"
<html>
	<head>
		<meta http-equiv='Content-Type' content='text/html' />
		<script>
			
			function waitTO()
			{
				var milliseconds = 2 * 1000;
				setTimeout(function(){	console.log('attempting close'); window.close();	}, milliseconds);
			}

			function stripUrlSearchParams(){
				let currURL= window.location.href;
				let afterDomain= currURL.substring(currURL.lastIndexOf('/') + 1);	
				let beforeQueryString= afterDomain.split('?')[0];
				return beforeQueryString;
			}

			function pageloaded(){
				window.history.replaceState({}, '',`/${stripUrlSearchParams()}`);
				waitTO();
			}

		</script>
	</head>
	<body onload= ""pageloaded()"">
	
		You are sucessfully logged in, returning to the app now....
	</body>
</html>";
                    var buffer = Encoding.UTF8.GetBytes(msg);
                    context.Response.ContentLength64 = buffer.Length;
                    var responseOutput = context.Response.OutputStream;
                    await responseOutput.WriteAsync(buffer, 0, buffer.Length);
                    responseOutput.Close();
                }
            }
            else
            {
                // A non-GET request does not complete _source, so the wait then ends only through
                // the timeout.
                context.Response.StatusCode = 405;
            }
        }

        /// <summary>
        /// Returns at once; the stop happens on the thread pool about 500 ms later. Stopping also
        /// makes a still-pending GetContextAsync in RunListener fail and return.
        /// </summary>
        public void Dispose()
        {
             // inelegant hack until Stop() bug fixed:
            //  https://github.com/dotnet/runtime/issues/19583
            Task.Run(async () =>
            {
                await Task.Delay(500);
                httpListener?.Stop();
            });
        }

        /// <summary>
        /// Each call starts its own timer. If the callback has already arrived, the later
        /// TrySetCanceled does nothing. Example: 300 means cancellation after 300,000 ms, and
        /// awaiting a cancelled task throws TaskCanceledException.
        /// </summary>
        public Task<string?> WaitForCallbackAsync(int timeoutInSeconds = DefaultTimeout)
        {
            Task.Run(async () =>
            {
                await Task.Delay(timeoutInSeconds * 1000);
                _source.TrySetCanceled();
            });
            return _source.Task;
        }
    }
}
