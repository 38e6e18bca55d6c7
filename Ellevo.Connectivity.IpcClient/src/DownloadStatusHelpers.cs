/*
 * Lets callers await an IDownloadStatus until its status leaves Waiting or Synchronizing, either
 * plainly or with a cancellation token added through WithCancellation. The awaiter first reads the
 * live status under a lock. If that status is not yet final, it subscribes to PropertyChanged and
 * runs the stored continuation once a final status is seen or the token fires, whichever comes
 * first. The result is recorded once in _result. An Error result makes GetResult throw the stored
 * exception. Cancellation records an OperationCanceledException, disposes the status object if it
 * is disposable, and then continues.
 */
using QuadeRex;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Ellevo.Connectivity.IpcClient
{
    public static class DownloadStatusHelpers
    {
        /// <summary>
        /// Only Ready and Error count as terminal, so Waiting, Synchronizing and any other status
        /// are treated as still in progress.
        /// </summary>
        public static bool IsTerminalStatus(this DownloadStatus downloadStatus) =>
            downloadStatus == DownloadStatus.Ready || downloadStatus == DownloadStatus.Error;

        /// <summary>
        /// Both statuses must be terminal; for example, Ready paired with Synchronizing gives
        /// false.
        /// </summary>
        public static bool IsTerminalStatus(DownloadStatus downloadStatus1, DownloadStatus downloadStatus2) =>
            (downloadStatus1 == DownloadStatus.Ready || downloadStatus1 == DownloadStatus.Error) &&
            (downloadStatus2 == DownloadStatus.Ready || downloadStatus2 == DownloadStatus.Error);

        // This allows the usage of "await" on an IDownloadStatus object.
        // The same works also for "async" result because the "await" invokes
        // the awaiter to get a continuation and awaits asynchronously, finishing
        // the initial await keyword and allowing the current thread to continue
        // processing after the "await" keyword (until the continuation kicks in).
        // https://docs.microsoft.com/en-us/dotnet/csharp/language-reference/keywords/task-asynchronous-programming-model
        public static DownloadStatusAwaiter GetAwaiter(this IDownloadStatus downloadStatus) => new DownloadStatusAwaiter(downloadStatus);

        /// <summary>
        /// Nothing is awaited here; the token is only captured so that "await
        /// status.WithCancellation(token)" reaches the placeholder's GetAwaiter, which builds an
        /// awaiter that can be cancelled.
        /// </summary>
        public static DownloadStatusWithCancellationPlaceholder WithCancellation(this IDownloadStatus downloadStatus, CancellationToken cancellationToken)
            => new DownloadStatusWithCancellationPlaceholder(downloadStatus, cancellationToken);

        /// <summary>
        /// Each instance is single-use: whichever path first sets _result under _sync wins (a final
        /// status or cancellation), and later paths see HasValue and back off.
        /// </summary>
        public sealed class DownloadStatusAwaiter : INotifyCompletion
        {
            private readonly IDownloadStatus _downloadStatus;
            /// <summary>
            /// Null when the awaiter is built without a token; it is set before registration, so
            /// OnCancelled can attach it to the exception.
            /// </summary>
            private readonly CancellationToken? _cancellationToken;
            private Action _continuation;
            /// <summary>
            /// Stays null until a final status or a cancellation has been recorded.
            /// </summary>
            private DownloadStatus? _result;
            private Exception _exception;
            private IDisposable _tokenRegistration;
            private readonly object _sync = new object();

            public DownloadStatusAwaiter(IDownloadStatus downloadStatus)
            {
                _downloadStatus = downloadStatus ?? throw new ArgumentNullException(nameof(downloadStatus));
            }

            /// <summary>
            /// If the token is already cancelled, OnCancelled runs inside the constructor, so the
            /// awaiter is already complete when await first checks IsCompleted.
            /// </summary>
            public DownloadStatusAwaiter(IDownloadStatus downloadStatus, CancellationToken cancellationToken)
                : this(downloadStatus)
            {
                _cancellationToken = cancellationToken;

                if (!cancellationToken.IsCancellationRequested)
                    _tokenRegistration = cancellationToken.Register(OnCancelled, useSynchronizationContext: true);
                else
                    OnCancelled();
            }

            #region Public interface

            public bool IsCompleted
            {
                // Reading this property can record the result itself, because it polls the live
                // status when nothing has been stored yet.
                get { lock (_sync) return _result.HasValue || TryInterpretDownloadStatus(); }
            }
            public DownloadStatus GetResult()
            {
                // Error covers both a failed download and a cancellation; the stored exception
                // tells the two apart.
                if (_result == DownloadStatus.Error)
                    throw _exception ?? new DownloadStatusErrorException(new InternalErrorMessage("Internal error."));
                // When called before completion, this returns Waiting instead of blocking.
                return _result ?? DownloadStatus.Waiting;
            }

            #endregion

            /// <summary>
            /// Callers hold _sync. For Waiting or Synchronizing it returns false and changes no
            /// state.
            /// </summary>
            private bool TryInterpretDownloadStatus()
            {
                var downloadStatus = _downloadStatus.DownloadStatus;

                if (downloadStatus == DownloadStatus.Waiting || downloadStatus == DownloadStatus.Synchronizing)
                    return false;

                // Write the observed status (but let the error have precedence).
                _result = downloadStatus;
                if (downloadStatus == DownloadStatus.Error)
                {
                    _exception = new DownloadStatusErrorException(
                        _downloadStatus.ErrorDescription ?? new InternalErrorMessage("Unknown error."));
                }

                return true; // Any status besides "Waiting" or "Synchronizing" is some "final" status.
            }

            /// <summary>
            /// Invoked by the token registration or directly from the constructor; the lock makes
            /// it defer to a status that was already recorded.
            /// </summary>
            private void OnCancelled()
            {
                lock (_sync)
                {
                    if (_result.HasValue)
                        return; // The awaiter has already completed and call the continuation...

                    _result = DownloadStatus.Error;
                    _exception = _cancellationToken.HasValue ?
                        (Exception)new OperationCanceledException(_cancellationToken.Value) :
                        (Exception)new OperationCanceledException(); // In case no token passed from "WithCancellation", use a simple exception.
                }

                // Disposal and the continuation run outside the lock, so continuation code never
                // runs while _sync is held.
                try
                {
                    (_downloadStatus as IDisposable)?.Dispose(); // Ensure the download process is disposed at the very end (after sync).
                }
                finally
                {
                    ExecuteContinuation();
                }
            }

            #region INotifyCompletion implementation

            /// <summary>
            /// IsCompleted is checked again after subscribing, to catch a final status that arrived
            /// between the first check and the subscription, since no event would reach this
            /// handler for it.
            /// </summary>
            void INotifyCompletion.OnCompleted(Action continuation)
            {
                if (continuation == null) throw new ArgumentNullException(nameof(continuation));

                if (IsCompleted)
                {
                    continuation();
                    return;
                }

                _continuation = continuation;
                _downloadStatus.PropertyChanged += OnDownloadStatusPropertyChanged;

                if (IsCompleted)
                    ExecuteContinuation();
            }

            private void OnDownloadStatusPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.MatchesWith(nameof(IDownloadStatus.DownloadStatus), true))
                {
                    lock (_sync)
                    {
                        if (_result.HasValue || !TryInterpretDownloadStatus())
                            return;
                    }
                    // Called outside the lock, for the same reason as in OnCancelled.
                    ExecuteContinuation();
                }
            }

            /// <summary>
            /// Interlocked.Exchange makes disposing the registration and invoking the continuation
            /// happen at most once each, even when cancellation and a status change race; the
            /// finally still runs the continuation if disposal or unsubscribing throws.
            /// </summary>
            private void ExecuteContinuation()
            {
                try
                {
                    Interlocked.Exchange(ref _tokenRegistration, null)?.Dispose(); // Less likely to be called than below "-=".
                                                                                   // If called above, ensure at least once call = no more control calls below ("-=") 
                                                                                   // by enclosing into the following "try...finally" block.
                    _downloadStatus.PropertyChanged -= OnDownloadStatusPropertyChanged;
                }
                finally
                {
                    Interlocked.Exchange(ref _continuation, null)?.Invoke();
                }
            }

            #endregion
        }

        /// <summary>
        /// Holds only the status and the token, so that await can find a GetAwaiter that passes the
        /// token on.
        /// </summary>
        public sealed class DownloadStatusWithCancellationPlaceholder
        {
            public IDownloadStatus DownloadStatus { get; }
            public CancellationToken CancellationToken { get; }

            public DownloadStatusWithCancellationPlaceholder(IDownloadStatus downloadStatus, CancellationToken cancellationToken)
            {
                DownloadStatus = downloadStatus;
                CancellationToken = cancellationToken;
            }

            public DownloadStatusAwaiter GetAwaiter() => new DownloadStatusAwaiter(this.DownloadStatus, CancellationToken);
        }
    }
}
