/*
 * Holds the send-and-dispose logic shared by blocking responses. Subclasses supply ExecuteRequest
 * and GetResult and call SendRequest from their constructors, and Refresh repeats the send later.
 * Each send gets a fresh CancellationTokenSource after any earlier one is cancelled, and the
 * source is dropped once the call ends. Dispose cancels a source still in flight and sets an
 * atomic flag that turns further sends into no-ops.
 */
using QuadeRex;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Ellevo.Connectivity.AvalancheClient
{
    internal abstract class AvalancheBlockingResponseBase<TResult> : IAvalancheResponse<TResult>
    {
        protected IAvalancheConnection Connection { get; }
        protected string Command { get; }
        protected RequestFormat Format { get; }
        protected RequestMethod Method { get; }
        protected IEnumerable<QueryParameter> Parameters { get; }
        protected IEnumerable<AvalancheRequestTag> Tags { get; }

        CancellationTokenSource _tokenSource;

        internal AvalancheBlockingResponseBase(IAvalancheConnection connection, string command, IEnumerable<QueryParameter> parameters, RequestFormat format, RequestMethod method, IEnumerable<AvalancheRequestTag> tags)
        {
            this.Connection = connection;
            this.Command = command;
            this.Parameters = parameters;
            this.Format = format;
            this.Method = method;
            this.Tags = tags;
        }

        ~AvalancheBlockingResponseBase()
        {
            // The finalizer path only cancels and releases the token source; it does not set
            // _disposeState.
            Dispose(false);
        }

        /// <summary>
        /// CompareExchange with equal values serves as an atomic read of the dispose flag.
        /// </summary>
        protected bool IsDisposed => Interlocked.CompareExchange(ref _disposeState, 0, 0) != 0;

        public void Refresh()
        {
            SendRequest();
        }

        public abstract TResult GetResult();

        protected void SendRequest()
        {
            // After Dispose, Refresh does nothing and the last result stays in place.
            if (IsDisposed) return;

            // A non-null source here means an earlier send has not finished; it is cancelled and
            // released before a new one starts.
            if (_tokenSource != null)
            {
                _tokenSource.Cancel();
                _tokenSource.Dispose();
            }
            _tokenSource = new CancellationTokenSource();

            try
            {
                ExecuteRequest(_tokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the call quietly and leaves the subclass's success flag false;
                // any other exception reaches the caller.
                return;
            }
            finally
            {
                // Released and cleared in every case, so Dispose finds nothing to cancel once a
                // send has finished.
                _tokenSource.Dispose();
                _tokenSource = null;
            }
        }

        protected abstract void ExecuteRequest(CancellationToken cancellationToken);

        protected virtual void Dispose(bool disposing)
        {
            // Taking the field out first stops a second call from cancelling or disposing the same
            // source again.
            CancellationTokenSource tokenSource = _tokenSource;
            _tokenSource = null;

            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
            }
        }

        private int _disposeState;

        public void Dispose()
        {
            // Only the first call moves the state from 0 to 1 and runs Dispose(true); later calls
            // do nothing.
            if (Interlocked.CompareExchange(ref _disposeState, 1, 0) == 0)
            {
                try
                {
                    Dispose(true);
                }
                finally
                {
                    // Stops the finalizer, which would otherwise call Dispose(false) afterwards.
                    GC.SuppressFinalize(this);
                }
            }
        }
    }
}
