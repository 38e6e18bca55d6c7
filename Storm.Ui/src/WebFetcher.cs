/*
 * Base for barriers that fetch over HTTP: it builds a WebClient with a per-server proxy, retries
 * by re-running Start after a delay, and records disposal so a subclass's Start can return early.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using Ellevo.Data;

namespace Storm.Ui
{
    internal abstract class WebFetcher<S, R> : GenericBarrier<S, R>
    {
        private Func<string, Task<IWebProxy>> _getProxy;
        protected bool _isDisposed;

        public WebFetcher(Func<string, Task<IWebProxy>> getProxy)
        {
            _getProxy = getProxy;
        }

        /// <summary>
        /// Must be called where a SynchronizationContext is current, since
        /// FromCurrentSynchronizationContext throws otherwise; if the proxy task faults, reading
        /// Result rethrows, so the returned task faults and callers see IsFaulted.
        /// </summary>
        protected Task<WebClient> GetWebClient(string server)
        {
            return _getProxy.Invoke(server)
                .ContinueWith(x =>
            {
                var client = new WebClient();
                if (x.Result != null)
                {
                    client.Proxy = x.Result;
                }

                return client;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        protected void HandleError(Exception e)
        {
            // Retry in 10 seconds
            Delay(10000)
                .ContinueWith(x => Start(), TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static Task Delay(double milliseconds)
        {
            var tcs = new TaskCompletionSource<bool>();
            // AutoReset false makes the timer fire once; Elapsed runs on a pool thread, and the
            // continuation in HandleError moves back to the captured context.
            var timer = new Timer();
            timer.Elapsed += (obj, args) =>
            {
                tcs.TrySetResult(true);
            };

            timer.Interval = milliseconds;
            timer.AutoReset = false;
            timer.Start();
            return tcs.Task;
        }

        public override void Dispose()
        {
            base.Dispose();
            _isDisposed = true;
        }
    }
}
