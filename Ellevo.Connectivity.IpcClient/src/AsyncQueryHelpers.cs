/*
 * Lets code await an IAsyncQueryResponse directly, optionally with a CancellationToken, and holds
 * small field-name helpers. The GetAwaiter and WithCancellation extensions each create a fresh
 * AsyncQueryAwaiter. The awaiter judges completion from cancellation first and then from the
 * response's DownloadStatus, either right away or when ResponseReceived fires. Once its state is
 * set it unhooks the token registration and the event handler, and GetResult either returns the
 * response's result or throws the staged exception.
 */
using QuadeRex.Strings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Ellevo.Connectivity.IpcClient
{
    public static class AsyncQueryHelpers
    {
        public const string GvPrefix = "gv.";

        public class AsyncQueryAwaiter<TResult> : INotifyCompletion
        {
            readonly IAsyncQueryResponse<TResult> _asyncQuery;
            readonly CancellationToken? _cancellationToken;

            Action _continuation;
            /// <summary>
            /// Null while pending, true on success, and false when the query failed or was
            /// cancelled; in the false case _exception holds the reason.
            /// </summary>
            bool? _isCompleted;
            Exception _exception;
            IDisposable _tokenRegistration;

            public AsyncQueryAwaiter(IAsyncQueryResponse<TResult> asyncQuery)
            {
                _asyncQuery = asyncQuery ?? throw new NullReferenceException(nameof(asyncQuery));
            }

            public AsyncQueryAwaiter(IAsyncQueryResponse<TResult> asyncQuery, CancellationToken cancellationToken)
                : this(asyncQuery)
            {
                _cancellationToken = cancellationToken;
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Registers only while the token is not yet cancelled; an already-cancelled
                    // token is caught by CheckCancelledStatus on the first IsCompleted read. The
                    // callback is posted to the captured synchronization context.
                    _tokenRegistration = cancellationToken.Register(OnCancelled, useSynchronizationContext: true);
                }
            }

            /// <summary>
            /// Reading this can set the completion state as a side effect, so the first read may
            /// finish the awaiter and release the token registration.
            /// </summary>
            public Boolean IsCompleted => _isCompleted ?? CheckCompletion();

            public TResult GetResult()
            {
                if (_isCompleted == true)
                {
                    return _asyncQuery.GetResult();
                }
                if (_isCompleted == false)
                {
                    throw GetStagedException();
                }
                // NOTE: to avoid ThrowInvalidOperationException calls here.
                return default;
            }

            void INotifyCompletion.OnCompleted(Action continuation)
            {
                if (continuation == null)
                {
                    throw new ArgumentNullException(nameof(continuation));
                }

                // If the response is already done, the continuation runs synchronously here.
                // Otherwise it is stored and the awaiter subscribes, and OnResponseReceived or
                // OnCancelled later resumes it.
                if (IsCompleted)
                {
                    continuation();
                }
                else
                {
                    _continuation = continuation;
                    _asyncQuery.ResponseReceived += OnResponseReceived;
                }
            }

            private void OnResponseReceived(IAsyncQueryResponse<TResult> asyncQueryResult)
            {
                // Events that arrive after completion, such as after cancellation, are ignored. An
                // event that leaves the download still in progress simply waits for the next one.
                if (_isCompleted != null)
                {
                    return;
                }
                if (CheckCompletion())
                {
                    _continuation?.Invoke();
                }
            }

            private void OnCancelled()
            {
                if (_isCompleted != null)
                {
                    return;
                }
                try
                {
                    SetCompletionState(new OperationCanceledException(_cancellationToken.Value));
                    _asyncQuery.Dispose();
                }
                finally
                {
                    // Runs in finally so the awaiting code resumes even if Dispose throws;
                    // GetResult then throws the OperationCanceledException staged above.
                    _continuation?.Invoke();
                }
            }

            protected virtual void OnCompleted()
            {
                Interlocked.Exchange(ref _tokenRegistration, null)?.Dispose();
                _asyncQuery.ResponseReceived -= OnResponseReceived;
            }

            protected virtual bool CheckCompletion()
            {
                // NOTE: always checking the cancellation status first.
                return CheckCancelledStatus() || CheckDownloadStatus();
            }

            protected bool CheckCancelledStatus()
            {
                if (_cancellationToken?.IsCancellationRequested == true)
                {
                    SetCompletionState(new OperationCanceledException(_cancellationToken.Value));
                    return true;
                }
                return false;
            }

            protected bool CheckDownloadStatus()
            {
                switch (_asyncQuery.DownloadStatus)
                {
                    // None counts as a finished download. Error wraps the response's error
                    // description, or an InternalErrorMessage when there is none. Any other status
                    // leaves the awaiter pending.
                    case DownloadStatus.None:
                        SetCompletionState(null);
                        return true;
                    case DownloadStatus.Error:
                        SetCompletionState(new AsyncQueryException(_asyncQuery.ErrorDescription ?? new InternalErrorMessage()));
                        return true;
                }
                return false;
            }

            void SetCompletionState(Exception exception)
            {
                if (_isCompleted != null)
                {
                    // The pending-to-done transition may happen only once; callers check for null
                    // first so they return quietly instead of reaching this throw.
                    throw new InvalidOperationException("Completion state can only be set once.");
                }
                _isCompleted = exception == null;
                _exception = exception;

                OnCompleted();
            }

            protected Exception GetStagedException()
            {
                // Creates a generic internal-error exception if none was staged and keeps it, so
                // repeated calls throw the same instance.
                return _exception ?? (_exception = new AsyncQueryException());
            }
        }

        /// <summary>
        /// Lets await response.WithCancellation(token) compile; the struct only carries the pair
        /// until GetAwaiter builds the cancellable awaiter.
        /// </summary>
        public readonly struct CancellableAsyncQueryResultStub<TResult>
        {
            public IAsyncQueryResponse<TResult> AsyncQuery { get; }
            public CancellationToken CancellationToken { get; }

            public CancellableAsyncQueryResultStub(IAsyncQueryResponse<TResult> asyncQuery, CancellationToken cancellationToken)
            {
                AsyncQuery = asyncQuery ?? throw new ArgumentNullException(nameof(asyncQuery));
                CancellationToken = cancellationToken;
            }

            public AsyncQueryAwaiter<TResult> GetAwaiter()
            {
                return new AsyncQueryAwaiter<TResult>(AsyncQuery, CancellationToken);
            }
        }

        public static AsyncQueryAwaiter<TResult> GetAwaiter<TResult>(this IAsyncQueryResponse<TResult> asyncQuery)
        {
            return new AsyncQueryAwaiter<TResult>(asyncQuery);
        }

        public static CancellableAsyncQueryResultStub<TResult> WithCancellation<TResult>(this IAsyncQueryResponse<TResult> asyncQuery, CancellationToken cancellationToken)
        {
            return new CancellableAsyncQueryResultStub<TResult>(asyncQuery, cancellationToken);
        }

        /// <summary>
        /// Computed once when the type initializes: the known field name without its gv. prefix,
        /// taken through the shared string cache.
        /// </summary>
        public static string TradeDateTimeUtcFid { get; } = SharedStringCache.Instance.Get(StripGvPrefix(KnownFieldsMap.GetFieldName(nameof(KnownFields.TradeDateTimeUtc))));
        public static string DisplayDateTimeFid { get; } = SharedStringCache.Instance.Get(StripGvPrefix(KnownFieldsMap.GetFieldName(nameof(KnownFields.DisplayDateTime))));

        /// <summary>
        /// Lazily yields the key first, when one is given, and then each field name in order. For
        /// key "k" and fields f1, f2 it yields k, f1, f2, with no de-duplication.
        /// </summary>
        public static IEnumerable<string> GetQueryFields(IEnumerable<CustomField> fields, string key)
        {
            if (!string.IsNullOrEmpty(key))
            {
                yield return key;
            }
            foreach (var field in fields)
            {
                yield return field.Name;
            }
        }

        /// <summary>
        /// Removes the prefix only at the start, so "gv.Price" becomes "Price". Other strings and
        /// null come back unchanged.
        /// </summary>
        public static string StripGvPrefix(string s)
        {
            if (s?.StartsWith(GvPrefix) == true)
            {
                return s.Substring(GvPrefix.Length);
            }
            return s;
        }
    }
}
