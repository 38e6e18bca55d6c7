/*
 * Base for asynchronous server responses that track download status and error, and report changes
 * to listeners. The constructor captures the current synchronization context and starts in
 * ConnectionLost. Each BeginRequest (from a derived constructor or from Refresh) posts work to
 * that context. The posted work cancels any earlier request, creates a fresh token and starts
 * SendRequestAsync. SendRequestAsync marks the download InProgress, awaits the derived
 * ExecuteRequest, and maps success or each kind of failure to a status and error. HandleResponse
 * then stores these silently and raises one all-properties change followed by ResponseReceived.
 * Dispose runs once, guarded by an interlocked flag; it cancels the pending request and drops
 * every subscriber.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using QuadeRex;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    [PublicAPI]
    internal abstract class AvalancheResponseBase<TResult>
        : IAsyncQueryResponse<TResult>
        , IDownloadStatus
        , INotifyPropertyChanged
        , IRefreshableQueryResponse
        , IDisposable
        , IAvalancheResponse<TResult>
    {
        private DownloadStatus _status;
        [CanBeNull]
        private ErrorMessage? _errorDescription;
        private CancellationTokenSource? _tokenSource;
        /// <summary>
        /// 0 while live, 1 once Dispose has run; read and written only through Interlocked.
        /// </summary>
        private int _disposeState;

        protected IAvalancheConnection Connection { get; }
        protected string Command { get; }
        protected RequestFormat Format { get; }
        protected RequestMethod Method { get; }
        /// <summary>
        /// Captured at construction; BeginRequest posts request starts to it.
        /// </summary>
        protected SynchronizationContext Context { get; }
        protected IEnumerable<QueryParameter> Parameters { get; }
        protected IEnumerable<AvalancheRequestTag> Tags { get; }

        protected AvalancheResponseBase(
            IAvalancheConnection connection,
            string command,
            IEnumerable<QueryParameter> parameters,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<AvalancheRequestTag> tags)
        {
            Connection = connection;
            Command = command;
            Format = format;
            Method = method;
            Parameters = parameters;
            Tags = tags;

            Context = SynchronizationContext.Current;

            // Stays ConnectionLost until the first posted request sets InProgress.
            _status = DownloadStatus.ConnectionLost;
            _errorDescription = null;
        }

        ~AvalancheResponseBase()
        {
            Dispose(false);
        }

        #region IDownloadStatus

        /// <inheritdoc />
        public DownloadStatus DownloadStatus
        {
            get
            {
                return _status;
            }
            protected set
            {
                if (value != _status)
                {
                    _status = value;

                    PropertyChanged?.Invoke(this, nameof(DownloadStatus));
                }
            }
        }

        /// <inheritdoc />
        [CanBeNull]
        public ErrorMessage? ErrorDescription
        {
            get
            {
                return _errorDescription;
            }
            protected set
            {
                if (value != _errorDescription)
                {
                    _errorDescription = value;

                    PropertyChanged?.Invoke(this, nameof(ErrorDescription));
                }
            }
        }
        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;

        #region IAsyncQueryResponse<TResult> Implementation
        /// <summary>
        /// Event that is triggered when the query result has been received.
        /// May be triggered more than once in case of <see cref="AvalancheResponseBase{TResult}.Refresh"/>.
        /// </summary>
        public event AsyncQueryResponseReceived<TResult>? ResponseReceived;
        #endregion

        public void Refresh()
        {
            BeginRequest();
        }

        /// <summary>
        /// A CompareExchange of 0 with 0 reads the flag atomically without changing it.
        /// </summary>
        protected bool IsDisposed => Interlocked.CompareExchange(ref _disposeState, 0, 0) != 0;

        [SuppressMessage("Major Code Smell", "S3168:\"async\" methods should not return \"void\"", Justification = "Exception is handled from within")]
        protected void BeginRequest()
        {
            // Checked here to avoid posting, and again inside the callback, because Dispose can
            // run between posting and execution.
            if (IsDisposed)
            {
                return;
            }

            SynchronizationHelpers.SafePost(
                                            Context,
                                            _ =>
                                            {
                                                if (IsDisposed)
                                                {
                                                    return;
                                                }

                                                // Cancelling the previous token makes its
                                                // SendRequestAsync exit silently, so only the newest
                                                // request's outcome is handled. For example, two
                                                // quick Refresh calls leave just the second to
                                                // report.
                                                if (_tokenSource != null)
                                                {
                                                    _tokenSource.Cancel();
                                                    _tokenSource.Dispose();
                                                }

                                                _tokenSource = new();

                                                // Fire-and-forget; SendRequestAsync catches its own
                                                // exceptions.
                                                SendRequestAsync(_tokenSource.Token);
                                                return;
                                            },
                                            null);
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types")]
        [SuppressMessage("Major Code Smell", "S3168:\"async\" methods should not return \"void\"", Justification = "Expected to be called and forgotten")]
        protected virtual async void SendRequestAsync(CancellationToken cancellationToken)
        {
            // Passing no error clears any error left from a previous attempt along with the status
            // change.
            SetStatus(DownloadStatus.InProgress);

            TResult? result;
            DownloadStatus status;
            ErrorMessage? errorDescription;

            try
            {
                // There is no ConfigureAwait(false), so the continuation resumes on the
                // synchronization context current when this method started.
                result = await ExecuteRequest(cancellationToken);

                // A request that completed after being superseded or disposed is discarded through
                // the cancellation branch below.
                cancellationToken.ThrowIfCancellationRequested();

                status = DownloadStatus.Idle;
                errorDescription = null;
            }
            catch (OperationCanceledException)
            {
                // The token was cancelled by a newer request or by Dispose, which now owns the
                // status, so nothing is reported.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // A cancellation not caused by this token is reported as a lost connection.
                // HandleResponse is not called, so ResponseReceived is not raised.
                SetStatus(DownloadStatus.ConnectionLost);
                return;
            }
            catch (AvalancheException ex)
            {
                // AvalancheException carries the server's ErrorMessage. Any other exception is
                // wrapped in an InternalErrorMessage.
                result = default;
                status = DownloadStatus.Error;
                errorDescription = ex.ErrorMessage;
            }
            catch (Exception ex)
            {
                result = default;
                status = DownloadStatus.Error;
                errorDescription = new InternalErrorMessage(ex);
            }

            HandleResponse(result, status, errorDescription);
        }

        protected virtual void HandleResponse(
            [MaybeNull]
            TResult result,
            DownloadStatus status,
            [CanBeNull] ErrorMessage? errorDescription)
        {
            // Fields are set without notifications so that listeners get a single all-properties
            // change instead of separate status and error events.
            SetStatusDirect(status, errorDescription);
            RaisePropertyChanged();

            RaiseResponseReceived();
        }

        /// <summary>
        /// If the status changes and the error also changes, one all-properties event is raised; if
        /// only the status changes, a DownloadStatus event is raised. If the status is unchanged,
        /// the ErrorDescription setter raises an event only when the error differs. For example,
        /// going from Error with a message to InProgress with none raises all properties.
        /// </summary>
        protected void SetStatus(DownloadStatus status, ErrorMessage? errorDescription = null)
        {
            if (status != _status)
            {
                _status = status;

                if (errorDescription != _errorDescription)
                {
                    _errorDescription = errorDescription;

                    PropertyChanged?.RaiseAllPropertiesChanged(this);
                }
                else
                {
                    PropertyChanged?.Invoke(this, nameof(DownloadStatus));
                }
            }
            else
            {
                ErrorDescription = errorDescription;
            }
        }

        // Avoid raising notifications
        protected void SetStatusDirect(DownloadStatus status, ErrorMessage? errorDescription = null)
        {
            _status = status;
            _errorDescription = errorDescription;
        }

        protected virtual void RaiseResponseReceived()
        {
            ResponseReceived?.Invoke(this);
        }

        protected void RaisePropertyChanged(PropertyChangedEventArgs? args = null)
        {
            // Null arguments mean "all properties changed".
            PropertyChanged?.Invoke(this, args ?? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        #region IDisposable Implementation
        protected abstract Task<TResult> ExecuteRequest(CancellationToken cancellationToken);

        [SuppressMessage("Major Code Smell", "S1133:Deprecated code should be removed", Justification = "Need to do cleanup properly")]
        [SuppressMessage("ReSharper", "AbstractMethodWithUnusedParameter")]
        protected virtual void Dispose(bool disposing)
        {
            // Cancelling makes a pending SendRequestAsync return through its cancellation branch
            // without touching status or events.
            if (_tokenSource != null)
            {
                _tokenSource.Cancel();
                _tokenSource.Dispose();
            }

            PropertyChanged = null;
            ResponseReceived = null;
        }

        public void Dispose()
        {
            // Only the first caller switches the flag from 0 to 1, so Dispose(true) runs at most
            // once through this method.
            if (Interlocked.CompareExchange(ref _disposeState, 1, 0) == 0)
            {
                try
                {
                    Dispose(true);
                }
                finally
                {
                    // In finally, so the finalizer is suppressed even if Dispose(true) throws.
                    GC.SuppressFinalize(this);
                }
            }
        }

        public abstract TResult GetResult();

        #endregion
    }
}
