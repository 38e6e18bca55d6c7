/*
 * Turns an asynchronous query answer from the data service into an observable result that reports
 * Pending, success or failure along with error text and code. The abstract base asks a subclass
 * hook to read the query each time it needs to know whether the answer has arrived. It caches a
 * successful value, copies the error details and then lets go of the query, so the result can
 * still be read after the query is released. Listeners are attached to the query only while
 * someone subscribes, and the first conclusive answer raises an all-properties change and then
 * disposes. A selector maps one result into another once its source resolves, and extension
 * methods build these wrappers.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Ellevo.Data.TorriRix
{
    public abstract class SynchronizedResultFromAsyncQueryResponse<TResult, TQueryResult>
        : SynchronizedResult<TResult>
    {
        /// <summary>
        /// When true, Dispose also disposes the wrapped query; when false, the caller keeps
        /// ownership of it.
        /// </summary>
        private readonly bool _autoDisposeQuery;
        /// <summary>
        /// A null value means disposed. It is cleared only through Interlocked.Exchange, so only
        /// one Dispose call detaches and releases the query.
        /// </summary>
        private IAsyncQueryResponse<TQueryResult> _query;
        private PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// An explicit status set by a subclass; while it is null, Status is read from the query.
        /// </summary>
        private SynchronizationStatus? _status;
        private string _errorMessage;
        private int? _errorCode;
        /// <summary>
        /// Set only after a successful interpretation, so Result stays available after Dispose has
        /// cleared _query.
        /// </summary>
        private bool _hasResult;
        private TResult _result;

        protected SynchronizedResultFromAsyncQueryResponse(IAsyncQueryResponse<TQueryResult> query, bool autoDisposeQuery = true)
        {
            _query = query ?? throw new ArgumentNullException(nameof(query));
            _autoDisposeQuery = autoDisposeQuery;

            // An answer that is already conclusive (true or false) is captured at once and the
            // query is released, so no handler is ever attached to it.
            if (TryInterpretResult(query).HasValue)
            {
                UpdateErrorState();
                Dispose();
            }
        }

        public bool IsDisposed => (_query == null);

        protected IAsyncQueryResponse<TQueryResult> Query => _query;

        /// <summary>
        /// Because the cached success flag is checked first, a value that loaded successfully is
        /// still returned after disposal; a failed or pending query yields default(TResult).
        /// </summary>
        public TResult Result => (TryInterpretResult(_query) ?? false)
            ? _result
            : default(TResult);

        /// <summary>
        /// The override takes priority, then the status reported by the query, and Pending is the
        /// last fallback.
        /// </summary>
        public SynchronizationStatus Status => (_status
            ?? Helpers.ToSynchronizationStatusSafe(_query)
            ?? SynchronizationStatus.Pending);

        protected SynchronizationStatus? OverrideStatus
        {
            get
            {
                return _status;
            }
            set
            {
                // The resolved Status is read before the field changes, so the notification fires
                // only when the status a caller would see actually changes.
                var currentResolvedValue = this.Status;

                if (!_status.HasValue || value != _status.Value) _status = value;

                if (value != currentResolvedValue) OnPropertyChanged(WithSynchronizationStatusHelpers.StatusPropertyArgs);
            }
        }

        /// <summary>
        /// Swaps the override without raising PropertyChanged and returns the old value, so a
        /// caller can restore it later.
        /// </summary>
        protected SynchronizationStatus? SetOverrideStatusDirect(SynchronizationStatus? status)
        {
            var oldValue = _status;
            _status = status;
            return oldValue;
        }

        public string ErrorMessage
        {
            get
            {
                // A copied message takes priority; otherwise the message is read from the live
                // query.
                return _errorMessage ?? Helpers.ErrorMessageToStringSafe(_query);
            }
            protected set
            {
                // Like OverrideStatus, this compares against the resolved message so a
                // notification is raised only on a visible change.
                var currentResolvedValue = this.ErrorMessage;

                if (!string.Equals(value, _errorMessage)) _errorMessage = value;

                if (!string.Equals(value, currentResolvedValue)) OnPropertyChanged(WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
            }
        }

        public int? ErrorCode
        {
            get
            {
                return _errorCode
                  ?? Helpers.ErrorDescriptionToErrorCode(_query);
            }
            private set
            {
                if (value != _errorCode)
                {
                    _errorCode = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(ErrorCode)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // The query is subscribed only for the first handler and only while it has not
                // reached a terminal state; after that, new handlers are ignored because no
                // further change can arrive.
                var query = _query;
                if (!Helpers.IsTerminalState(query))
                {
                    if (_propertyChanged == null)
                        query.ResponseReceived += OnQueryResponseReceivedDirect;

                    _propertyChanged += value;
                }
            }
            remove
            {
                _propertyChanged -= value;

                // When the last handler is removed, the query subscription is dropped so an idle
                // result does not keep a callback on the query.
                if (_propertyChanged == null)
                {
                    var query = _query;
                    if (query != null) query.ResponseReceived -= OnQueryResponseReceivedDirect;
                }
            }
        }

        /// <summary>
        /// Returns true on success, with the value cached, false on failure and null while pending
        /// or after disposal. Failure is not cached, so each call asks the override again while the
        /// query is still held.
        /// </summary>
        private bool? TryInterpretResult(IAsyncQueryResponse<TQueryResult> query)
        {
            if (_hasResult) return true;

            if (query != null)
            {
                var result = TryInterpretResponseOverride(query, out _result);
                _hasResult = result ?? false;
                // The error text and code are copied as soon as an answer is conclusive, because
                // Dispose will clear the query they are read from.
                if (result.HasValue) UpdateErrorState();
                return result;
            }

            return default(bool?);
        }

        /// <summary>
        /// Subclasses return true with a value on success, false on failure and null while the
        /// answer is still pending.
        /// </summary>
        protected abstract bool? TryInterpretResponseOverride(IAsyncQueryResponse<TQueryResult> query, out TResult result);

        private void UpdateErrorState()
        {
            _status ??= Helpers.ToSynchronizationStatusSafe(_query);
            _errorMessage = Helpers.ErrorMessageToStringSafe(_query);
            _errorCode = Helpers.ErrorDescriptionToErrorCode(_query);
        }

        private void OnQueryResponseReceivedDirect(IAsyncQueryResponse<TQueryResult> sender)
        {
            var query = _query;
            // A callback that arrives after disposal only detaches itself from the sender.
            if (query == null)
            {
                sender.ResponseReceived -= OnQueryResponseReceivedDirect;
            }
            else if (TryInterpretResult(query).HasValue)
            {
                // Listeners are notified before Dispose, because Dispose clears the handler list.
                OnPropertyChanged(QuadeRex.NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
                Dispose();
            }
        }

        private void OnPropertyChanged(PropertyChangedEventArgs args) => _propertyChanged?.Invoke(this, args);

        public void Dispose()
        {
            // Handlers are cleared on every call, but query cleanup runs only for the caller that
            // swaps out a non-null query.
            _propertyChanged = null;

            var query = Interlocked.Exchange(ref _query, null);
            if (query != null)
            {
                query.ResponseReceived -= OnQueryResponseReceivedDirect;

                if (_autoDisposeQuery) query.Dispose();

                GC.SuppressFinalize(this);
            }
        }
    }

    public class SynchronizedResultFromAsyncQueryResponse<TResult>
        : SynchronizedResultFromAsyncQueryResponse<TResult, TResult>
    {
        public SynchronizedResultFromAsyncQueryResponse(IAsyncQueryResponse<TResult> query, bool autoDisposeQuery = true)
            : base(query, autoDisposeQuery)
        {
        }

        /// <summary>
        /// Maps DownloadStatus: Success gives the query's value and true, Unavailable gives false,
        /// and any other status counts as pending.
        /// </summary>
        protected override bool? TryInterpretResponseOverride(IAsyncQueryResponse<TResult> query, out TResult result)
        {
            var status = query.DownloadStatus;

            if (status == DownloadStatus.Success)
            {
                result = (query.GetResult());
                return true;
            }
            else if (status == DownloadStatus.Unavailable)
            {
                result = default(TResult);
                return false;
            }

            result = default(TResult);
            return null;
        }
    }

    public abstract class SynchronizedResultFromAsyncQuery<TResult, TQueryResult>
        : SynchronizedResultFromAsyncQueryResponse<TResult, IEnumerable<TQueryResult>>
    {
        /// <summary>
        /// The query is passed to the base as a response over IEnumerable, and the sealed override
        /// below casts it back to the result type it was built from.
        /// </summary>
        public SynchronizedResultFromAsyncQuery(IAsyncQueryResult<TQueryResult> query, bool autoDisposeQuery = true)
            : base(query, autoDisposeQuery)
        {
        }

        protected abstract bool? TryInterpretResultOverride(IAsyncQueryResult<TQueryResult> query, out TResult result);

        protected sealed override bool? TryInterpretResponseOverride(IAsyncQueryResponse<IEnumerable<TQueryResult>> query, out TResult result)
        {
            return TryInterpretResultOverride((IAsyncQueryResult<TQueryResult>)query, out result);
        }
    }

    public class SynchronizedResultFromAsyncQuery<TResult>
        : SynchronizedResultFromAsyncQuery<IEnumerable<TResult>, TResult>
    {
        public SynchronizedResultFromAsyncQuery(IAsyncQueryResult<TResult> query, bool autoDisposeQuery = true)
            : base(query, autoDisposeQuery)
        {
        }

        protected virtual IEnumerable<TResult> GetResultFromSuccess(IAsyncQueryResult<TResult> query)
        {
            // A successful answer is turned into an array snapshot with ToArray.
            return query.ToArray();
        }

        protected virtual IEnumerable<TResult> GetResultFromError(IAsyncQueryResult<TResult> query)
        {
            // A failed load yields an empty sequence rather than null.
            return QuadeRex.Collections.EmptyEnumerable<TResult>.Instance;
        }

        protected virtual IEnumerable<TResult> GetResultFromLoadingState(IAsyncQueryResult<TResult> query)
        {
            // Returning null while loading lets callers tell "not loaded yet" apart from an empty
            // result.
            return null;
        }

        protected override bool? TryInterpretResultOverride(IAsyncQueryResult<TResult> query, out IEnumerable<TResult> result)
        {
            var status = query.DownloadStatus;

            if (status == DownloadStatus.Success)
            {
                result = GetResultFromSuccess(query);
                return true;
            }
            else if (status == DownloadStatus.Unavailable)
            {
                result = GetResultFromError(query);
                return false;
            }

            result = GetResultFromLoadingState(query);
            return null;
        }
    }

    public sealed class SynchronizedValueResultFromAsyncQuery<T>
        : SynchronizedResultFromAsyncQuery<T?, T>
        where T : struct
    {
        public SynchronizedValueResultFromAsyncQuery(IAsyncQueryResult<T> query)
            : base(query)
        {
        }
        protected override bool? TryInterpretResultOverride(IAsyncQueryResult<T> query, out T? result)
        {
            var status = query.DownloadStatus;

            if (status == DownloadStatus.Success)
            {
                // Success yields the first element through FirstOrNull; in every other status the
                // result is null, and only Unavailable is reported as failure.
                result = query.FirstOrNull();
                return true;
            }
            else
            {
                result = default(T?);
                if (status == DownloadStatus.Unavailable) return false;
            }

            return null;
        }
    }

    public sealed class SynchronizedRefResultFromAsyncQuery<T>
        : SynchronizedResultFromAsyncQuery<T, T>
        where T : class
    {
        public SynchronizedRefResultFromAsyncQuery(IAsyncQueryResult<T> query)
            : base(query)
        {
        }

        protected override bool? TryInterpretResultOverride(IAsyncQueryResult<T> query, out T result)
        {
            var status = query.DownloadStatus;

            if (status == DownloadStatus.Success)
            {
                // FirstOrDefault gives null when the successful answer has no elements.
                result = query.FirstOrDefault();
                return true;
            }
            else
            {
                result = null;
                if (status == DownloadStatus.Unavailable) return false;
            }

            return null;
        }
    }

    /// <summary>
    /// Projects a source result into another type once it leaves Pending. The selector supplies
    /// both the mapped value and its own status and message, while ErrorCode is always read from
    /// the source.
    /// </summary>
    internal sealed class SynchronizedResultSelector<TFrom, TTo>
       : SynchronizedResult<TTo>
    {
        private readonly SynchronizedResult<TFrom> _real;
        private readonly Func<TFrom, (TTo, WithSynchronizationStatus)> _selector;
        private TTo _result;

        public SynchronizedResultSelector(SynchronizedResult<TFrom> real, Func<TFrom, (TTo, WithSynchronizationStatus)> transformer)
        {
            QuadeRex.Diagnostics.ExceptionHelpers.ThrowIfNull(transformer, nameof(transformer));

            _real = real;
            _selector = transformer;

            // Status and message are copied first; a source that has already resolved is mapped at
            // once instead of being subscribed to.
            var status = _real.Status;
            var errorMessage = _real.ErrorMessage;
            Status = status;
            ErrorMessage = errorMessage;

            if (status == SynchronizationStatus.Pending)
            {
                _real.PropertyChanged += OnRealPropertyChanged;
            }
            else
            {
                OnRealResolved();
            }
        }

        public TTo Result => _result;
        public SynchronizationStatus Status { get; private set; }
        public string ErrorMessage { get; private set; }
        public int? ErrorCode => _real.ErrorCode;

        public event PropertyChangedEventHandler PropertyChanged;

        public void Dispose()
        {
            PropertyChanged = null;
            // Disposing the projection also disposes the source result it wraps.
            _real.Dispose();
        }

        private void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only status-related notifications are acted on; other property changes from the
            // source are dropped.
            if (QuadeRex.NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, e, true))
            {
                var isRealResolved = false;

                if (_real.Status != SynchronizationStatus.Pending)
                {
                    // The mapping runs before the event is forwarded, so listeners that read
                    // Status or Result inside the handler already see the mapped values.
                    OnRealResolved();
                    _real.PropertyChanged -= OnRealPropertyChanged;
                    isRealResolved = true;
                }

                PropertyChanged?.Invoke(this, e);

                if (isRealResolved)
                {
                    var handler = PropertyChanged;
                    // A separate Result notification follows once the source has resolved, because
                    // the forwarded event may carry only the status property.
                    if (handler != null) QuadeRex.NotifyPropertyChangedHelpers.Invoke(handler, this, nameof(Result));
                }
            }
        }

        private void OnRealResolved()
        {
            // Only a Synchronized source is passed to the selector. Any other non-pending status
            // becomes UnExpectedError, keeping the source's message or using a default text.
            if (_real.Status == SynchronizationStatus.Synchronized)
            {
                var (result, status) = _selector((_real.Result));
                _result = result;
                Status = status.Status;
                ErrorMessage = status.ErrorMessage;
            }
            else
            {
                var message = _real.ErrorMessage ?? "Failed to load the data.";
                Status = SynchronizationStatus.UnExpectedError;
                ErrorMessage = message;
            }
        }
    }

    public static class SynchronizedResultTransformHelpers
    {
        public static SynchronizedResult<T> ToSynchronizedResult<T>(this IAsyncQueryResponse<T> queryResponse, bool autoDisposeQuery = true)
        {
            return new SynchronizedResultFromAsyncQueryResponse<T>(queryResponse, autoDisposeQuery);
        }

        public static SynchronizedResult<IEnumerable<T>> ToSynchronizedResult<T>(this IAsyncQueryResult<T> queryResponse, bool autoDisposeQuery = true)
        {
            return new SynchronizedResultFromAsyncQuery<T>(queryResponse, autoDisposeQuery);
        }

        /// <summary>
        /// Builds a projection whose selector runs once on the source's final value; see
        /// SynchronizedResultSelector for how status and errors carry over.
        /// </summary>
        public static SynchronizedResult<T> Select<TFrom, T>(this SynchronizedResult<TFrom> queryResponse, Func<TFrom, (T, WithSynchronizationStatus)> selector)
        {
            return new SynchronizedResultSelector<TFrom, T>(queryResponse, selector);
        }
    }
}
