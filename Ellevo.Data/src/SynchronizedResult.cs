/*
 * Provides null-tolerant status predicates, filters and aggregation over objects that report a
 * Stable, Synchronizing or Error state, plus ways to wait for such objects to settle. Static
 * snapshots (StaticSyncStatus and the three shared singletons) never raise change events.
 * AggregatedLiveSyncStatus and SynchronizationStatusSource subscribe to other providers'
 * PropertyChanged and re-raise when their own derived values change. Waiting works through
 * TaskCompletionSource-based WaitAsync methods or through the custom awaiters from GetAwaiter,
 * which recheck the status on every notification and resume once it is Stable, Error or the token
 * is cancelled. WithCancellation attaches a token in a wrapper that GetAwaiter unwraps again, and
 * StaticSynchronizedResult holds a fixed, already-settled result.
 */
using QuadeRex;
using QuadeRex.Diagnostics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Ellevo.Data
{
    /// <summary>
    /// Besides the extension methods, this class holds shared state: three immutable status
    /// singletons and cached PropertyChangedEventArgs instances that every notifier here reuses.
    /// </summary>
    public static class WithSynchronizationStatusHelpers
    {
        public static bool IsError(this WithSynchronizationStatus status)
        {
            // A null provider yields false rather than throwing, so these predicates can be called
            // on providers that may be missing.
            if (status == null) return false;
            return status.Status == SynchronizationStatus.Error;
        }

        public static bool IsStable(this WithSynchronizationStatus status)
        {
            if (status == null) return false;
            return status.Status == SynchronizationStatus.Stable;
        }

        public static bool IsSynchronizing(this WithSynchronizationStatus status)
        {
            if (status == null) return false;
            return status.Status == SynchronizationStatus.Synchronizing;
        }

        public static bool HasErrorMessage(this WithSynchronizationStatus status)
        {
            // A null provider and an empty message both count as having no message.
            return !string.IsNullOrEmpty(status?.ErrorMessage);
        }

        public static bool IsStableOrError(this WithSynchronizationStatus status)
        {
            // A null provider propagates as an empty Nullable, so it counts as neither Stable nor
            // Error.
            var s = status?.Status;
            return s.HasValue && (s.Value == SynchronizationStatus.Stable || s.Value == SynchronizationStatus.Error);
        }

        /// <summary>
        /// Lazy iterator, so each item's Status is read only when the sequence is enumerated. A
        /// null collection yields nothing, and null items are skipped because item?.Status is null
        /// and never equals a status value.
        /// </summary>
        public static IEnumerable<T> AllWithStatus<T>(this IEnumerable<T> collection, SynchronizationStatus status)
            where T : WithSynchronizationStatus
        {
            if (collection != null)
            {
                foreach (T item in collection)
                {
                    if (item?.Status == status)
                        yield return item;
                }
            }
        }

        public static IEnumerable<T> AllStable<T>(this IEnumerable<T> collection)
            where T : WithSynchronizationStatus
        {
            return collection.AllWithStatus(SynchronizationStatus.Stable);
        }

        public static IEnumerable<T> AllSynchronizing<T>(this IEnumerable<T> collection)
            where T : WithSynchronizationStatus
        {
            return collection.AllWithStatus(SynchronizationStatus.Synchronizing);
        }

        public static IEnumerable<T> AllError<T>(this IEnumerable<T> collection)
            where T : WithSynchronizationStatus
        {
            return collection.AllWithStatus(SynchronizationStatus.Error);
        }

        /// <summary>
        /// Precedence is Error over Synchronizing over Stable. For example, (Stable, Synchronizing)
        /// gives Synchronizing, and (Synchronizing, Error) gives Error. Any value other than Error
        /// or Synchronizing falls through to Stable.
        /// </summary>
        public static SynchronizationStatus GetAggregatedStatus(this SynchronizationStatus s1, SynchronizationStatus s2)
        {
            if (s1 == SynchronizationStatus.Error || s2 == SynchronizationStatus.Error) return SynchronizationStatus.Error;
            if (s1 == SynchronizationStatus.Synchronizing || s2 == SynchronizationStatus.Synchronizing) return SynchronizationStatus.Synchronizing;
            return SynchronizationStatus.Stable;
        }

        /// <summary>
        /// Same precedence as the two-argument overload, extended to three inputs.
        /// </summary>
        public static SynchronizationStatus GetAggregatedStatus(SynchronizationStatus s1, SynchronizationStatus s2, SynchronizationStatus s3)
        {
            if (s1 == SynchronizationStatus.Error || s2 == SynchronizationStatus.Error || s3 == SynchronizationStatus.Error) return SynchronizationStatus.Error;
            if (s1 == SynchronizationStatus.Synchronizing || s2 == SynchronizationStatus.Synchronizing || s3 == SynchronizationStatus.Synchronizing) return SynchronizationStatus.Synchronizing;
            return SynchronizationStatus.Stable;
        }

        /// <summary>
        /// Same precedence as the two-argument overload, extended to four inputs.
        /// </summary>
        public static SynchronizationStatus GetAggregatedStatus(SynchronizationStatus s1, SynchronizationStatus s2, SynchronizationStatus s3, SynchronizationStatus s4)
        {
            if (s1 == SynchronizationStatus.Error || s2 == SynchronizationStatus.Error || s3 == SynchronizationStatus.Error || s4 == SynchronizationStatus.Error) return SynchronizationStatus.Error;
            if (s1 == SynchronizationStatus.Synchronizing || s2 == SynchronizationStatus.Synchronizing || s3 == SynchronizationStatus.Synchronizing || s4 == SynchronizationStatus.Synchronizing) return SynchronizationStatus.Synchronizing;
            return SynchronizationStatus.Stable;
        }

        /// <summary>
        /// Starts at Stable, remembers a Synchronizing element, and returns on the first Error
        /// without reading the rest. An empty array gives Stable. Elements are dereferenced
        /// directly, so none may be null.
        /// </summary>
        public static SynchronizationStatus GetAggregatedStatus(params WithSynchronizationStatus[] statusProviders)
        {
            var result = SynchronizationStatus.Stable;
            foreach (WithSynchronizationStatus sp in statusProviders)
            {
                SynchronizationStatus status = sp.Status;
                if (status == SynchronizationStatus.Error) return SynchronizationStatus.Error;
                if (status == SynchronizationStatus.Synchronizing) result = SynchronizationStatus.Synchronizing;
            }
            return result;
        }

        /// <summary>
        /// Looks for the first object with error message then returns this value.
        /// </summary>
        public static string GetAggregatedErrorMessage(params WithSynchronizationStatus[] statusProviders)
        {
            // Only providers in Error state are consulted. An errored provider with a null message
            // is passed over and the search continues, while an empty string is returned as it is.
            // If nothing matches, the result is null.
            foreach (WithSynchronizationStatus sp in statusProviders)
            {
                if (sp.IsError())
                {
                    string msg = sp.ErrorMessage;
                    if (msg != null) return msg;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a snapshot, not a live object. If either input is null, the result is a snapshot
        /// of the other, and both null gives null. The message is taken from status1 first,
        /// whichever input is in error. It is kept only when the combined status is Error, because
        /// GetStaticStatus drops it otherwise.
        /// </summary>
        public static WithSynchronizationStatus GetAggregatedSyncStatus(WithSynchronizationStatus status1, WithSynchronizationStatus status2)
        {
            if (status1 == null) return GetStaticStatus(status2);
            if (status2 == null) return GetStaticStatus(status1);
            SynchronizationStatus status = GetAggregatedStatus(status1.Status, status2.Status);
            return GetStaticStatus(status, status1.ErrorMessage ?? status2.ErrorMessage);
        }

        /// <summary>
        /// The returned object subscribes to every input's PropertyChanged. It should be disposed
        /// to detach those handlers.
        /// </summary>
        public static WithSynchronizationStatus GetAggregatedLiveSyncStatus(params WithSynchronizationStatus[] statuses)
        {
            return new AggregatedLiveSyncStatus(statuses);
        }

        public static WithSynchronizationStatus MakeError(string errorMessage)
        {
            // A null message reuses the shared Error singleton instead of allocating a new
            // snapshot.
            if (errorMessage != null) return new StaticSyncStatus(SynchronizationStatus.Error, errorMessage);
            return Error;
        }

        public static WithSynchronizationStatus GetStaticStatus(WithSynchronizationStatus status)
        {
            return status != null ? GetStaticStatus(status.Status, status.ErrorMessage) : null;
        }

        public static WithSynchronizationStatus GetStaticStatus(SynchronizationStatus status, string errorMessage = null)
        {
            // Stable and Synchronizing always map to the shared singletons, discarding
            // errorMessage. Unknown enum values throw.
            switch (status)
            {
                case SynchronizationStatus.Stable: return Stable;
                case SynchronizationStatus.Synchronizing: return Synchronizing;
                case SynchronizationStatus.Error: return MakeError(errorMessage);
                default: throw new NotSupportedException("Unknown SynchronizationStatus value.");
            }
        }

        /// <summary>
        /// Asynchronously wait until the given <see cref="WithSynchronizationStatus"/> object is <see cref="SynchronizationStatus.Stable"/>.
        /// </summary>
        /// <returns>
        /// A task that completes when/if the synchronization has completed.  If the object transitions to the <see cref="SynchronizationStatus.Error"/> state, then the returned task is faulted with a <see cref="SynchronizationStatusErrorException"/>.
        /// </returns>
        public static async Task WaitAsync(this WithSynchronizationStatus status)
        {
            // Because the method is async, this check and the Error case below surface as a
            // faulted task rather than a synchronous throw.
            ExceptionHelpers.ThrowIfNull(status, nameof(status));

            // Quick path for already-stable SynchronizedResult instances.
            if (status.Status == SynchronizationStatus.Stable)
            {
                return;
            }
            else if (status.Status == SynchronizationStatus.Error)
            {
                // An already-errored provider faults the task at once, without subscribing.
                throw new SynchronizationStatusErrorException(TryGetErrorCode(status), status.ErrorMessage);
            }

            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            // The handler is declared as null first so that the lambda can refer to itself and
            // unsubscribe.
            PropertyChangedEventHandler handler = null;
            handler = (sender, args) =>
            {
                // The handler ignores which property changed and rereads Status on every
                // notification. While the status stays Synchronizing, it remains subscribed.
                if (status.Status == SynchronizationStatus.Stable)
                {
                    status.PropertyChanged -= handler;
                    tcs.SetResult(true);
                }
                else if (status.Status == SynchronizationStatus.Error)
                {
                    status.PropertyChanged -= handler;
                    tcs.SetException(new SynchronizationStatusErrorException(TryGetErrorCode(status), status.ErrorMessage));
                }
            };

            status.PropertyChanged += handler;
            // The task source is created with default options, so the rest of this method can
            // resume inline on whichever thread raises PropertyChanged.
            await tcs.Task;
        }

        /// <summary>
        /// Like WaitAsync, but both Stable and Error end the wait normally, so callers must inspect
        /// the status afterward.
        /// </summary>
        public static async Task WaitAsyncNoThrow(this WithSynchronizationStatus status)
        {
            ExceptionHelpers.ThrowIfNull(status, nameof(status));

            if (status.IsStableOrError())
            {
                return;
            }

            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            PropertyChangedEventHandler handler = null;
            handler = (sender, args) =>
            {
                if (status.IsStableOrError())
                {
                    status.PropertyChanged -= handler;
                    tcs.SetResult(true);
                }
            };

            status.PropertyChanged += handler;
            await tcs.Task;
        }

        private static int? TryGetErrorCode(WithSynchronizationStatus status)
        {
            // Returns null when the provider does not implement WithErrorCode.
            return (status as WithErrorCode)?.ErrorCode;
        }

        /// <summary>
        /// Asynchronously wait until the given <see cref="WithSynchronizationStatus"/> object is <see cref="SynchronizationStatus.Stable"/>.
        /// </summary>
        /// <returns>
        /// A task that completes when/if the synchronization has completed or the task is cancelled.  If the object transitions to the <see cref="SynchronizationStatus.Error"/> state, then the returned task is faulted with a <see cref="SynchronizationStatusErrorException"/>.
        /// </returns>
        public static Task WaitAsync(this WithSynchronizationStatus status, CancellationToken cancellationToken)
        {
            // Task is not a WithSynchronizationStatus, so this call binds to a WithCancellation
            // defined for Task elsewhere, not to the overload in this class.
            return WaitAsync(status).WithCancellation(cancellationToken);
        }

        /// <summary>
        /// Asynchronously wait until the given <see cref="WithSynchronizationStatus"/> object is either <see cref="SynchronizationStatus.Stable"/> or <see cref="SynchronizationStatus.Error"/>.
        /// </summary>
        /// <returns>
        /// A task that completes when/if the synchronization has completed.  The task result is <see langword="false"/> if the object transitions to the <see cref="SynchronizationStatus.Error"/> state, otherwise it is <see langword="true"/> (the object is in <see cref="SynchronizationStatus.Stable"/> state).
        /// </returns>
        public static async Task<bool> WaitStable(this WithSynchronizationStatus status)
        {
            // Waits only while Synchronizing. A Stable or Error provider is answered directly, and
            // a null provider returns false without throwing.
            if (status.IsSynchronizing())
            {
                try
                {
                    // This uses the GetAwaiter extension below. An Error state arrives as
                    // SynchronizationStatusErrorException, which is caught here. An
                    // OperationCanceledException from a cancellable wrapper is not caught and
                    // propagates.
                    await status;
                }
                catch (SynchronizationStatusErrorException)
                {
                    return false;
                }
            }

            // After the wait, the status is read again. A provider that ended Stable returns true.
            return status.IsStable();
        }

        public static WithSynchronizationStatusAwaiter<T> GetAwaiter<T>(this T syncStatus) where T : WithSynchronizationStatus
        {
            // A cancellable wrapper is unwrapped, so the awaiter subscribes to the real provider
            // and registers the wrapper's token. A null syncStatus makes the awaiter constructor
            // throw ArgumentNullException.
            if (syncStatus is CancellableSynchronizationStatus<T> cancelabelResult)
                return new WithSynchronizationStatusAwaiter<T>(cancelabelResult.Real, cancelabelResult.CancellationToken);
            return new WithSynchronizationStatusAwaiter<T>(syncStatus);
        }

        public static WithSynchronizationStatus WithCancellation<TStatusProvider>(this TStatusProvider statusProvider, CancellationToken cancellationToken) where TStatusProvider : WithSynchronizationStatus
        {
            // Only providers implementing IDisposable or ICancellable are wrapped. Otherwise the
            // provider comes back unchanged and the token is not attached.
            if (statusProvider is IDisposable || statusProvider is ICancellable)
                return new CancellableSynchronizationStatus<TStatusProvider>(statusProvider, cancellationToken);
            else
                return statusProvider;
        }

        /// <summary>
        /// The Error singleton below carries a null message, which MakeError relies on when it has
        /// no message to keep.
        /// </summary>
        public static WithSynchronizationStatus Stable { get; } = new StaticSyncStatus(SynchronizationStatus.Stable, null);
        public static WithSynchronizationStatus Synchronizing { get; } = new StaticSyncStatus(SynchronizationStatus.Synchronizing, null);
        public static WithSynchronizationStatus Error { get; } = new StaticSyncStatus(SynchronizationStatus.Error, null);
        /// <summary>
        /// These args are reused for every notification and also serve as patterns for matching
        /// incoming notifications in SynchronizationStatusSource.
        /// </summary>
        public static readonly PropertyChangedEventArgs StatusPropertyArgs = new PropertyChangedEventArgs(nameof(WithSynchronizationStatus.Status));
        public static readonly PropertyChangedEventArgs ErrorMessagePropertyArgs = new PropertyChangedEventArgs(nameof(WithSynchronizationStatus.ErrorMessage));
        public static readonly PropertyChangedEventArgs ErrorCodePropertyArgs = new PropertyChangedEventArgs(nameof(WithErrorCode.ErrorCode));
        /// <summary>
        /// Its event accessors are empty, so handlers are discarded and never called. Awaiting the
        /// Synchronizing singleton therefore completes only through a cancellation token.
        /// </summary>
        private sealed class StaticSyncStatus : WithSynchronizationStatus
        {
            public SynchronizationStatus Status { get; }

            public string ErrorMessage { get; }

            event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
            {
                add { }
                remove { }
            }

            public StaticSyncStatus(SynchronizationStatus status, string errorMessage)
            {
                this.Status = status;
                this.ErrorMessage = errorMessage;
            }
        }

        /// <summary>
        /// Status is cached and recomputed on each wrapped notification. ErrorMessage is computed
        /// on every read, and no event is raised for it.
        /// </summary>
        public class AggregatedLiveSyncStatus : WithSynchronizationStatus, IDisposable
        {
            WithSynchronizationStatus[] _wrapped;
            public AggregatedLiveSyncStatus(params WithSynchronizationStatus[] wrapped)
            {
                _wrapped = wrapped;
                // The initial status is computed before subscribing, so Status is valid even if no
                // wrapped provider ever notifies.
                Status = GetAggregatedStatus(_wrapped);
                foreach (var w in wrapped)
                {
                    w.PropertyChanged += Status_PropertyChanged;
                }
            }

            private void Status_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // The status is recomputed across all wrapped providers, whichever one changed. An
                // event is raised only on an actual change, so Synchronizing to Synchronizing
                // stays silent.
                SynchronizationStatus status = GetAggregatedStatus(_wrapped);
                if (status != Status)
                {
                    Status = status;
                    PropertyChanged?.Invoke(this, StatusPropertyArgs);
                }
            }

            public string ErrorMessage { get { return GetAggregatedErrorMessage(_wrapped); } }

            public SynchronizationStatus Status { get; private set; }

            public event PropertyChangedEventHandler PropertyChanged;

            public void Dispose()
            {
                foreach (var w in _wrapped)
                {
                    w.PropertyChanged -= Status_PropertyChanged;
                }
            }
        }

        // Awaiter for objects with a synchronization status.
        public abstract class WithSynchronizationStatusAwaiter : INotifyCompletion
        {
            /// <summary>
            /// A null token means the awaiter was built without cancellation, so the cancellation
            /// checks are skipped entirely.
            /// </summary>
            private readonly CancellationToken? _cancellationToken;
            private Action _continuation;
            /// <summary>
            /// Three-state completion: null means pending, true means succeeded, and false means
            /// faulted or cancelled, with the exception stored in _exception.
            /// </summary>
            private bool? _isCompleted;
            private Exception _exception;
            /// <summary>
            /// Swapped out with Interlocked.Exchange in OnCompleted, so only one caller gets the
            /// registration and disposes it.
            /// </summary>
            private System.IDisposable _tokenRegistration;

            protected abstract WithSynchronizationStatus StatusSource { get; }

            public WithSynchronizationStatusAwaiter()
            {
            }

            internal WithSynchronizationStatusAwaiter(CancellationToken cancellationToken)
            {
                _cancellationToken = cancellationToken;
                // An already-cancelled token is not registered. The first IsCompleted check
                // detects it through CheckCancelledStatus instead.
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Passing true captures the current SynchronizationContext, so OnCancelled
                    // runs on that context when one exists.
                    _tokenRegistration = cancellationToken.Register(OnCancelled, true);
                }
            }

            /// <summary>
            /// Gets a boolean value that indicates whether the task has completed.
            /// </summary>
            public bool IsCompleted
            {
                // This getter has side effects. While pending, it runs CheckCompletion, which can
                // complete the awaiter, dispose the token registration and unsubscribe.
                get { return _isCompleted.HasValue || CheckCompletion(); }
            }

            void INotifyCompletion.OnCompleted(Action continuation)
            {
                if (continuation == null)
                {
                    throw new ArgumentNullException(nameof(continuation));
                }

                // The status is checked again here because it may have settled after the await
                // machinery last read IsCompleted. In that case the continuation runs inline.
                if (this.IsCompleted)
                {
                    continuation();
                }
                else
                {
                    // Only one continuation is stored. The subscription happens only here, so
                    // status notifications are handled only after the await has actually
                    // suspended.
                    _continuation = continuation;
                    StatusSource.PropertyChanged += OnSyncStatusPropertyChanged;
                }
            }

            protected virtual bool CheckCompletion()
            {
                // Cancellation is checked first, so a cancelled token wins even when the source is
                // already Stable.
                return CheckCancelledStatus() || CheckSynchronizationStatus();
            }

            protected virtual void OnCompleted()
            {
                // Both completion and cancellation paths reach this method, and the exchange makes
                // the registration disposal happen once.
                IDisposable tokenRegistration = Interlocked.Exchange(ref _tokenRegistration, null);
                tokenRegistration?.Dispose();
                StatusSource.PropertyChanged -= OnSyncStatusPropertyChanged;
            }

            protected virtual bool CheckSynchronizationStatus()
            {
                // The source is read into a local, and its Status is read separately for each
                // branch.
                var syncStatus = StatusSource;
                if (syncStatus.Status == SynchronizationStatus.Stable)
                {
                    this.CompleteWithSuccess();
                    return true;
                }
                else if (syncStatus.Status == SynchronizationStatus.Error)
                {
                    this.CompleteWithError(GetSynchronizationErrorException(syncStatus));
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Exposes the three-state completion value to the GetResult implementations in derived
            /// awaiters.
            /// </summary>
            protected bool? CompletionState { get { return _isCompleted; } }

            protected void CompleteWithSuccess()
            {
                this.Complete(null);
            }

            protected void CompleteWithError(Exception exception)
            {
                this.Complete(exception);
            }

            protected void Continue()
            {
                _continuation?.Invoke();
            }

            protected bool CheckCancelledStatus()
            {
                if (_cancellationToken?.IsCancellationRequested == true)
                {
                    this.CompleteWithError(new OperationCanceledException(_cancellationToken.Value));
                    return true;
                }
                return false;
            }

            protected Exception GetStagedException()
            {
                // Normally returns the exception recorded by Complete. The fallback exception is
                // created only if none was recorded.
                return _exception ?? (_exception = new SynchronizationStatusErrorException("Internal error."));
            }

            protected static SynchronizationStatusErrorException GetSynchronizationErrorException(WithSynchronizationStatus syncStatus)
            {
                if (syncStatus.Status == SynchronizationStatus.Error)
                {
                    // A missing WithErrorCode or a null code becomes 0. A null message becomes a
                    // generic text, and a provider that is not in Error yields null.
                    int errorCode = (syncStatus as WithErrorCode)?.ErrorCode ?? default;
                    string msg = syncStatus.ErrorMessage ?? "Unknown error.";
                    return new SynchronizationStatusErrorException(errorCode, msg);
                }
                return null;
            }

            private void Complete(Exception exception)
            {
                // Completion can happen only once. OnCancelled and OnSyncStatusPropertyChanged
                // check _isCompleted first so that they never reach this throw.
                if (_isCompleted.HasValue)
                {
                    throw new InvalidOperationException("Completion state can only be set once.");
                }
                // The state is set before OnCompleted unsubscribes, so a notification racing with
                // completion is ignored by the guard in OnSyncStatusPropertyChanged.
                _isCompleted = exception == null;
                _exception = exception;
                OnCompleted();
            }

            private bool Cancel()
            {
                var source = StatusSource;
                // ICancellable is preferred over IDisposable. The boolean result reports whether
                // the source was acted on, and OnCancelled does not use it.
                if (source is ICancellable cancellable)
                {
                    cancellable.Cancel();
                    return true;
                }
                else if (source is IDisposable disposable)
                {
                    disposable.Dispose();
                    return true;
                }
                return false;
            }

            private void OnCancelled()
            {
                // This runs from the token callback. If the status already completed the awaiter,
                // cancellation is ignored.
                if (_isCompleted.HasValue)
                {
                    return;
                }
                try
                {
                    // The awaiter is marked cancelled before the source is told to cancel, so any
                    // notification that Cancel triggers finds it already completed.
                    this.CompleteWithError(new OperationCanceledException(_cancellationToken.Value));
                    Cancel();
                }
                finally
                {
                    // The finally block resumes the awaiting code even if Cancel throws. If
                    // cancellation fires before a continuation is stored, Continue does nothing,
                    // and the next IsCompleted read reports completion.
                    this.Continue();
                }
            }

            private void OnSyncStatusPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (_isCompleted.HasValue)
                {
                    return;
                }

                // Any property change triggers a full recheck, and the continuation runs
                // synchronously on the notifying thread.
                if (CheckCompletion())
                {
                    this.Continue();
                }
            }
        }

        // Typed version of the awaiter class for results.
        public class WithSynchronizationStatusAwaiter<T> : WithSynchronizationStatusAwaiter where T : WithSynchronizationStatus
        {

            private readonly T _statusSource;

            public WithSynchronizationStatusAwaiter(T statusSource)
            {
                // A null source is rejected here, unlike the SynchronizedResultAwaiter
                // constructors.
                _statusSource = statusSource ?? throw new ArgumentNullException(nameof(statusSource));
            }

            internal WithSynchronizationStatusAwaiter(T statusSource, CancellationToken cancellationToken) : base(cancellationToken)
            {
                _statusSource = statusSource ?? throw new ArgumentNullException(nameof(statusSource));
            }

            protected sealed override WithSynchronizationStatus StatusSource { get { return _statusSource; } }

            /// <summary>
            /// If called before completion, this returns default instead of blocking.
            /// </summary>
            public T GetResult()
            {
                var state = CompletionState;
                if (state == true)
                {
                    // On success, the awaited provider itself is returned, so awaiting x yields x.
                    return _statusSource;
                }
                else if (state == false)
                {
                    // On failure, this throws SynchronizationStatusErrorException for an Error
                    // state, or OperationCanceledException for a cancelled token.
                    throw GetStagedException();
                }
                else
                {
                    return default;
                }
            }
        }

        /// <summary>
        /// Pairs a provider with a token. Status and ErrorMessage are read through Real, the
        /// provider passed to the base constructor, on every access.
        /// </summary>
        internal class CancellableSynchronizationStatus<T> : SimpleNotifyPropertyChangedProxy<T>, CancellableSynchronizationStatus
            where T : WithSynchronizationStatus
        {
            public CancellationToken CancellationToken { get; }

            public CancellableSynchronizationStatus(T statusProvider, CancellationToken cancellationToken) : base(statusProvider)
            {
                CancellationToken = cancellationToken;
            }

            public SynchronizationStatus Status { get { return Real.Status; } }

            public string ErrorMessage { get { return Real.ErrorMessage; } }

            WithSynchronizationStatus CancellableSynchronizationStatus.StatusProvider => Real;
        }

        /// <summary>
        /// Lets code recognise a cancellable wrapper and reach its provider and token without
        /// knowing the type argument.
        /// </summary>
        internal interface CancellableSynchronizationStatus : WithSynchronizationStatus
        {
            WithSynchronizationStatus StatusProvider { get; }
            CancellationToken CancellationToken { get; }
        }
    }

    /// <summary>
    /// Mirrors a replaceable source. With no source, it reports Stable and a null message.
    /// </summary>
    public class SynchronizationStatusSource : IDisposable, WithSynchronizationStatus
    {
        private WithSynchronizationStatus _source;
        private SynchronizationStatus _status = SynchronizationStatus.Stable;
        private string _errorMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        public WithSynchronizationStatus Source
        {
            get { return _source; }
            set
            {
                // Assigning the current source again does nothing. Switching detaches from the old
                // source, attaches to the new one, then copies its values, and each value that
                // differs raises its own event.
                if (value != _source)
                {
                    if (_source != null)
                    {
                        _source.PropertyChanged -= OnSourcePropertyChanged;
                    }
                    _source = value;
                    if (_source != null)
                    {
                        _source.PropertyChanged += OnSourcePropertyChanged;
                        // Status is copied before ErrorMessage. Listeners to the Status event may
                        // therefore still see the previous message.
                        Status = _source.Status;
                        ErrorMessage = _source.ErrorMessage;
                    }
                    else
                    {
                        // Clearing the source resets to Stable with no message, which matches the
                        // initial field values.
                        Status = SynchronizationStatus.Stable;
                        ErrorMessage = null;
                    }
                }
            }
        }

        public SynchronizationStatus Status
        {
            get => _status;
            private set
            {
                // Events fire only on change. The string comparison for ErrorMessage is by value,
                // so an equal new string raises nothing.
                if (value != _status)
                {
                    _status = value;
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                if (value != _errorMessage)
                {
                    _errorMessage = value;
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
                }
            }
        }

        public void Dispose()
        {
            // This detaches from the current source but leaves Status and ErrorMessage as they
            // were.
            NotifyPropertyChangedHelpers.SafeRemoveHandler(_source, OnSourcePropertyChanged);
        }

        private void OnSourcePropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Each cached args object is matched against the incoming one, and only the matching
            // property is reread from the source.
            if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(args, true))
                Status = _source.Status;
            if (WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs.MatchesWith(args, true))
                ErrorMessage = _source.ErrorMessage;
        }
    }

    public static class SynchronizedResultHelpers
    {
        /// <summary>
        /// A wrapper made by WithCancellation is unwrapped, so the awaiter watches the real result
        /// and carries the token.
        /// </summary>
        public static SynchronizedResultAwaiter<TResult> GetAwaiter<TResult>(this SynchronizedResult<TResult> syncResult)
        {
            if (syncResult is CancellableSynchronizedResult<TResult> cancelabelResult)
                return new SynchronizedResultAwaiter<TResult>(cancelabelResult.Real, cancelabelResult.CancellationToken);
            return new SynchronizedResultAwaiter<TResult>(syncResult);
        }

        /// <summary>
        /// Awaiting goes through the awaiter above. An Error state faults the task, and a token
        /// cancellation surfaces as OperationCanceledException.
        /// </summary>
        public static async Task<TResult> ToTask<TResult>(this SynchronizedResult<TResult> syncResult) => await syncResult;

        public static SynchronizedResult<TResult> WithCancellation<TResult>(this SynchronizedResult<TResult> syncResult, CancellationToken cancellationToken)
        {
            // Unlike the status overload, this always wraps, whatever interfaces the result
            // implements.
            return new CancellableSynchronizedResult<TResult>(syncResult, cancellationToken);
        }

        public static SynchronizedResult<TResult> MakeStatic<TResult>(TResult result)
        {
            // A Stable result with no message or error code.
            return new StaticSynchronizedResult<TResult>(SynchronizationStatus.Stable, result: result);
        }

        public static SynchronizedResult<TResult> MakeStatic<TResult>(
            SynchronizationStatus status, string errorMessage = null, int? errorCode = null, TResult result = default)
        {
            return new StaticSynchronizedResult<TResult>(status, errorMessage, errorCode, result);
        }

        // Awaiter implementation for synchronized results.
        public sealed class SynchronizedResultAwaiter<TResult> : WithSynchronizationStatusHelpers.WithSynchronizationStatusAwaiter
        {
            /// <summary>
            /// A null syncResult is not rejected by these constructors. It surfaces only when the
            /// awaiter first reads the status.
            /// </summary>
            private readonly SynchronizedResult<TResult> _syncResult;

            public SynchronizedResultAwaiter(SynchronizedResult<TResult> syncResult)
            {
                _syncResult = syncResult;
            }

            public SynchronizedResultAwaiter(SynchronizedResult<TResult> syncResult, CancellationToken cancellationToken) : base(cancellationToken)
            {
                _syncResult = syncResult;
            }

            protected sealed override WithSynchronizationStatus StatusSource { get { return _syncResult; } }

            /// <summary>
            /// On success, this returns the result's Result value rather than the holder, so
            /// awaiting a SynchronizedResult yields a TResult.
            /// </summary>
            public TResult GetResult()
            {
                var state = CompletionState;
                if (state == true)
                {
                    return _syncResult.Result;
                }
                else if (state == false)
                {
                    throw GetStagedException();
                }
                else
                {
                    return default;
                }
            }
        }

        // Cancellable wrapper for a synchronized result which also refers to the wrapped result.
        private sealed class CancellableSynchronizedResult<TResult> :
            WithSynchronizationStatusHelpers.CancellableSynchronizationStatus<SynchronizedResult<TResult>>, SynchronizedResult<TResult>
        {
            /// <summary>
            /// Forwards every member to the wrapped result, which the base class exposes as Real.
            /// </summary>
            public CancellableSynchronizedResult(SynchronizedResult<TResult> syncResult, CancellationToken cancellationToken) :
                base(syncResult, cancellationToken)
            {
            }

            public int? ErrorCode { get { return this.Real.ErrorCode; } }

            public TResult Result { get { return this.Real.Result; } }

            /// <summary>
            /// Disposing the wrapper disposes the wrapped result too.
            /// </summary>
            public void Dispose()
            {
                this.Real.Dispose();
            }
        }
    }

    /// <summary>
    /// An immutable, already-settled result whose event accessors discard handlers, so its status
    /// never changes and no listener is ever called.
    /// </summary>
    public class StaticSynchronizedResult<TResult> : SynchronizedResult<TResult>, IDisposable
    {
        /// <summary>
        /// 0 until the first Dispose, then 1. It is guarded by Interlocked.CompareExchange.
        /// </summary>
        int _disposeStatus;

        public TResult Result { get; }

        public SynchronizationStatus Status { get; }

        public string ErrorMessage { get; }

        public int? ErrorCode { get; }

        public StaticSynchronizedResult(
            SynchronizationStatus status, string errorMessage = null, int? errorCode = null, TResult result = default(TResult))
        {
            this.Status = status;
            this.ErrorMessage = errorMessage;
            this.ErrorCode = errorCode;
            this.Result = result;
        }

        /// <summary>A stable result holding <paramref name="result"/>.</summary>
        public StaticSynchronizedResult(TResult result)
            : this(SynchronizationStatus.Stable, result: result)
        {
        }

        ~StaticSynchronizedResult()
        {
            // The finalizer passes false so that a subclass override can tell it is not being
            // called from Dispose.
            Dispose(false);
        }

        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// An extension point for subclasses. Here it does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            // Only the first call, even among concurrent ones, runs Dispose(true) and suppresses
            // the finalizer. Later calls do nothing.
            if (Interlocked.CompareExchange(ref _disposeStatus, 1, 0) == 0)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}
