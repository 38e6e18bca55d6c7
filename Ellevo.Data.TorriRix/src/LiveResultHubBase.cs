/*
 * Tracks the synchronization status, error and result of one query and passes them to at most one
 * view per SyncContextKey. A subclass assigns Query once. If the query is already Fresh, the
 * result is extracted immediately; otherwise the hub subscribes to the query's PropertyChanged and
 * waits for a status change. Views handed out by GetPerContextView are reference-counted per
 * context and are kept updated while no result exists. Once a result exists, every call returns a
 * new static snapshot. When the last tracked view is released, the hub unsubscribes, disposes the
 * query and calls OnReleased exactly once. All mutable state is guarded by one lock, and OnResult
 * always runs after that lock has been released.
 */
using QuadeRex;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Ellevo.Data.TorriRix
{
    internal abstract class LiveResultHubBase<TResult, TView, TQuery>
        where TQuery : class, WithSynchronizationStatus
    {
        /// <summary>
        /// UpdatePerContextViews and EvaluateResult use this context to run their work via
        /// InvokeOrPost.
        /// </summary>
        protected readonly SyncContextKey HomeContext;
        /// <summary>
        /// A list searched linearly with SyncContextKey.Equals; GetPerContextView reuses an
        /// existing view for a context, so each context appears at most once.
        /// </summary>
        private readonly List<KeyValuePair<SyncContextKey, TView>> _perContextViews;
        private TQuery? _query;
        private TResult? _result;
        /// <summary>
        /// A separate flag is needed because a default TResult may itself be a valid result.
        /// </summary>
        private bool _hasResult;
        private Action<string, int?> _onError;
        private SynchronizationStatus _status;
        private string? _errorMessage;
        private int? _errorCode;
        /// <summary>
        /// 0 while live and 1 once released; it changes only through the CompareExchange in
        /// OnNoMorePerContextViews.
        /// </summary>
        private int _releaseState;

        private const string __queryAssignError = "Query can be assigned only once.";
        private const string __homeContextError = "Execution of a property-changed callback in unexpected synchronization context.";

        protected abstract TView CreateStaticView(TResult? result, SynchronizationStatus status, string? errorMessage, int? errorCode);
        protected abstract TView CreatePerContextView(SyncContextKey syncContext, Action onReleased, SynchronizationStatus status, string? errorMessage, int? errorCode);
        /// <summary>
        /// Returns false when the query reports Fresh but no result can be extracted from it.
        /// </summary>
        protected abstract bool TryHandleQueryResult(TQuery query, out TResult result);
        protected abstract void OnResult(TResult result);

        protected LiveResultHubBase(SyncContextKey homeContext, Action<string, int?>? onError = null)
        {
            HomeContext = homeContext ?? throw new ArgumentNullException(nameof(homeContext));
            _perContextViews = new List<KeyValuePair<SyncContextKey, TView>>();
            _status = SynchronizationStatus.Synchronizing;
            _onError = onError;
        }

        /// <summary>
        /// The private view list doubles as the lock object, so subclasses synchronize through this
        /// property.
        /// </summary>
        protected object SyncRoot => _perContextViews;

        /// <summary>
        /// Assignment is one-time: reassigning the same reference is a no-op, null is ignored while
        /// unset, and a different non-null query after the first throws.
        /// </summary>
        protected TQuery? Query
        {
            get => _query;
            set
            {
                // These carry the result out of the lock so that OnResult runs without SyncRoot
                // held.
                TResult did_out = default;
                var is_out = false;
                lock (SyncRoot)
                {
                    if (ReferenceEquals(value, _query)) return;
                    if (!(_query is null)) throw new InvalidOperationException(__queryAssignError);
                    if (!(value is null))
                    {
                        _query = value;
                        _status = _query.Status;
                        _errorMessage = _query.ErrorMessage;
                        _errorCode = (_query as WithErrorCode)?.ErrorCode;
                        // An already-fresh query is never subscribed to, because no further status
                        // change is awaited; if extraction fails, the hub switches to InvalidState
                        // with a fixed message and reports it through onError.
                        if (_status == SynchronizationStatus.Fresh)
                        {
                            if (TryHandleQueryResult(_query, out did_out))
                            {
                                _hasResult = is_out = true;
                                _result = did_out;
                            }
                            else
                            {
                                _status = SynchronizationStatus.InvalidState;
                                _errorMessage = "Failed to process query result.";
                                _onError?.Invoke(_errorMessage, _errorCode);
                            }
                        }
                        else
                        {
                            // An already-invalid query is reported immediately but still
                            // subscribed to, so a later change to Fresh can be picked up.
                            if (_status == SynchronizationStatus.InvalidState) _onError?.Invoke(_errorMessage, _errorCode);
                            ((INotifyPropertyChanged)_query).PropertyChanged += OnQueryPropertyChanged;
                        }

                        // Views created before the query was assigned receive its status and error
                        // now.
                        UpdatePerContextViewsDirect();
                    }
                }
                if (is_out) OnResult(did_out);
            }
        }

        protected TResult? Result => _result;

        protected bool HasResult => _hasResult;

        /// <summary>
        /// Comparing 0 with 0 never changes the field, so this only acts as an atomic read of the
        /// release state.
        /// </summary>
        protected bool IsReleased => Interlocked.CompareExchange(ref _releaseState, 0, 0) != 0;

        protected virtual string DebugInstanceName => "live result loader";

        /// <summary>
        /// A stored result yields a new untracked Fresh snapshot, a released hub yields an
        /// InvalidState snapshot, and otherwise the existing view for the context gets its
        /// reference count incremented or a new one is created.
        /// </summary>
        public TView GetPerContextView(SyncContextKey syncContext)
        {
            TView? did_new_perContextView = default;
            var releaseCallbackTriggered = false;
            lock (SyncRoot)
            {
                if (_hasResult)
                {
                    return CreateStaticView(_result, SynchronizationStatus.Fresh, null, default);
                }
                else if (IsReleased)
                {
                    return CreateStaticView(default, SynchronizationStatus.InvalidState, GetType().FullName + " object is disposed.", default);
                }
                else
                {
                    foreach (var kvp in _perContextViews)
                    {
                        if (SyncContextKey.Equals(syncContext, kvp.Key))
                        {
                            ((IRefCounted)kvp.Value).IncrementRefCount();
                            return kvp.Value;
                        }
                    }
                    // The release callback removes only this exact view instance; removing the
                    // last view releases the whole hub.
                    did_new_perContextView = CreatePerContextViewStub(syncContext, new Action(
                        () =>
                        {
                            // The flag is set even when the callback fires inside
                            // CreatePerContextView, in which case the new view is returned but
                            // never added to the list.
                            releaseCallbackTriggered = true;
                            lock (SyncRoot)
                            {
                                for (int i = 0, c = _perContextViews.Count; i < c; i++)
                                {
                                    var item = _perContextViews[i];
                                    if (SyncContextKey.Equals(syncContext, item.Key) && ReferenceEquals(item.Value, did_new_perContextView))
                                    {
                                        _perContextViews.RemoveAt(i);
                                        if (_perContextViews.Count <= 0)
                                            OnNoMorePerContextViews();
                                        break;
                                    }
                                }
                            }
                        }), _status, _errorMessage, _errorCode);
                    if (!releaseCallbackTriggered) _perContextViews.Add(new KeyValuePair<SyncContextKey, TView>(syncContext, did_new_perContextView!));
                    return did_new_perContextView!;
                }
            }
        }

        /// <summary>
        /// The CompareExchange from 0 to 1 ensures unsubscription, query disposal and OnReleased
        /// happen at most once.
        /// </summary>
        private void OnNoMorePerContextViews()
        {
            if (Interlocked.CompareExchange(ref _releaseState, 1, 0) == 0)
            {
                if (!(_query is null))
                {
                    ((INotifyPropertyChanged)_query).PropertyChanged -= OnQueryPropertyChanged;
                    (_query as IDisposable)?.Dispose();
                }
                OnReleased();
            }
        }

        /// <summary>
        /// Checked here because UpdatePerContextView later casts every view to
        /// ILiveResultPerContextView without checking.
        /// </summary>
        private TView CreatePerContextViewStub(SyncContextKey syncContext, Action onReleased, SynchronizationStatus status, string? errorMessage, int? errorCode)
        {
            var viewInstance = CreatePerContextView(syncContext, onReleased, status, errorMessage, errorCode);
            if (!(viewInstance is ILiveResultPerContextView<TResult>))
                throw new Exception("Live per-context instance must implement ILiveResultPerContextView interface.");

            return viewInstance;
        }

        /// <summary>
        /// Only status changes matter. Fresh clears the error and tries to extract the result; if
        /// extraction fails, the status stays Fresh without a result, and EvaluateResult can retry
        /// later. InvalidState copies the query's error and reports it, and all other statuses are
        /// ignored.
        /// </summary>
        private void OnQueryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, e, true))
            {
                TResult did_out = default;
                var is_out = false;
                lock(SyncRoot)
                {
                    var status = _query.Status;
                    if (status == SynchronizationStatus.Fresh)
                    {
                        _status = SynchronizationStatus.Fresh;
                        _errorMessage = null;
                        _errorCode = default;
                        if (TryHandleQueryResult(_query, out did_out))
                        {
                            _hasResult = is_out = true;
                            _result = did_out;
                        }
                        // Views are updated whether or not extraction succeeded, so they show
                        // Fresh with the current result.
                        UpdatePerContextViewsDirect();
                    }
                    else if (status == SynchronizationStatus.InvalidState)
                    {
                        _status = SynchronizationStatus.InvalidState;
                        _errorMessage = _query.ErrorMessage;
                        _errorCode = (_query as WithErrorCode)?.ErrorCode;
                        _onError?.Invoke(_errorMessage, _errorCode);
                        UpdatePerContextViewsDirect();
                    }
                }
                if (is_out) OnResult(did_out);
            }
        }

        /// <summary>
        /// The caller must hold SyncRoot; fields are read into locals once, and every view receives
        /// the same values, with nothing happening after release or when there are no views.
        /// </summary>
        private void UpdatePerContextViewsDirect()
        {
            if (IsReleased) return;
            var c = _perContextViews.Count;
            if (c <= 0) return;
            var result = _result;
            var status = _status;
            var errorMessage = _errorMessage;
            var errorCode = _errorCode;
            for (var i = 0; i < c; i++) UpdatePerContextView(_perContextViews[i].Value, result, status, errorMessage, errorCode);
        }

        protected void UpdatePerContextViews()
        {
            // Switches to the home context first and takes the lock there, so it can be called
            // from any thread.
            HomeContext.InvokeOrPost(new Action(() =>
            {
                lock (SyncRoot) UpdatePerContextViewsDirect();
            }));
        }

        /// <summary>
        /// Retries extraction on the home context and does nothing if a result already exists; the
        /// query must have been assigned because it is dereferenced without a null check.
        /// </summary>
        protected void EvaluateResult()
        {
            HomeContext.InvokeOrPost(new Action(() =>
            {
                TResult did_out = default;
                var is_out = false;
                lock (SyncRoot)
                {
                    if (_hasResult) return;
                    if (_query.Status == SynchronizationStatus.Fresh && TryHandleQueryResult(_query, out did_out))
                    {
                        _hasResult = is_out = true;
                        _result = did_out;
                        UpdatePerContextViewsDirect();
                    }
                }
                if (is_out) OnResult(did_out);
            }));
        }

        /// <summary>
        /// Pushes state through the interface that CreatePerContextViewStub enforced; overrides may
        /// replace how a view is updated.
        /// </summary>
        protected virtual void UpdatePerContextView(TView viewInstance, TResult? result, SynchronizationStatus status, string? errorMessage, int? errorCode)
        {
            ((ILiveResultPerContextView<TResult>)viewInstance).Update(result, status, errorMessage, errorCode);
        }

        /// <summary>
        /// Hook that runs at most once, after the query has been unsubscribed and disposed.
        /// </summary>
        protected virtual void OnReleased()
        {
        }
    }
}
