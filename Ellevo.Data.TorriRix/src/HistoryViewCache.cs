/*
 * Caches history view specs per key, building each from column records returned by a remote query
 * together with a field subset supplied separately. Live loaders are created through a
 * live-and-static cache; each loader lazily creates one hub that runs the column query and
 * produces per-context results. A key's field subset is registered through GetOrAddFieldSetInfo
 * and pushed into any live loader that already exists. A spec is built only once a fresh query
 * result and the field subset are both present, and until the subset arrives the hub marks its
 * local status Uninitialized. Purge drops subset infos and cached specs together.
 */
using Ellevo.Connectivity.AvalancheClient;
using QuadeRex;
using QuadeRex.Collections;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
namespace Ellevo.Data.TorriRix
{
    internal partial class HistoryViewCache : IHistoryViewSpecCache
    {
        /// <summary>
        /// Used only when a live loader first creates its hub, to reach the connection that runs
        /// the column query.
        /// </summary>
        private readonly GvIpcMarketConnection _connection;
        private readonly HistoryViewSpecCache _viewsCache;
        /// <summary>
        /// Field subsets by key, guarded by locking the dictionary itself and kept apart from the
        /// view cache so a subset can be registered before or after a loader exists.
        /// </summary>
        private readonly Dictionary<HistoryViewSpecKey, FieldSubsetInfo> _infosCache;

        public HistoryViewCache(GvIpcMarketConnection connection)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _infosCache = new Dictionary<HistoryViewSpecKey, FieldSubsetInfo>();
            // Factories the cache calls to start a live loader for a key and to wrap a finished
            // spec as a static entry.
            _viewsCache = new HistoryViewSpecCache(
                MakeLiveViewSpecLoaderInstance,
                MakeStaticViewSpecInstance
                );
        }

        public SynchronizedResult<HistoryViewSpec> GetViewSpec(HistoryViewSpecKey viewSpecKey, SyncContextKey syncContext)
        {
            return _viewsCache.Get(viewSpecKey, syncContext);
        }

        public bool TryGetCachedViewSpec(HistoryViewSpecKey viewSpecKey, out HistoryViewSpec viewSpec)
        {
            lock (_viewsCache)
            {
                // Only static entries count here; a key that has just a live loader reports false.
                if (_viewsCache.TryGetStaticInstance(viewSpecKey, out StaticHistoryViewSpec staticInstance))
                {
                    viewSpec = staticInstance.Result;
                    return true;
                }
                else
                {
                    viewSpec = null!;
                    return false;
                }
            }
        }

        public bool TryGetFieldSetInfo(HistoryViewSpecKey viewSpecKey, out FieldSubsetInfo fieldSetInfo)
        {
            lock (_infosCache)
            {
                return _infosCache.TryGetValue(viewSpecKey, out fieldSetInfo);
            }
        }

        public void Purge()
        {
            // Both caches are cleared under the info lock, so GetOrAddFieldSetInfo, which holds
            // the same lock while it touches the view cache, cannot interleave with the purge.
            lock (_infosCache)
            {
                _infosCache.Clear();
                _viewsCache.Purge();
            }
        }

        public FieldSubsetInfo GetOrAddFieldSetInfo(HistoryViewSpecKey viewSpecKey, IEnumerable<FieldWithSpec> fields)
        {
            lock (_infosCache)
            {
                // The first subset registered for a key wins; later calls with different fields
                // get the existing one back.
                if (_infosCache.TryGetValue(viewSpecKey, out var infos))
                {
                    return infos;
                }
                infos = new FieldSubsetInfo(viewSpecKey.FieldSetId, viewSpecKey.AggregationType, fields);
                _infosCache[viewSpecKey] = infos;

                // A loader that already exists gets the subset now; loaders created later read it
                // from the info cache in GetPerContextView.
                if (_viewsCache.TryGetLiveInstance(viewSpecKey, out var viewSpecInstance))
                {
                    viewSpecInstance.SetInfo(infos);
                }
                return infos;
            }
        }
        /// <summary>
        /// The loader receives this cache so it can reach the connection and the info cache.
        /// </summary>
        private LiveHistoryViewSpec MakeLiveViewSpecLoaderInstance(
            HistoryViewSpecKey key,
            object? createState,
            Action onReleased,
            Action<HistoryViewSpec> onLoaded)
        {
            return new LiveHistoryViewSpec(key, this, onReleased, onLoaded);
        }

        private StaticHistoryViewSpec MakeStaticViewSpecInstance(HistoryViewSpecKey key, HistoryViewSpec payload)
        {
            return new StaticHistoryViewSpec(payload);
        }

        private partial class LiveHistoryViewSpec : LiveCacheInstance<SynchronizedResult<HistoryViewSpec>>
        {
            private readonly object _syncRoot;
            private readonly HistoryViewSpecKey _key;
            private readonly Action _onReleased;
            private readonly Action<HistoryViewSpec> _onLoaded;
            private readonly HistoryViewCache _cache;
            /// <summary>
            /// Created on the first GetPerContextView and then kept, so every context is served by
            /// the same hub.
            /// </summary>
            private LiveHistoryViewSpecHub? _hub;
            /// <summary>
            /// Set at most once, either from the info cache when the hub is made or through
            /// SetInfo.
            /// </summary>
            private FieldSubsetInfo? _fieldSetInfo;
            public LiveHistoryViewSpec(
                HistoryViewSpecKey key,
                HistoryViewCache cache,
                Action onReleased,
                Action<HistoryViewSpec> onLoaded)
            {
                _key = key ?? throw new ArgumentNullException(nameof(key));
                _cache = cache ?? throw new ArgumentNullException(nameof(cache));
                _onLoaded = onLoaded ?? throw new ArgumentNullException(nameof(onLoaded));
                _onReleased = onReleased;
                _syncRoot = new object();
            }

            public SynchronizedResult<HistoryViewSpec> GetPerContextView(SyncContextKey syncContext)
            {
                // Looked up before taking _syncRoot so this path never waits for the info lock
                // while holding the loader lock; GetOrAddFieldSetInfo takes the two locks in the
                // opposite order through SetInfo.
                var foundInfo = _cache.TryGetFieldSetInfo(_key, out var fieldSetInfo);
                lock (_syncRoot)
                {
                    if ((_hub == null))
                    {
                        if (_fieldSetInfo == null &&
                            foundInfo)
                        {
                            _fieldSetInfo = fieldSetInfo;
                        }
                        // The hub's home context is whichever sync context asks first.
                        _hub = new LiveHistoryViewSpecHub(_cache._connection, syncContext, _key, _fieldSetInfo, _onReleased, _onLoaded);
                    }
                    return _hub.GetPerContextView(syncContext);
                }
            }

            public void SetInfo(FieldSubsetInfo setInfo)
            {
                lock (_syncRoot)
                {
                    // Setting the same instance again does nothing; a different instance after the
                    // first throws.
                    if (setInfo != _fieldSetInfo)
                    {
                        if (_fieldSetInfo != null)
                        {
                            throw new InvalidOperationException("FieldSubsetInfo in a HistoryViewSpec loader can only be set once.");
                        }
                        _fieldSetInfo = setInfo;
                        // Without a hub yet, the stored subset is handed to the hub when
                        // GetPerContextView creates it.
                        _hub?.Update(_fieldSetInfo);
                    }
                }
            }

            private sealed partial class LiveHistoryViewSpecHub : LiveResultHubBase<HistoryViewSpec, SynchronizedResult<HistoryViewSpec>, SynchronizedResult<IEnumerable<TabularViewColumnRecord>>>
            {
                private readonly Action _onReleased;
                private readonly Action<HistoryViewSpec> _onLoaded;
                /// <summary>
                /// Null until a subset arrives; while null, TryHandleQueryResult builds no spec.
                /// </summary>
                private FieldSubsetInfo? _fieldSubsetInfo;

                protected override string DebugInstanceName => "history view-spec loader";

                public LiveHistoryViewSpecHub(
                    GvIpcMarketConnection marketConnection,
                    SyncContextKey homeContext,
                    HistoryViewSpecKey viewSpecKey,
                    FieldSubsetInfo? fieldSetInfo,
                    Action onReleased,
                    Action<HistoryViewSpec> onLoaded,
                    Action<string, int?>? onError = null
                    ) : base(homeContext, onError)
                {
                    if (marketConnection == null)
                    {
                        throw new ArgumentNullException(nameof(marketConnection));
                    }
                    _fieldSubsetInfo = fieldSetInfo;
                    _onReleased = onReleased;
                    _onLoaded = onLoaded;
                    // The column query is built once per hub and filtered to this key.
                    Query = MakeColumnQuery(marketConnection.AvalancheConnection, viewSpecKey);
                }

                protected override SynchronizedResult<HistoryViewSpec> CreatePerContextView(SyncContextKey syncContext, Action onReleased, SynchronizationStatus status, string? errorMessage, int? errorCode)
                {
                    return new LiveSynchronizedResultPerContextView<HistoryViewSpec>(syncContext, onReleased, status, errorMessage, errorCode);
                }

                protected override SynchronizedResult<HistoryViewSpec> CreateStaticView(HistoryViewSpec? result, SynchronizationStatus status, string? errorMessage, int? errorCode)
                {
                    return new StaticHistoryViewSpec(status, errorMessage, errorCode, result);
                }

                protected override void UpdatePerContextView(SynchronizedResult<HistoryViewSpec> viewInstance, HistoryViewSpec? result, SynchronizationStatus status, string? errorMessage, int? errorCode)
                {
                    // Local readiness depends only on whether a subset is known, and it is
                    // combined with the query status so that views reflect a missing subset as
                    // well as the query state.
                    var localStatus = _fieldSubsetInfo != null
                        ? SynchronizationStatus.Fresh
                        : SynchronizationStatus.Uninitialized;
                    var resultStatus = status.GetAggregatedStatus(localStatus);
                    base.UpdatePerContextView(viewInstance, result, resultStatus, errorMessage, errorCode);
                }

                protected override void OnResult(HistoryViewSpec result)
                {
                    _onLoaded(result);
                }

                protected override void OnReleased()
                {
                    base.OnReleased();
                    _onReleased?.Invoke();
                }

                protected override bool TryHandleQueryResult(SynchronizedResult<IEnumerable<TabularViewColumnRecord>> query, out HistoryViewSpec? result)
                {
                    // A spec is built only from a fresh query with a known subset; any other
                    // status, a missing subset or a null query result yields no result.
                    if (query.Status == SynchronizationStatus.Fresh && _fieldSubsetInfo != null)
                    {
                        var columns = query.Result?.ToReadOnlyArray() ?? default;
                        if (!columns.IsDefault)
                        {
                            var builder = new HistoryViewSpecBuilder(columns, _fieldSubsetInfo);
                            result = builder.Build();
                            return true;
                        }
                    }

                    result = null;
                    return false;
                }

                private SynchronizedResult<IEnumerable<TabularViewColumnRecord>> MakeColumnQuery(IAvalancheConnection connection, HistoryViewSpecKey viewSpecKey)
                {
                    var query = connection
                        .GetHistoryViewColumns()
                        .Where(CreateWhereExpression(viewSpecKey))
                        .Select(CreateSelectExpression());
                    return new SynchronizedResultFromAsyncQuery<TabularViewColumnRecord>(query, true);
                }

                public void Update(FieldSubsetInfo subsetInfo)
                {
                    // A null subset is ignored. Otherwise the assignment and re-evaluation are
                    // posted to the hub's home context, so the subset changes on the context that
                    // evaluates results, and this call returns before they run.
                    if (subsetInfo != null)
                    {
                        ((SynchronizationContext)HomeContext).Post(state =>
                        {
                            _fieldSubsetInfo = subsetInfo;
                            EvaluateResult();
                        }, null);
                    }
                }
            }
        }

        /// <summary>
        /// Turns column records into column specs by matching each record's field key to a field in
        /// the subset by name.
        /// </summary>
        private class HistoryViewSpecBuilder : TabularViewSpecBuilder<HistoryViewSpec, HistoryViewColumnSpec>
        {
            private readonly FieldSubsetInfo? _fieldSubsetInfo;

            public HistoryViewSpecBuilder(ReadOnlyArray<TabularViewColumnRecord> columns, FieldSubsetInfo? fieldSubsetInfo)
                : base(columns, fieldSubsetInfo?.FieldSetId)
            {
                _fieldSubsetInfo = fieldSubsetInfo;
            }

            protected override bool TryGetFieldInfo(string fieldKey, out FieldSpec spec, out Field field)
            {
                // Takes the first subset field whose name equals the key; an empty entry means no
                // match, and false is returned.
                var fieldInfo = _fieldSubsetInfo.Fields.FirstOrDefault(f => f.Field.Name == fieldKey);
                if (!fieldInfo.IsEmpty)
                {
                    field = fieldInfo.Field;
                    spec = fieldInfo.Spec;
                    return true;
                }
                else
                {
                    field = null!;
                    spec = default;
                    return false;
                }
            }

            protected override HistoryViewSpec CreateViewSpec(ReadOnlyArray<HistoryViewColumnSpec> columns)
            {
                Debug.Assert(_fieldSubsetInfo != null);
                // Id and aggregation are taken from the subset.
                return new HistoryViewSpecImpl(_fieldSubsetInfo.FieldSetId, _fieldSubsetInfo.Aggregation, _viewSpecName!, columns);
            }

            protected override HistoryViewColumnSpec MakeColumnSpec(in TabularViewColumnRecord record, TabularViewDerivation derivation, FieldSpec fieldSpec, Field field, ColumnAttributeCollection attributes)
            {
                Debug.Assert(field != null);
                // The record's own description wins; the field spec's description is the fallback
                // when the record has none.
                var description = record.Description ?? fieldSpec.Description;
                return new HistoryViewColumnSpecImpl(field, record.Name, description, record.Ordinal, attributes, derivation);
            }
        }

        /// <summary>
        /// Immutable spec: the field-set id must not be null, while name and columns are stored as
        /// given.
        /// </summary>
        private sealed class HistoryViewSpecImpl : HistoryViewSpec, TabularViewSpec<HistoryViewColumnSpec>
        {
            public HistoryViewSpecImpl(FieldSetId fieldSetId, AggregationType aggregationType, string name, ReadOnlyArray<HistoryViewColumnSpec> columns)
            {
                Id = fieldSetId ?? throw new ArgumentNullException(nameof(fieldSetId));
                AggregationType = aggregationType;
                Name = name;
                Columns = columns;
            }

            public FieldSetId Id
            {
                get;
            }

            public string Name
            {
                get;
            }

            public AggregationType AggregationType
            {
                get;
            }

            public ReadOnlyArray<HistoryViewColumnSpec> Columns
            {
                get;
            }
        }

        /// <summary>
        /// Immutable column spec holding the values exactly as the builder passes them.
        /// </summary>
        private sealed class HistoryViewColumnSpecImpl : HistoryViewColumnSpec, TabularViewColumnSpec
        {
            public Field Field
            {
                get;
            }

            public string Name
            {
                get;
            }

            public string Description
            {
                get;
            }

            public int? Ordinal
            {
                get;
            }

            public ColumnAttributeCollection Attributes
            {
                get;
            }

            public TabularViewDerivation Derivation
            {
                get;
            }

            public HistoryViewColumnSpecImpl(Field field, string name, string? description, int? ordinal, ColumnAttributeCollection attributes, TabularViewDerivation derivation)
            {
                Field = field;
                Name = name;
                Description = description;
                Ordinal = ordinal;
                Attributes = attributes;
                Derivation = derivation;
            }
        }

        /// <summary>
        /// Wraps either a finished spec or a status with optional error details and result, as used
        /// for the hub's static views.
        /// </summary>
        private class StaticHistoryViewSpec : StaticSynchronizedResult<HistoryViewSpec>
        {
            public StaticHistoryViewSpec(HistoryViewSpec result)
                : base(result)
            {
            }

            public StaticHistoryViewSpec(SynchronizationStatus status, string? errorMessage = default, int? errorCode = default, HistoryViewSpec? result = default)
                : base(status, errorMessage, errorCode, result)
            {
            }
        }

        /// <summary>
        /// Binds the generic live-and-static cache to this file's key, loader and wrapper types;
        /// the expiration interval is passed through, and the constructor above supplies none.
        /// </summary>
        private class HistoryViewSpecCache : LiveAndStaticCache<HistoryViewSpecKey, SynchronizedResult<HistoryViewSpec>, LiveHistoryViewSpec, StaticHistoryViewSpec, HistoryViewSpec>
        {
            public HistoryViewSpecCache(
                MakeLiveInstanceHandler makeLiveInstanceHandler,
                MakeStaticInstanceHandler makeStaticInstanceHandler,
                TimeSpan? expirationInterval = null)
                : base(makeLiveInstanceHandler, makeStaticInstanceHandler, expirationInterval)
            {
            }
        }
    }
}
