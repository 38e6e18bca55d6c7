/*
 * Caches field sets by FieldSetId and hands them out to callers. Requests by key, FID group name
 * or symbol all end in the id-based GetFieldSet. That method returns a stored StaticFieldSet if
 * there is one. Otherwise it returns a per-context view of a live hub, creating and registering
 * the hub on first use. Hubs report finished snapshots back through StoreStaticSet and unregister
 * themselves through a release callback. Non-formula symbols get a ResolvingFieldSetProxy instead.
 * It resolves the symbol first and then asks the cache again, by FID group or by the default id.
 * One lock guards both dictionaries.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
    internal sealed class FieldSetCache
    {
        /// <summary>
        /// Category passed to every trace call made by the cache.
        /// </summary>
        private const string TraceCategory = "FieldSet Cache";

        /// <summary>
        /// Guards both dictionaries, including inside hub callbacks. Code holding it may take a
        /// hub's lock, which sets the lock order as _syncRoot first, hub second.
        /// </summary>
        private readonly object _syncRoot;
        /// <summary>
        /// Checked before _liveSets, so once a hub stores a static set for an id, later requests
        /// get that set rather than a view on the hub.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<FieldSetId, StaticFieldSet> _staticSets;
        /// <summary>
        /// At most one live hub per id; a hub's release callback removes its entry only if that
        /// same instance is still registered.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<FieldSetId, FieldSetHubBase> _liveSets;
        /// <summary>
        /// Used by ResolvingFieldSetProxy.MakeQuery to resolve symbols, separate from the
        /// AsyncServerConnection each GetFieldSet call receives.
        /// </summary>
        private readonly GvIpcMarketConnection _connection;

        public FieldSetCache(GvIpcMarketConnection marketConnection)
        {
            ExceptionHelpers.ThrowIfNull(marketConnection, nameof(marketConnection));

            _syncRoot = new object();
            _staticSets = new System.Collections.Generic.Dictionary<FieldSetId, StaticFieldSet>();
            _liveSets = new System.Collections.Generic.Dictionary<FieldSetId, FieldSetHubBase>();
            _connection = marketConnection;
        }

        /// <summary>
        /// Drops all cached entries without disposing the hubs. A purged hub that is later released
        /// finds no entry, or a different instance, and removes nothing.
        /// </summary>
        public void Purge()
        {
            lock (_syncRoot)
            {
                _staticSets.Clear();
                _liveSets.Clear();
            }
        }

        /// <summary>
        /// Handed to every new hub as its store callback. It adds or overwrites the entry for the
        /// set's id and traces the previous snapshot's save time when TryReplaceValue reports an
        /// earlier entry.
        /// </summary>
        [SuppressMessage("Style", "MVC022:Method name must respect Failure suffix convention for failable methods", Justification = "<Pending>")]
        private void StoreStaticSet(StaticFieldSet staticFieldSet)
        {
            // A null set gives a null Id through the ?. operator, so both cases throw here before
            // the lock is taken.
            ExceptionHelpers.ThrowIfNull(staticFieldSet?.Id, nameof(staticFieldSet.Id));

            lock (_syncRoot)
            {
                if (_staticSets.TryReplaceValue(staticFieldSet.Id, staticFieldSet, out var oldValue))
                    TraceExt.TraceInfo(TraceCategory, $"Updating cached static field set ({staticFieldSet.Id}) from {oldValue.SaveTime.ToLocalTime():G}.");
            }
        }

        /// <summary>
        /// Dispatches on the key's runtime type. A null key matches no typed arm and throws
        /// NotSupportedException with "&lt;null&gt;" in the message.
        /// </summary>
        public FieldSet GetFieldSet(AsyncServerConnection connection, FieldSetKey fieldSetKey, SyncContextKey syncContext)
        {
            return fieldSetKey switch
            {
                FidGroupFieldSetKey key => GetFieldSet(connection, key.GroupName, syncContext),
                SymbolFieldSetKey key => GetFieldSet(connection, key.Symbol, syncContext),
                DefaultFieldSetKey _ => GetFieldSet(connection, DefaultFieldSetId.Instance, syncContext),
                _ => throw new NotSupportedException("Unsupported FieldSetKey type: " + (fieldSetKey?.GetType().ToString() ?? "<null>")),
            };
        }

        /// <summary>
        /// Maps a group name to an id. Null, "" and any name FieldSetHelper treats as default all
        /// give DefaultFieldSetId.Instance; any other name gets a FidGroupFieldSetHub.SetId.
        /// </summary>
        public FieldSet GetFieldSet(AsyncServerConnection connection, string fidGroup, SyncContextKey syncContext)
        {
            FieldSetId fieldSetId;

            if (string.IsNullOrEmpty(fidGroup))
            {
                TraceExt.TraceVerbose(TraceCategory, "Requested FID Group name is null or empty: using Default Field Set.");
                fieldSetId = DefaultFieldSetId.Instance;
            }
            else if (FieldSetHelper.IsDefaultFidGroupName(fidGroup))
            {
                TraceExt.TraceVerbose(TraceCategory, "Requested FID Group name is 'default': using Default Field Set.");
                fieldSetId = DefaultFieldSetId.Instance;
            }
            else
            {
                fieldSetId = new FidGroupFieldSetHub.SetId(fidGroup);
            }

            return GetFieldSet(connection, fieldSetId, syncContext);
        }

        /// <summary>
        /// Formula symbols skip resolution and are keyed by their expression. Every other symbol
        /// gets a new, uncached proxy on each call, which resolves the symbol itself.
        /// </summary>
        public FieldSet GetFieldSet(AsyncServerConnection connection, SymbolEntity symbolEntity, SyncContextKey syncContext)
        {
            if (FormulaUtilities.IsFormulaType(symbolEntity))
                return GetFieldSet(connection, new FormulaFieldSetHub.SetId(symbolEntity.Expression), syncContext);

            return new ResolvingFieldSetProxy(symbolEntity, this, connection, syncContext);
        }

        internal FieldSet GetFieldSet(AsyncServerConnection connection, FieldSetId id, SyncContextKey syncContext)
        {
            // Checked before the lock, so a null id fails without touching the dictionaries.
            ExceptionHelpers.ThrowIfNull(id, nameof(id));

            FieldSetHubBase? newFieldSetHub = null;
            lock (_syncRoot)
            {
                // A static set is returned as is, with no per-context view, because it never
                // changes.
                if (_staticSets.TryGetValue(id, out var staticFieldSet))
                    return staticFieldSet;
                if (_liveSets.TryGetValue(id, out var fieldSetHub))
                    return fieldSetHub.GetPerContextView(syncContext);

                // The hub is built while the lock is held. An unknown id type throws here, before
                // anything is added, so the cache is left unchanged.
                newFieldSetHub = id switch
                {
                    DefaultFieldSetId _ => new DefaultFieldSetHub(connection, syncContext, StoreStaticSet!, onReleaseCallback: OnFieldSetHubReleased),
                    FidGroupFieldSetHub.SetId setId => new FidGroupFieldSetHub(connection, setId, syncContext, StoreStaticSet!, onReleaseCallback: OnFieldSetHubReleased),
                    FormulaFieldSetHub.SetId setId => new FormulaFieldSetHub(connection, setId, syncContext, StoreStaticSet!, onReleaseCallback: OnFieldSetHubReleased),
                    _ => throw new NotSupportedException($"Unknown field set id: {id}"),
                };

                // Add cannot find a duplicate here: the TryGetValue above ran under the same lock.
                _liveSets.Add(id, newFieldSetHub);

                // _syncRoot -> Field set hub lock order established
                return newFieldSetHub.GetPerContextView(syncContext);

                // Captures this call's id and hub. The ReferenceEquals check stops a late release
                // from removing a newer hub registered under the same id after a Purge.
                void OnFieldSetHubReleased()
                {
                    lock (_syncRoot)
                    {
                        if (_liveSets.TryGetValue(id, out var element) && ReferenceEquals(newFieldSetHub, element))
                            _liveSets.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only for a WithFidGroup result with a non-empty, non-default group. An
        /// empty name becomes null and gives false. A default name also gives false, with fidGroup
        /// set to null.
        /// </summary>
        internal static bool TryGetFidGroupFromResolutionResult(SymbolResolutionResult result, [MaybeNullWhen(returnValue: false)] out string fidGroup)
        {
            if (result is WithFidGroup withGroup)
            {
                fidGroup = withGroup.FidGroup.NullIfEmpty();
                if (FieldSetHelper.IsDefaultFidGroupName(fidGroup))
                {
                    fidGroup = null;
                    return false;
                }

                return fidGroup != null;
            }

            fidGroup = null;
            return false;
        }

        /// <summary>
        /// Placeholder field set used while a query of type T settles. Until then it reports the
        /// query's status and error message with empty Fields and a null Id. Once the query is
        /// Stable and valid, it switches to a field set from the owning cache and forwards that
        /// set's properties and events.
        /// </summary>
        private abstract class DelayedFieldSet<T> : FieldSet where T : class, WithSynchronizationStatus
        {
            public event FieldsLoadedEventHandler? FieldsLoaded;
            public event PropertyChangedEventHandler? PropertyChanged;


            public DelayedFieldSet(SymbolEntity symbolEntity, FieldSetCache owner, AsyncServerConnection connection, SyncContextKey syncContextKey)
            {
                ExceptionHelpers.ThrowIfNull(symbolEntity, nameof(symbolEntity));
                ExceptionHelpers.ThrowIfNull(owner, nameof(owner));
                ExceptionHelpers.ThrowIfNull(connection, nameof(connection));
                ExceptionHelpers.ThrowIfNull(syncContextKey, nameof(syncContextKey));

                _symbolEntity = symbolEntity;
                _owner = owner;
                _connection = connection;
                _syncContextKey = syncContextKey;

                // The query is made in the constructor. If it is already Stable, the switch
                // happens before the constructor returns, so no caller has subscribed to its
                // events yet. In that path the query is released only by Dispose.
                _result = MakeQuery(connection, owner, symbolEntity);
                if (_result.Status == SynchronizationStatus.Stable)
                {
                    HandleResolvedResult(_result);
                }
                else
                {
                    _result.PropertyChanged += OnQueryPropertyChanged;
                    UpdateStatus(_result);
                }
            }

            protected abstract T MakeQuery(AsyncServerConnection connection, FieldSetCache cache, SymbolEntity symbol);

            private void OnQueryPropertyChanged(object? sender, PropertyChangedEventArgs? e)
            {
                // Ignores notifications from any other sender, including a query that has already
                // been cleared.
                if (!ReferenceEquals(sender, _result))
                    return;

                if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e))
                {
                    if (_result.Status == SynchronizationStatus.Stable)
                    {
                        // The finally block unsubscribes and disposes the query even if
                        // HandleResolvedResult throws, so a settled query is never handled twice.
                        try
                        {
                            HandleResolvedResult(_result);
                        }
                        finally
                        {
                            ClearResolutionResult();
                        }

                        return;
                    }

                    UpdateStatus(_result);
                    return;
                }

                // An error message change with no status change only refreshes the stored message
                // and raises ErrorMessage.
                if (WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs.MatchesWith(e))
                {
                    _errorMessage = GetError(_result.Status, _result.ErrorMessage);
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
                }
            }

            protected abstract (bool Valid, string? ErrorMessage) IsValid(T result);

            private void UpdateStatus(WithSynchronizationStatus withStatus)
            {
                UpdateStatus(withStatus.Status, withStatus.ErrorMessage);
            }

            /// <summary>
            /// Raises nothing if neither value changed. When both change, ErrorMessage is raised
            /// before Status, so Status handlers see the new message.
            /// </summary>
            private void UpdateStatus(SynchronizationStatus status, string? errorMessage)
            {
                errorMessage = GetError(status, errorMessage);

                if (_status != status)
                {
                    _status = status;
                    if (!string.Equals(_errorMessage, errorMessage))
                    {
                        _errorMessage = errorMessage;
                        PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
                    }

                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
                }
                else if (!string.Equals(_errorMessage, errorMessage))
                {
                    _errorMessage = errorMessage;
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
                }
            }

            /// <summary>
            /// Only the Erroneous status gets a fallback text for a blank message. For example,
            /// (Synchronizing, null) stays null, while (Erroneous, " ") becomes "Unable to load
            /// fields.".
            /// </summary>
            private static string? GetError(SynchronizationStatus status, string? message)
                => status == SynchronizationStatus.Erroneous && string.IsNullOrWhiteSpace(message) ? "Unable to load fields." : message;

            /// <summary>
            /// An invalid result ends as Erroneous with the validator's message. A valid one asks
            /// the owner for the FID group's set, or for the subclass's fallback id if there is no
            /// group.
            /// </summary>
            private void HandleResolvedResult(T result)
            {
                var (valid, errorMessage) = IsValid(result);
                if (!valid)
                {
                    UpdateStatus(SynchronizationStatus.Erroneous, errorMessage);
                    return;
                }

                FieldSet fieldSet;
                if (TryGetFieldGroup(result, out var fidGroup) && !string.IsNullOrEmpty(fidGroup))
                {
                    fieldSet = _owner.GetFieldSet(_connection, fidGroup, _syncContextKey);
                }
                else
                {
                    fieldSet = _owner.GetFieldSet(_connection, GetFieldSetId(_symbolEntity), _syncContextKey);
                }

                SetUnderlyingFieldSet(fieldSet);
            }

            protected abstract bool TryGetFieldGroup(T result, [MaybeNullWhen(returnValue: false)] out string fieldGroup);

            protected abstract FieldSetId GetFieldSetId(SymbolEntity symbolEntity);

            /// <summary>
            /// These members read from the underlying set once it exists, so after the switch the
            /// proxy's own _status and _errorMessage no longer show.
            /// </summary>
            public ReadOnlyArray<FieldSpec> Fields => _underlyingFieldSet?.Fields ?? EmptyReadOnlyArray<FieldSpec>.Instance;

            public FieldSetId? Id => _underlyingFieldSet?.Id;

            public SynchronizationStatus Status => _underlyingFieldSet?.Status ?? _status;

            public string? ErrorMessage => _underlyingFieldSet != null ? _underlyingFieldSet.ErrorMessage : _errorMessage;

            /// <summary>
            /// Safe to call again: after the first call _result is null and it returns at once.
            /// </summary>
            private void ClearResolutionResult()
            {
                if (_result == null)
                    return;

                try
                {
                    _result.PropertyChanged -= OnQueryPropertyChanged;
                    if (_result is IDisposable disposableQuery)
                        disposableQuery.Dispose();
                }
                finally
                {
                    _result = null!;
                }
            }

            /// <summary>
            /// Assigns the underlying set first, so property handlers read its values. A set that
            /// is already Stable raises FieldsLoaded immediately; otherwise the proxy subscribes
            /// and relays its later events.
            /// </summary>
            private void SetUnderlyingFieldSet(FieldSet fieldSet)
            {
                _underlyingFieldSet = fieldSet;

                var propertyChangedHandler = this.PropertyChanged;
                propertyChangedHandler?.RaiseAllPropertiesChanged(this);

                if (fieldSet.Status == SynchronizationStatus.Stable)
                {
                    OnFieldSetFieldsLoaded(fieldSet);
                }
                else
                {
                    fieldSet.PropertyChanged += OnUnderlyingFieldSetPropertyChanged;
                    fieldSet.FieldsLoaded += OnFieldSetFieldsLoaded;
                }
            }

            private void OnUnderlyingFieldSetPropertyChanged(object? sender, PropertyChangedEventArgs? e)
            {
                PropertyChanged?.Invoke(this, e);
            }

            private void OnFieldSetFieldsLoaded(FieldSet fieldSet)
            {
                FieldsLoaded?.Invoke(this);
            }

            /// <summary>
            /// Releases the query, then unsubscribes from and disposes the underlying set. Calling
            /// it again does nothing.
            /// </summary>
            public void Dispose()
            {
                ClearResolutionResult();
                if (_underlyingFieldSet != null)
                {
                    try
                    {
                        _underlyingFieldSet.PropertyChanged -= OnUnderlyingFieldSetPropertyChanged;
                        _underlyingFieldSet.FieldsLoaded -= OnFieldSetFieldsLoaded;
                        _underlyingFieldSet.Dispose();
                    }
                    finally
                    {
                        _underlyingFieldSet = null;
                    }
                }
            }

            /// <summary>
            /// Holds the query from construction until it settles or the proxy is disposed.
            /// </summary>
            private T? _result;
            private FieldSet? _underlyingFieldSet;
            private SynchronizationStatus _status;
            private string? _errorMessage;
            private readonly SymbolEntity _symbolEntity;
            private readonly FieldSetCache _owner;
            private readonly AsyncServerConnection _connection;
            private readonly SyncContextKey _syncContextKey;
        }

        private sealed class ResolvingFieldSetProxy
            : DelayedFieldSet<SymbolResolutionResult>
        {
            public ResolvingFieldSetProxy(SymbolEntity symbolEntity, FieldSetCache owner, AsyncServerConnection connection, SyncContextKey syncContextKey)
                : base(symbolEntity, owner, connection, syncContextKey)
            {
            }

            /// <summary>
            /// Used when resolution yields no FID group.
            /// </summary>
            protected override FieldSetId GetFieldSetId(SymbolEntity symbolEntity) => DefaultFieldSetId.Instance;

            protected override (bool Valid, string? ErrorMessage) IsValid(SymbolResolutionResult result)
            {
                // A null result fails the pattern and takes the invalid branch.
                return result is { IsValidSymbol: true } ? (true, null) : (false, $"Invalid symbol {result.Symbol}");
            }

            /// <summary>
            /// Resolves through the owning cache's market connection; the connection argument is
            /// not used here.
            /// </summary>
            protected override SymbolResolutionResult MakeQuery(AsyncServerConnection connection, FieldSetCache cache, SymbolEntity symbol)
                => cache._connection.Resolve(symbol);

            protected override bool TryGetFieldGroup(SymbolResolutionResult result, [MaybeNullWhen(returnValue: false)] out string fieldGroup)
            {
                fieldGroup = result.TryGetFidGroup();
                // An empty group counts as no group.
                return !string.IsNullOrEmpty(fieldGroup);
            }
        }
    }
}
