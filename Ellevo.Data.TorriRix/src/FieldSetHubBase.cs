/*
 * Loads one field set per id from a server query and shares it across synchronization contexts.
 * The query's ResponseReceived events drive the load: a complete result is merged with known-field
 * data and becomes a stable set, an error becomes an erroneous set, and any other status shows the
 * synchronizing placeholder. Each new set goes to the loaded callback and then to every
 * PerContextView, either directly or by Post to that view's context. There is one ref-counted view
 * per context, and when the last view is released the hub invokes its release callback. Refresh
 * requests are coalesced through an interlocked flag and run on the home context.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using mv = QuadeRex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using QuadeRex.Diagnostics;
using System.Diagnostics.Contracts;
using QuadeRex.Text;
using System.ComponentModel;
using QuadeRex.Strings;
using System.Linq.Expressions;
using static Ellevo.Connectivity.IpcClient.QueryGenerators;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// After construction, _staticFieldSet is replaced only while holding the _perContextViews
    /// lock, so the view list and the current set change together.
    /// </summary>
    internal abstract class FieldSetHubBase : IRefreshable
    {
        /// <summary>
        /// Placeholder shown while a load or refresh is in progress. It is created once and reused,
        /// so re-pushing it while it is already current normally changes nothing.
        /// </summary>
        private StaticFieldSet _synchronizingSet;
        /// <summary>
        /// Context on which RefreshWorker runs. When none is given, it is the context that is
        /// current during construction.
        /// </summary>
        private readonly SyncContextKey _homeSyncContext;
        private readonly OnFieldSetLoadedCallback _fieldSetMaker;
        private readonly OnFieldSetHubReleaseCallback _onReleaseCallback;
        /// <summary>
        /// Holds at most one view per sync context. It is also the lock object for the view list
        /// and the current set.
        /// </summary>
        private readonly List<PerContextView> _perContextViews;
        private readonly AsyncQueryResult<FieldSpec> _fieldsQuery;
        private StaticFieldSet _staticFieldSet;
        private LoadState _loadState;
        /// <summary>
        /// 0 means no refresh is pending, 1 a full refresh, and 2 a refresh only if the hub is in
        /// error. Refresh and PostRefreshIfError set it only from 0, and RefreshWorker resets it.
        /// </summary>
        private int _refreshRequested;

        public FieldSetHubBase(FieldSetId id, SyncContextKey syncContext,
            AsyncQueryResult<FieldSpec> query,
            OnFieldSetLoadedCallback fieldSetMaker,
            OnFieldSetHubReleaseCallback onReleaseCallback)
        {
            ExceptionHelpers.ThrowIfNull(id, nameof(id));
            ExceptionHelpers.ThrowIfNull(query, nameof(query));

            this.Id = id;
            this._homeSyncContext = syncContext ?? SyncContextKey.Current;
            this._fieldSetMaker = fieldSetMaker;
            this._onReleaseCallback = onReleaseCallback;
            this._perContextViews = new List<PerContextView>();
            this._synchronizingSet = StaticFieldSet.MakeSynchronizingSet(this.Id);
            // Views created before the first response therefore report the synchronizing
            // placeholder and not an empty set.
            this._staticFieldSet = this._synchronizingSet;
            this._loadState = LoadState.Loading;
            this._fieldsQuery = query;
            // Subscribed after every field it reads is assigned, so a response raised at any later
            // point finds the hub fully initialized.
            this._fieldsQuery.ResponseReceived += this.OnResponseReceived;
        }

        public FieldSetId Id { get; }

        protected virtual string InstanceDescription => Id.ToString();

        #region Field Set Loading

        /// <summary>
        /// Runs for each query response. The sender is ignored, and the status and rows are read
        /// from _fieldsQuery itself.
        /// </summary>
        private void OnResponseReceived(IAsyncQueryResult<FieldSpec> sender)
        {
            switch (_fieldsQuery.DownloadStatus)
            {
            case DownloadStatus.Complete:
                {
                    // ProcessFieldSet rewrites this array in place.
                    var fieldSpecs = _fieldsQuery.ToArray();

                    // A completed query with no rows is treated as a failure, not as an empty set.
                    if (fieldSpecs.IsEmpty())
                    {
                        Trace.TraceWarning("Field Sets", $"Field set query for {Id} returned empty result.");
                        HandleError($"Invalid list of available query fields for {Id}.");
                        return;
                    }

                    var processedFieldSpecs = ProcessFieldSet(fieldSpecs);

                    HandleLoaded(processedFieldSpecs);
                }
                break;

            case DownloadStatus.Error:
                // Server error code 102 is read as a missing group definition. Only the default id
                // then falls back to the built-in DefaultFieldSet fields, and every other id
                // becomes an error.
                if (_fieldsQuery.ErrorDescription is ServerErrorMessage sem &&
                    sem.ErrorCode == 102)
                {
                    // No FID group definition found on the server.

                    if (FieldSetHelper.IsDefaultFieldSetId(Id))
                    {
                        Trace.TraceWarning("Field Sets", "No 'default' FID Group definition found on the server: falling back to hard-coded default field set.");
                        HandleLoaded(DefaultFieldSet.SetFields);
                    }
                    else
                    {
                        Trace.TraceWarning("Field Sets", $"Server returned 'FID Group not found' error for {Id}.");
                        HandleError($"List of available query fields for {Id} was not found on the server.");
                    }
                }
                else
                {
                    // For any other error, the server's description text is used, or a generic
                    // message when there is no description.
                    HandleError(_fieldsQuery.ErrorDescription?.ToString() ??
                        $"Unexpected error occured while attempting to load Field Set information for {Id}."
                        );
                }
                break;

            default:
                // In-progress and other statuses re-push the placeholder, and TryUpdateState
                // ignores it when it is already current.
                TryUpdateState(_synchronizingSet);  // Lazy update.
                break;
            }
        }

        /// <summary>
        /// Setting Error lets a later PostRefreshIfError retry the load. The erroneous set carries
        /// the message, or "Unknown error." if the message is null.
        /// </summary>
        private void HandleError(string errorMessage)
        {
            _loadState = LoadState.Error;
            var staticFieldSet = StaticFieldSet.MakeErroneousSet(Id, errorMessage ?? "Unknown error.");
            OnSetReady(staticFieldSet);
        }

        /// <summary>
        /// Marks the hub Loaded before publishing, so a refresh that runs afterwards sees the new
        /// state.
        /// </summary>
        private void HandleLoaded(in ReadOnlyArray<FieldSpec> fieldSpecs)
        {
            _loadState = LoadState.Loaded;
            var staticFieldSet = MakeFieldSet(Id, in fieldSpecs);
            OnSetReady(staticFieldSet);
        }
        /// <summary>
        /// A null id or a default or empty spec array yields an erroneous set and traces an error
        /// with a debug assert. Otherwise the specs become a stable set.
        /// </summary>
        private static StaticFieldSet MakeFieldSet(FieldSetId id, in ReadOnlyArray<FieldSpec> fieldSpecs)
        {
            StaticFieldSet ErroneousSet(FieldSetId a, string error)
            {
                TraceExt.TraceErrorWithDebugAssert(error);
                return StaticFieldSet.MakeErroneousSet(a, error);
            }

            if (id == null)
            {
                return ErroneousSet(id, "Missing Field Set id.");
            }

            if (fieldSpecs.IsDefaultOrEmpty)
            {
                return ErroneousSet(id, $"Missing fields in Field Set '{id}'");
            }

            return StaticFieldSet.MakeStableSet(id, in fieldSpecs);

        }

        /// <summary>
        /// The loaded callback receives each new set before the views are updated. The contracts
        /// require a non-null set that differs from the current one.
        /// </summary>
        private void OnSetReady(StaticFieldSet set)
        {
            Contract.Requires(set != null);
            Contract.Requires(!Equals(set, _staticFieldSet));

            SaveStaticFieldSet(set);
            TryUpdateState(set);
        }

        private void SaveStaticFieldSet(StaticFieldSet fieldSet)
        {
            _fieldSetMaker?.Invoke(fieldSet);
        }

        /// <summary>
        /// Updates the field set state.
        /// </summary>
        /// <param name="staticFieldSet">A new <see cref="StaticFieldSet"/>, never <c>null</c>.</param>
        /// <returns><c>true</c> if and only if an update was made to the field set state, i.e. the previous state was different than the new state.</returns>
        private bool TryUpdateState(StaticFieldSet staticFieldSet)
        {
            lock (_perContextViews)
            {
                // Proceeds when there is no current set or when it does not equal the new one. An
                // equal set leaves the views untouched and the method returns false.
                if (!this._staticFieldSet?.Equals(staticFieldSet) ?? true)
                {
                    // Update.
                    _staticFieldSet = staticFieldSet;
                    UpdatePerContextViewsNonLocked(_staticFieldSet);
                    return true;
                }
                else
                {
                    // No update.
                    return false;
                }
            }
        }

        /// <summary>
        /// Each spec whose key is found in KnownFieldsCache is replaced in place by a merged spec,
        /// and specs with no cache entry are left unchanged. The same array is returned as a
        /// ReadOnlyArray.
        /// </summary>
        private ReadOnlyArray<FieldSpec> ProcessFieldSet(FieldSpec[] queryResult)
        {
            static FieldSpec Merge(FieldSpec fs, KnownFieldInfo fi)
            {
                // The server's name and description win unless they are null or empty, in which
                // case the cached values are used.
                var name = fs.Name.NullIfEmpty() ?? fi.Name;
                var description = fs.Description.NullIfEmpty() ?? fi.Description;
                var type = fs.ValueType;
                // An Unknown type is derived from the cached field type and quantity flag, and the
                // method throws if no type can be derived. An alphanumeric label that the cache
                // marks as a quantity becomes QuantityIndicator.
                if (type == FieldValueType.Unknown)
                {
                    var vt = FieldSetHelpers.MapFieldValueType(fs.Key, fi.FieldType, fi.IsQuantity);
                    if (!vt.HasValue)
                    {
                        throw new ApplicationException("Unable to obtain value type for Field " + fs.Key + ".");
                    }
                    type = vt.GetValueOrDefault();
                }
                else if (type == FieldValueType.AlphanumericLabel && fi.IsQuantity)
                {
                    type = FieldValueType.QuantityIndicator;
                }
                // Returns the original instance when nothing changed, so unchanged specs are not
                // reallocated.
                if (fs.Name == name && fs.Description == description && fs.ValueType == type)
                {
                    return fs;
                }

                return new FieldSpec(
                    fs.Key, name, description,
                    type,
                    fs.SubscriptionGroup,
                    fs.AggregationMethod, fs.Role, fs.RoleGroup, fs.WeightFieldKey,
                    fs.QueryTypes,
                    fs.PrimaryStatus,
                    isSimulated: false
                    );
            }

            for (var i = 0; i < queryResult.Length; i++)
            {
                var fs = queryResult[i];
                if (KnownFieldsCache.TryGetField(fs.Key, out var fi))
                {
                    queryResult[i] = Merge(fs, fi);
                }
            }
            return queryResult;
        }

        #endregion

        #region Per-Context View Bookkeeping

        private void UpdatePerContextViewsNonLocked(StaticFieldSet staticFieldSet)
        {
            // Read once, so every view in this pass is compared against the same context.
            var currentContext = SyncContextKey.Current;

            // Iterating a copy keeps the loop valid if a view's handlers add or remove views on
            // this thread while the reentrant lock is held.
            foreach (var perSyncContext in this._perContextViews.ToArray()) // Copy.
            {
                UpdatePerContextViewNonLocked(perSyncContext, staticFieldSet, currentContext);
            }
        }

        private void UpdatePerContextViewNonLocked(PerContextView perContextView, StaticFieldSet fieldSet, SyncContextKey currentContext)
        {
            var targetContext = perContextView.SyncContext;

            // A view on the calling context is updated synchronously, and any other view gets the
            // update posted, so its events are raised on its own context.
            if (SyncContextKey.Equals(targetContext, currentContext))
            {
                perContextView.Update(fieldSet);
            }
            else
            {
                // Need to update in different context.
                ((SynchronizationContext)targetContext).Post(
                    viewRef =>
                    {
                        PerContextView x = (PerContextView)viewRef;
                        x.Update(fieldSet);
                    },
                    perContextView);
            }
        }

        /// <summary>
        /// Returns the existing view for the context with its ref count incremented, or creates a
        /// view seeded with the current set. Contexts are matched with ==.
        /// </summary>
        public FieldSet GetPerContextView(SyncContextKey syncContext)
        {
            if (syncContext == null)
            {
                throw new ArgumentNullException(nameof(syncContext));
            }

            PerContextView newPerContextView = null;

            lock (this._perContextViews)
            {
                for (int i = 0; i < this._perContextViews.Count; i++)
                {
                    if (syncContext == this._perContextViews[i].SyncContext)
                    {
                        this._perContextViews[i].IncrementRefCount();
                        return this._perContextViews[i];
                    }
                }

                // The release action removes this exact view by reference. If the list is then
                // empty, it invokes the hub release callback while still holding the lock.
                newPerContextView = new PerContextView(syncContext, this._staticFieldSet,
                    () =>
                    {
                        lock (this._perContextViews)
                        {
                            var count = this._perContextViews.Count;
                            for (int i = 0; i < count; i++)
                            {
                                if (newPerContextView == this._perContextViews[i])
                                {
                                    this._perContextViews.RemoveAt(i);
                                    if (this._perContextViews.Count <= 0)
                                    {
                                        _onReleaseCallback?.Invoke();    // Release hub.
                                    }
                                    break;
                                }
                            }
                        }
                    },
                    () => Refresh() // On refresh request from the view.
                    );

                this._perContextViews.Add(newPerContextView);

                // Adding a view retries a failed load. InvokeOrPost may run RefreshWorker inline
                // here, and it can do so under the already-held lock because the lock is
                // reentrant.
                PostRefreshIfError();

                return newPerContextView;
            }
        }

        #endregion

        #region Refresh

        /// <summary>
        /// Refreshes (or loads) the field set.
        /// </summary>
        /// <remarks>
        /// May be called from any thread or sync context.
        /// This method may return immediately without performing
        /// the entire refresh synchronously or on the calling thread.
        /// </remarks>
        public void Refresh() // From any thread or sync context.
        {
            // Schedules RefreshWorker only when no request is pending, and calls made before it
            // runs are absorbed. A pending refresh-if-error request (2) also absorbs a full
            // Refresh, because the flag is no longer 0.
            if (Interlocked.CompareExchange(ref this._refreshRequested, 1, 0) == 0)
            {
                _homeSyncContext.InvokeOrPost(RefreshWorker);
            }
        }

        /// <summary>
        /// Posts a refresh tor refershes the field set if the field
        /// set is currently in Error mode (i.e. isn't currently refreshing).
        /// </summary>
        public void PostRefreshIfError() // From any thread or sync context.
        {
            // Uses flag value 2 so that RefreshWorker limits the reload to the Error state.
            if (Interlocked.CompareExchange(ref this._refreshRequested, 2, 0) == 0)
            {
                _homeSyncContext.InvokeOrPost(RefreshWorker);
            }
        }

        private void RefreshWorker()
        {
            // Clears the flag before working, so any request arriving during this run schedules a
            // new one.
            int refreshType = Interlocked.Exchange(ref this._refreshRequested, 0);
            LoadState maxState;
            switch (refreshType)
            {
                case 0:
                    // Another RefreshWorker already consumed the request.
                    return; // Refresh was already reset.

                case 2: // Refresh if error
                    maxState = LoadState.Error;
                    break;

                default:
                    maxState = LoadState.Loaded;
                    break;
            }

            // Example: a request of 2 gives maxState Error (-1), so a hub in Loaded (0) returns
            // here. A request of 1 proceeds from Loaded or Error. Loading, Refreshing, or an
            // in-progress query means a response is coming anyway.
            if (this._loadState > maxState || // Loading or Refreshing: we return because a completion response will arrive.
                this._fieldsQuery.DownloadStatus == DownloadStatus.InProgress)
            {
                return;
            }

            // Refreshing is above every maxState, so a second worker returns early until a
            // response resets the state.
            this._loadState = LoadState.Refreshing;

            // Set state to Synchronizing in case somebody attempts
            // to use the field set while it's still in the process
            // of loading.
            lock (this._perContextViews) // Briefly lock.
            {
                // Views see the placeholder at once instead of a stale or erroneous set during the
                // reload.
                this._staticFieldSet = _synchronizingSet;    // Update empty previous state to synchronizing state.
                this.UpdatePerContextViewsNonLocked(this._staticFieldSet);
            }

            // The reload's response comes back through OnResponseReceived, which publishes the
            // resulting set.
            this._fieldsQuery.Refresh();     // Query will flip state to Loading.
        }

        #endregion

        #region Field Set Making

        /// <summary>
        /// Kept as an expression tree for the subclasses' Select calls. Each KnownFields row
        /// becomes a FieldSpec through MakeFieldSpec, with the aggregation and role values cast to
        /// their enums.
        /// </summary>
        protected static Expression<Func<KnownFields, FieldSpec>> DefaultSelectorExpression
        {
            get;
        } = row => MakeFieldSpec(
            row.FieldId, row.FieldShortDescription, row.FieldDescription, row.FieldType, row.FieldGrouping,
            (FieldAggregationMethod?)row.FieldAggregation, (FieldRole?)row.FieldRole, row.FieldWeightId,
            row.FieldQuoteSupported, row.FieldDailySupported, row.FieldIntradaySupported, row.FieldTickSupported, row.FieldCurveSupported,
            row.FieldDailyPrimary, row.FieldIntradayPrimary, row.FieldTickPrimary, row.FieldCurvePrimary);

        private static FieldSpec MakeFieldSpec(
                 string key,
                 string name,
                 string description,
                 MvFieldType? fieldType,
                 string grouping,
                 FieldAggregationMethod? aggrMethod,
                 FieldRole? fieldRole,
                 string weightFid,
                 bool? quoteSub,
                 bool? dailySub,
                 bool? intradaySub,
                 bool? tickSub,
                 bool? curveSub,
                 bool? dailyPri,
                 bool? intradayPri,
                 bool? tickPri,
                 bool? curvePri
                 )
        {
            FieldQueryTypeSupport GetQueryTypes(
                bool? quote,
                bool? daily,
                bool? intraday,
                bool? tick,
                bool? curve
                )
            {
                // A null or false support flag leaves the matching bit unset. For example, only
                // daily and tick true gives Daily | Tick.
                var s = FieldQueryTypeSupport.None;
                if (quote.GetValueOrDefault()) s |= FieldQueryTypeSupport.Quote;
                if (daily.GetValueOrDefault()) s |= FieldQueryTypeSupport.Daily;
                if (intraday.GetValueOrDefault()) s |= FieldQueryTypeSupport.Intraday;
                if (tick.GetValueOrDefault()) s |= FieldQueryTypeSupport.Tick;
                if (curve.GetValueOrDefault()) s |= FieldQueryTypeSupport.Curve;
                return s;
            }

            FieldPrimaryStatus GetPrimaryStatus(
                bool? daily,
                bool? intraday,
                bool? tick,
                bool? curve
                )
            {
                var s = FieldPrimaryStatus.None;
                if (daily.GetValueOrDefault()) s |= FieldPrimaryStatus.Daily;
                if (intraday.GetValueOrDefault()) s |= FieldPrimaryStatus.Intraday;
                if (tick.GetValueOrDefault()) s |= FieldPrimaryStatus.Tick;
                if (curve.GetValueOrDefault()) s |= FieldPrimaryStatus.Curve;
                return s;
            }

            // Keeps only the low 8 bits of the role value, and a null role gives 0. For example,
            // 0x0203 becomes 0x03.
            FieldRole StripRoleFlags(FieldRole? role)
            {
                return (FieldRole)(((int)role.GetValueOrDefault()) & 0xFF);
            }

            // The key, name, group and weight strings pass through the shared string cache access
            // opened here, but the description does not.
            using (var a = SharedStringCache.Instance.BeginAccess())
            {
                var (subscriptionGroup, roleGroup) = GetFidGroupNameComponents(grouping);

                return new FieldSpec(
                    a.Get(AsyncQueryHelpers.StripGvPrefix(key)),
                    a.Get(name),
                    description,
                    FieldSetHelpers.MapFieldValueType(key, fieldType, false).GetValueOrDefault(),
                    a.Get(subscriptionGroup.NullIfEmpty()),
                    aggrMethod.GetValueOrDefault(),
                    StripRoleFlags(fieldRole),
                    a.Get(roleGroup),
                    a.Get(AsyncQueryHelpers.StripGvPrefix(weightFid.NullIfEmpty())),
                    GetQueryTypes(quoteSub, dailySub, intradaySub, tickSub, curveSub),
                    GetPrimaryStatus(dailyPri, intradayPri, tickPri, curvePri),
                    isSimulated: false
                );
            }
        }

        /// <summary>
        /// Splits at the first ';' only, and empty parts become null. For example, "a;b" gives
        /// ("a","b"), "a" gives ("a",null), ";b" gives (null,"b"), "a;b;c" gives ("a","b;c"), and
        /// null or "" gives (null,null).
        /// </summary>
        internal static (string subGroup, string roleGroup) GetFidGroupNameComponents(string grouping)
        {
            if (string.IsNullOrEmpty(grouping)) return (null, null);

            var delim = grouping.IndexOf(';');
            if (delim < 0) return (grouping, null);

            var subscriptionGroup = grouping.Substring(0, delim).NullIfEmpty();
            var roleGroup = grouping.Substring(delim + 1).NullIfEmpty();
            return (subscriptionGroup, roleGroup);
        }

        #endregion

        #region LoadState

        /// <summary>
        /// The numeric order matters because RefreshWorker compares the state against a maximum:
        /// Error &lt; Loaded &lt; Loading &lt; Refreshing.
        /// </summary>
        private enum LoadState : int
        {
            Error = -1,
            Loaded = 0,
            Loading = 1,
            Refreshing = 2,
        }

        #endregion

        #region PerContextView Class

        /// <summary>
        /// A ref-counted view bound to one sync context. It exposes the last set passed to Update
        /// and raises its change events when that set changes.
        /// </summary>
        private sealed class PerContextView : RefCountedImpl, FieldSet
        {
            private Action _refreshRequestCallback;
            private StaticFieldSet _fieldSet;

            public PerContextView(SyncContextKey syncContext, StaticFieldSet fieldSet,
                Action onReleasedAction, Action refreshRequestCallback) : base(onReleasedAction)
            {
                //assert-based-check:
                Debug.Assert(syncContext != null);

                SyncContext = syncContext ?? throw new ArgumentNullException(nameof(syncContext));

                _fieldSet = fieldSet;
                _refreshRequestCallback = refreshRequestCallback;
            }

            public SyncContextKey SyncContext { get; }
            /// <summary>
            /// With no set, the properties fall back to null, Unknown status, or an empty field
            /// array.
            /// </summary>
            public FieldSetId Id => _fieldSet?.Id;
            public SynchronizationStatus Status => _fieldSet?.Status ?? SynchronizationStatus.Unknown;
            public string ErrorMessage => _fieldSet?.ErrorMessage;
            public ReadOnlyArray<FieldSpec> Fields => _fieldSet?.Fields ?? EmptyReadOnlyArray<FieldSpec>.Instance;

            public event FieldsLoadedEventHandler FieldsLoaded;
            public event PropertyChangedEventHandler PropertyChanged;

            public void Refresh() => _refreshRequestCallback?.Invoke();

            public void Update(StaticFieldSet fieldSet)
            {
                // Status, error and fields are compared against the old set before it is replaced.
                // Fields are compared with != on ReadOnlyArray.
                var syncStatusUpdated = !Status.Equals(fieldSet?.Status);
                var errorUpdated = !string.Equals(ErrorMessage, fieldSet.ErrorMessage);
                var fieldsUpdated = (Fields != (fieldSet?.Fields ?? EmptyReadOnlyArray<FieldSpec>.Instance));

                this._fieldSet = fieldSet;

                // A status change that comes with any other change raises one all-properties
                // notification. Otherwise the narrowest matching property event is raised.
                if (syncStatusUpdated)
                {
                    PropertyChanged?.Invoke(this, fieldsUpdated || errorUpdated ? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs : WithSynchronizationStatusHelpers.StatusPropertyArgs);
                }
                else if (errorUpdated)
                {
                    PropertyChanged?.Invoke(this, fieldsUpdated ? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs : WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
                }
                else if (fieldsUpdated)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Fields)));
                }

                // FieldsLoaded fires only when the status changes into Synchronized, not on every
                // update while already synchronized.
                if (syncStatusUpdated && fieldSet != null && fieldSet.Status == SynchronizationStatus.Synchronized)
                {
                    FieldsLoaded?.Invoke(this);
                }
            }

            /// <summary>
            /// Clears the refresh callback and all subscribers on release, so the released view no
            /// longer references the hub or its handlers.
            /// </summary>
            protected override void OnReleased()
            {
                _refreshRequestCallback = null;
                PropertyChanged = null;
                FieldsLoaded = null;
            }

        }

        #endregion
    }
}
