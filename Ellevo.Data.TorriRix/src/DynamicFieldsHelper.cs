/*
 * Builds the field collection for one field set and aggregation type, either once a field set
 * resolves or at once from specs the caller supplies. The private constructor subscribes to the
 * field set's resolution. OnFieldSetResolved sends a synchronized field set to UpdateFromFieldInfo
 * and a rejected one to SetError, then ends the subscription, disposes an owned field set and
 * raises change notifications for every property. UpdateFromFieldInfo adds bid and ask to a
 * selection that names a simulated midpoint, builds the collection and caches its view spec. It
 * also sets up a midpoint simulator from the top-level bid and ask fields.
 */
namespace Ellevo.Data.TorriRix
{
    using Ellevo.Connectivity.IpcClient;
    using QuadeRex;
    using QuadeRex.Collections;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    public sealed class DynamicFieldsHelper : WithSynchronizationStatus, INotifyPropertyChanged, IDisposable, HistoryViewSpecProvider, WithFieldSetId
    {
        private readonly IHistoryViewSpecCache _historyViewSpecCache;
        private readonly IEnumerable<string> _selectedFields;
        private readonly bool _permitKeyFieldInList;
        private readonly FieldSupportCheckFactory _fieldSupportCheckerFactory;
        /// <summary>
        /// True only when the helper fetched the field set itself through the connection
        /// constructor; the helper then disposes it after resolution or in Dispose.
        /// </summary>
        private readonly bool _disposeFieldSet;
        private FieldSetId _fieldSetId;
        /// <summary>
        /// Subscription to the field set's resolution; it is cleared once a non-Synchronizing
        /// status arrives, so a null here means resolution finished or no subscription was made.
        /// </summary>
        private StatusResolver<FieldSet> _fieldSetResolver;
        /// <summary>
        /// Starts empty so HasQueryFields stays false until a non-empty selection is built.
        /// </summary>
        private CustomField[] _queryFields;
        private bool _disposed;

        /// <summary>
        /// The state starts as Synchronizing with empty Fields. The subscription is made last, so
        /// every member that OnFieldSetResolved reads is already set.
        /// </summary>
        private DynamicFieldsHelper(FieldSet fieldSet, bool disposeFieldSet, IHistoryViewSpecCache historyViewSpecCache, AggregationType aggregationType, IEnumerable<string> selectedFields, bool permitKeyFieldInList = false, FieldSupportCheckFactory fieldSupportCheckerFactory = null)
        {
            _disposeFieldSet = disposeFieldSet;
            // Only this path demands a cache; the FieldSetId constructor leaves it null, and
            // GetHistoryViewSpec then returns a Rejected result.
            _historyViewSpecCache = historyViewSpecCache ?? throw new ArgumentNullException(nameof(historyViewSpecCache));
            _selectedFields = selectedFields;
            _permitKeyFieldInList = permitKeyFieldInList;
            _fieldSupportCheckerFactory = fieldSupportCheckerFactory;
            _queryFields = QuadeRex.Collections.EmptyArray<CustomField>.Instance;
            AggregationType = aggregationType;
            Fields = FieldsCollectionHelper.Empty;
            Status = SynchronizationStatus.Synchronizing;
            _fieldSetId = fieldSet.Id;

            _fieldSetResolver = fieldSet.OnResolved(OnFieldSetResolved);
        }

        internal DynamicFieldsHelper(FieldSet fieldSet, IHistoryViewSpecCache historyViewSpecCache, AggregationType aggregationType, IEnumerable<string> selectedFields, bool permitKeyFieldInList = false, FieldSupportCheckFactory fieldSupportCheckerFactory = null)
            : this(fieldSet, false, historyViewSpecCache, aggregationType, selectedFields, permitKeyFieldInList, fieldSupportCheckerFactory)
        {
        }

        /// <summary>
        /// Passes true for disposeFieldSet, so this helper owns the field set it fetched from the
        /// connection.
        /// </summary>
        internal DynamicFieldsHelper(GvIpcMarketConnection owner, FieldSetKey fieldSetKey, IHistoryViewSpecCache historyViewSpecCache, AggregationType aggregationType, IEnumerable<string> selectedFields, bool permitKeyFieldInList = false, FieldSupportCheckFactory fieldSupportCheckerFactory = null)
        :   this(owner.GetFieldSet(fieldSetKey), true, historyViewSpecCache, aggregationType, selectedFields, permitKeyFieldInList, fieldSupportCheckerFactory)
        {
        }

        /// <summary>
        /// Synchronous path with no resolver and no cache: Status and ErrorMessage come straight
        /// from UpdateFromFieldInfo.
        /// </summary>
        internal DynamicFieldsHelper(FieldSetId fieldSetId, ReadOnlyArray<FieldSpec> fields, AggregationType aggregationType, IEnumerable<string> selectedFields, bool permitKeyFieldInList = false, FieldSupportCheckFactory fieldSupportCheckerFactory = null)
        {
            _selectedFields = selectedFields;
            _permitKeyFieldInList = permitKeyFieldInList;
            _fieldSupportCheckerFactory = fieldSupportCheckerFactory;
            AggregationType = aggregationType;

            _queryFields = QuadeRex.Collections.EmptyArray<CustomField>.Instance;
            this._fieldSetId = fieldSetId;
            this.UpdateFromFieldInfo(_fieldSetId, fields);
        }

        private void OnFieldSetResolved(FieldSet fieldSet)
        {
            // The id is copied before the status check, so FieldSetId follows the field set even
            // while it is still synchronizing.
            _fieldSetId = fieldSet.Id;

            var status = fieldSet.Status;
            // Still synchronizing: the subscription stays open and no notification is raised, so a
            // later callback can finish the work.
            if (status == SynchronizationStatus.Synchronizing)
                return;

            try
            {
                switch (status)
                {
                    case SynchronizationStatus.Synchronized:
                        UpdateFromFieldInfo(_fieldSetId, fieldSet.Fields);
                        break;

                    case SynchronizationStatus.Rejected:
                    {
                        var msg = fieldSet.ErrorMessage?.Trim();
                        // A null, empty or whitespace-only error message from the field set falls
                        // back to the generic aggregation message.
                        SetError(!string.IsNullOrEmpty(msg) ? msg! : $"The symbol does not support {AggregationType} aggregation.");
                        break;
                    }
                }
            }
            finally
            {
                // This runs in finally, so the subscription ends and an owned field set is
                // disposed even when UpdateFromFieldInfo throws or the status is neither
                // Synchronized nor Rejected.
                if (_fieldSetResolver != null)
                {
                    _fieldSetResolver.Dispose();
                    _fieldSetResolver = null;
                }

                if (_disposeFieldSet)
                    fieldSet.Dispose();
            }

            // Reached only when no exception escaped, so a failed update raises no notification.
            if (PropertyChanged is { } handler)
                NotifyPropertyChangedHelpers.RaiseAllPropertiesChanged(handler, this);
        }

        private void UpdateFromFieldInfo(FieldSetId fieldSetId, ReadOnlyArray<FieldSpec> fields)
        {
            // With no factory the custom check is null and the collection helpers get no extra
            // filter.
            var customIsSupportedCheck = _fieldSupportCheckerFactory?.Invoke(fieldSetId, fields, AggregationType, _permitKeyFieldInList);
            var selectedFieldsForSimulation = EnsureSimulationRequiredFields(fieldSetId, fields, _selectedFields, AggregationType, customIsSupportedCheck);
            var selection = FieldsCollectionHelper.CreateFieldsCollection(
                fieldSetId,
                fields,
                AggregationType,
                selectedFieldsForSimulation,
                out var historicKeyField,
                permitKeyFieldInList: _permitKeyFieldInList,
                customIsSupportedCheck: customIsSupportedCheck);

            // Null when the collection reports no historic key field.
            HistoricKeyField = historicKeyField?.Key;

            // An empty selection is rejected, and Fields and _queryFields keep their earlier
            // values.
            if (selection.Count > 0)
            {
                Fields = selection;
                _queryFields = FieldSetHelper.GetQueryFields(selection.Specs).ToArray();
                // Stored under the same (field set id, aggregation type) key that
                // GetHistoryViewSpec later looks up.
                _historyViewSpecCache?.GetOrAddFieldSetInfo(new HistoryViewSpecKey(fieldSetId, AggregationType), Fields.GetFieldsWithSpecs());
                MidPointSimulator = TryGetMidPointSimulator(Fields);
                SetStable();
            }
            else
            {
                SetError($"The symbol does not support {AggregationType} aggregation.");
            }

            // Local copy of the internal static TryGetMidPointSimulator, with the same rules.
            static MidPointHelper? TryGetMidPointSimulator(FieldsCollection fields)
            {
                Field? bidPrice = null;
                Field? askPrice = null;
                foreach (var f in fields)
                {
                    // A midpoint field whose spec is not simulated means the source already sends
                    // a midpoint, so none is simulated. A midpoint field with no matching spec
                    // does not stop the search.
                    if (f.IsInRole(FieldRole.MidPoint) && fields.Specs.FirstOrNull(s => s.Name == f.Name) is { IsSimulated: false })
                        return null;

                    switch (f.Role)
                    {
                        // Only fields with no role group count, and the last such bid or ask wins.
                        case FieldRole.BidPrice when string.IsNullOrEmpty(f.RoleGroup):
                            bidPrice = f;
                            break;

                        case FieldRole.AskPrice when string.IsNullOrEmpty(f.RoleGroup):
                            askPrice = f;
                            break;
                    }
                }

                return bidPrice is not null && askPrice is not null ? MidPointHelper.TryMake(bidPrice, askPrice, SpecialFields.MidPoint) : null;
            }
        }

        /// <summary>
        /// Returns null when a real midpoint exists or when either top-level bid or ask is missing.
        /// Otherwise MidPointHelper.TryMake decides.
        /// </summary>
        internal static MidPointHelper? TryGetMidPointSimulator(FieldsCollection fields)
        {
            Field? bid = null;
            Field? ask = null;
            foreach (var field in fields)
            {
                if (field.IsInRole(FieldRole.MidPoint) && fields.Specs.FirstOrNull(s => s.Name == field.Name) is { IsSimulated: false })
                    return null;

                if (!string.IsNullOrEmpty(field.RoleGroup))
                    continue;

                if (field.Role == FieldRole.BidPrice)
                    bid = field;
                else if (field.Role == FieldRole.AskPrice)
                    ask = field;
            }

            if (bid is null || ask is null)
                return null;

            return MidPointHelper.TryMake(bid, ask, SpecialFields.MidPoint);
        }

        /// <summary>
        /// A null selection is returned unchanged; only a non-null selection can get bid and ask
        /// added.
        /// </summary>
        private IEnumerable<string> EnsureSimulationRequiredFields(FieldSetId fieldSetId, ReadOnlyArray<FieldSpec> fields, IEnumerable<string> selectedFields, AggregationType aggregationType, IsFieldSupportedCheckHandler customIsSupportedCheck)
        {
            if (selectedFields is not null)
            {
                return EnsureSimulationRequiredFieldsCore(fieldSetId, fields, selectedFields, aggregationType, customIsSupportedCheck);
            }

            return selectedFields;
        }

        internal static IEnumerable<string> EnsureSimulationRequiredFieldsCore(
            FieldSetId fieldSetId,
            ReadOnlyArray<FieldSpec> fields,
            IEnumerable<string> selectedFields,
            AggregationType aggregationType,
            IsFieldSupportedCheckHandler customIsSupportedCheck)
        {
            string? min = null;
            string? max = null;
            var midPointWasSelected = false;
            // Only supported specs are scanned, and the last bid and ask names win. The flag is
            // set when they include a simulated midpoint spec with the default midpoint name,
            // whatever the caller selected.
            var fieldsWithSpecs = FieldsCollectionHelper.SelectSupported(fieldSetId, fields, aggregationType.AsFieldQueryTypeSupport(), customIsSupportedCheck);
            foreach (var fieldSpec in fieldsWithSpecs)
            {
                if (fieldSpec.IsInRole(FieldRole.BidPrice))
                    min = fieldSpec.Name;

                if (fieldSpec.IsInRole(FieldRole.AskPrice))
                    max = fieldSpec.Name;

                if (fieldSpec.IsInRole(FieldRole.MidPoint) && fieldSpec.IsSimulated)
                {
                    if (string.Equals(fieldSpec.Name, DefaultFieldSpecs.MidPoint.Name))
                        midPointWasSelected = true;
                }
            }

            // Example: if the supported specs hold bid B, ask A and the simulated default
            // midpoint, the selection goes through EnsureBidAskPresent with B and A; otherwise it
            // is returned as is.
            return midPointWasSelected ? EnsureBidAskPresent(min, max, selectedFields) : selectedFields;
        }

        /// <summary>
        /// A lazy iterator: it yields the selection unchanged, then adds min and max only when the
        /// selection holds the default midpoint name, skipping any already present (ordinal,
        /// case-sensitive). Example: selection [midpoint, X] with min B and max A yields midpoint,
        /// X, B, A; if B was already selected only A is added.
        /// </summary>
        internal static IEnumerable<string> EnsureBidAskPresent(string? min, string? max, IEnumerable<string> selectedFields)
        {
            var midPointSelected = false;

            foreach (var selected in selectedFields)
            {
                if (string.Equals(selected, DefaultFieldSpecs.MidPoint.Name))
                    midPointSelected = true;

                if (string.Equals(min, selected))
                    min = null;

                if (string.Equals(max, selected))
                    max = null;

                yield return selected;
            }

            if (!midPointSelected)
                yield break;

            if (min is not null)
                yield return min;

            if (max is not null)
                yield return max;
        }

        /// <summary>
        /// Clears any earlier error so a later success does not keep a stale message.
        /// </summary>
        private void SetStable()
        {
            ErrorMessage = null;
            Status = SynchronizationStatus.Synchronized;
        }

        private void SetError(string msg)
        {
            ErrorMessage = msg;
            Status = SynchronizationStatus.Rejected;
        }

        /// <summary>
        /// Falls back to empty storage when Fields is null.
        /// </summary>
        public CustomFieldsStorage CreateStorage() => Fields != null ? new CustomFieldsStorage(Fields, 0) : new CustomFieldsStorage(EmptyEnumerable<Field>.Instance, 0);

        public bool HasQueryFields => _queryFields.Length > 0;

        public string? HistoricKeyField { get; private set; }

        public IEnumerable<CustomField> QueryFields => _queryFields;

        public FieldSetId FieldSetId => _fieldSetId;

        FieldSetId WithFieldSetId.Id => _fieldSetId;

        public FieldsCollection? Fields { get; private set; }

        /// <summary>
        /// Yields every field and inserts the simulator's midpoint field right after the point
        /// where both bid and ask in its role group have been seen, or at the end if they never
        /// both appear. Example: Bid, Last, Ask, Vol yields Bid, Last, Ask, midpoint, Vol.
        /// </summary>
        public IEnumerable<Field> GetAvailableFields()
        {
            if (Fields is null)
                yield break;

            var hadMin = false;
            var hadMax = false;
            var midPointField = MidPointSimulator?.Field;

            foreach (var f in Fields)
            {
                yield return f;

                if (midPointField is not null)
                {
                    hadMin |= f.IsInRole(midPointField.RoleGroup, FieldRole.BidPrice);
                    hadMax |= f.IsInRole(midPointField.RoleGroup, FieldRole.AskPrice);

                    if (hadMin && hadMax)
                    {
                        yield return midPointField;
                        // Nulling the local stops a second yield, both here and after the loop.
                        midPointField = null;
                    }
                }
            }

            if (midPointField is not null)
                yield return midPointField;
        }

        public Field? DefaultField => Fields?.DefaultField;

        public MidPointHelper? MidPointSimulator { get; private set; }

        public SynchronizationStatus Status { get; private set; }

        public string? ErrorMessage { get; private set; }

        public AggregationType AggregationType { get; }

        public FieldQueryTypeSupport QueryTypeSupport => AggregationType.AsFieldQueryTypeSupport();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Helpers built from a FieldSetId have no cache, so they return a static Rejected result
        /// instead of a lookup.
        /// </summary>
        public SynchronizedResult<HistoryViewSpec> GetHistoryViewSpec()
        {
            if (_historyViewSpecCache is null)
                return SynchronizedResultHelpers.MakeStatic<HistoryViewSpec>(SynchronizationStatus.Rejected, "Operation is not supported for this type of dynamic fields helper.");
            var key = new HistoryViewSpecKey(_fieldSetId, AggregationType);
            return _historyViewSpecCache.GetViewSpec(key, SyncContextKey.Current);
        }

        /// <summary>
        /// A second call does nothing. Handlers are dropped first so no notification fires after
        /// disposal.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                PropertyChanged = null;

                if (_fieldSetResolver != null)
                {
                    // When resolution has not yet happened, an owned field set is disposed here
                    // through the resolver's status provider; after resolution the finally block
                    // has already done so.
                    if (_disposeFieldSet)
                        _fieldSetResolver.StatusProvider.Dispose();
                    _fieldSetResolver.Dispose();
                    _fieldSetResolver = null;
                }

                _disposed = true;
            }
        }
    }
}
