/*
 * Keeps a live forward-curve query for one symbol and exposes its rows and field values to
 * subscribers registered by request ID. The abstract base stores three maps of subscribers and
 * makes Refresh and Dispose no-ops once disposed. AdviseForwardCurveSubscription first resolves
 * the symbol's field set, either at once or when its status leaves None. It then builds a column
 * list and index map from the requested fields, opens a filtered advise query, and forwards the
 * query's changes as PropertyChanged events. EnableFields and some Refresh calls tear all of this
 * down and start again, so column indexes are only valid for the current query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;
using Storm.Layout;

namespace Storm.NewRtd
{
    /// <summary>
    /// Base for one forward-curve subscription; derived classes supply the data source, status and
    /// rows, while this class only tracks who is subscribed and the disposed flag.
    /// </summary>
    abstract class ForwardCurveSubscription : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Per-request subscriptions to a field for a given month; a repeated request ID overwrites
        /// the earlier entry.
        /// </summary>
        private readonly Dictionary<RequestID, FieldDate> _subscribed;
        private readonly Dictionary<RequestID, string> _dateSubscriptions;
        private readonly Dictionary<RequestID, string> _effectiveDateSubscriptions;

        public abstract DownloadStatus Status { get; }

        public abstract string ErrorMessage { get; }

        public abstract IList<FieldValues> Result { get; }

        public ForwardCurveSubscriptionInfo Info { get; }


        public ForwardCurveSubscription(ForwardCurveSubscriptionInfo info)
        {
            Info = info;
            _subscribed = new Dictionary<RequestID, FieldDate>();
            _dateSubscriptions = new Dictionary<RequestID, string>();
            _effectiveDateSubscriptions = new Dictionary<RequestID, string>();
        }

        public IEnumerable<KeyValuePair<RequestID, FieldDate>> Subscribed => _subscribed;

        public IEnumerable<KeyValuePair<RequestID, string>> DateSubscriptions => _dateSubscriptions;

        public IEnumerable<KeyValuePair<RequestID, string>> EffectiveDateSubscriptions => _effectiveDateSubscriptions;

        /// <summary>
        /// Only month and date subscriptions count here; effective-date subscriptions alone leave
        /// this false.
        /// </summary>
        public bool HasSubscriptions => _subscribed.Count > 0 || _dateSubscriptions.Count > 0;

        public void Add(RequestID requestId, string field, Date month)
        {
            _subscribed[requestId] = new FieldDate(field, month);
        }

        public void AddDateSubscription(RequestID requestId, string field)
        {
            _dateSubscriptions[requestId] = field;
        }

        public void AddEffectiveDateSubscription(RequestID requestId, string field)
        {
            _effectiveDateSubscriptions[requestId] = field;
        }

        public bool RemoveSubscriber(RequestID requestId)
        {
            return _subscribed.Remove(requestId);
        }

        public bool RemoveDateSubscriber(RequestID requestId)
        {
            return _dateSubscriptions.Remove(requestId);
        }

        public bool RemoveEffectiveDateSubscriber(RequestID requestId)
        {
            return _effectiveDateSubscriptions.Remove(requestId);
        }

        /// <summary>
        /// After Dispose this returns without calling RefreshData, so derived classes never refresh
        /// a torn-down query.
        /// </summary>
        public void Refresh()
        {
            if (_disposed)
                return;

            RefreshData();
        }

        protected abstract void RefreshData();

        protected virtual void DisposeInternal()
        {
        }

        /// <summary>
        /// DisposeInternal runs before the flag is set, and a second Dispose returns early, so
        /// derived cleanup runs at most once per instance.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            DisposeInternal();
            _disposed = true;
        }
    }

    /// <summary>
    /// Advise-based implementation: field set resolution feeds OnFieldSetResolved, which builds the
    /// query whose events drive Status, Result and EffectiveDate.
    /// </summary>
    class AdviseForwardCurveSubscription : ForwardCurveSubscription, INotifyPropertyChanged
    {
        const string __traceCategory = "AdviseForwardCurveSubscription";
        const string __closeFidKey = "close";
        const string __closeFidRemap = "histclose";
        const string __settleFieldName = "Settle";
        const string __curveEffectiveDateKey = "curveeffectivedate";
        const string __curveEffectiveDateName = "Curve Effective Date";

        private readonly ConnectionSet _connections;
        /// <summary>
        /// Field names requested through EnableFields, compared case-insensitively, so "settle" and
        /// "Settle" are one entry.
        /// </summary>
        private readonly HashSet<string> _requiredFields;
        /// <summary>
        /// Maps a field name to its slot in a row and the CLR type used to read it; string and
        /// value columns are numbered from separate counters.
        /// </summary>
        private readonly Dictionary<string, (int index, Type type)> _fieldInfos;
        private readonly ILogger _logger;

        private FieldSet _fieldSet;
        /// <summary>
        /// Value slot of the curve effective date column, or -1 until a field set has resolved.
        /// </summary>
        private int _curveEffectiveDateIndex = -1;
        /// <summary>
        /// Slot read as a fallback for the close value when AlwaysShowSettle is set; -1 means no
        /// fallback.
        /// </summary>
        private (int index, Type type) _histCloseSourceFieldIndex = (-1, null);
        private int _closeIndex = -1;
        private DateTime? _effectiveDate;
        private LiveCollectionQueryResult<KnownFields,DateTime?,FieldValues> _query;

        public AdviseForwardCurveSubscription(ConnectionSet connections, ForwardCurveSubscriptionInfo info, ILogger logger) : base(info)
        {
            _connections = connections;
            _requiredFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _fieldInfos = new Dictionary<string, (int index, Type type)>(StringComparer.OrdinalIgnoreCase);
            _logger = logger;
            Symbol = new SingleSymbolEntity(info.Symbol);
        }

        public SymbolEntity Symbol { get; }

        public DateTime? EffectiveDate
        {
            get => _effectiveDate;
            // Raises PropertyChanged only when the value actually changes, so repeated Done
            // notifications with the same date stay silent.
            private set
            {
                if(_effectiveDate != value)
                {
                    _effectiveDate = value;
                    PropertyChanged?.Invoke(this, nameof(EffectiveDate));
                }
            }
        }

        /// <summary>
        /// Any field not yet required triggers a full restart, because the column layout is fixed
        /// when the query is built. Example: calling EnableFields("Settle") twice restarts only on
        /// the first call.
        /// </summary>
        public void EnableFields(params string[] fields)
        {
            var added = false;
            foreach (var x in fields)
            {
                if (!_requiredFields.Contains(x))
                {
                    _requiredFields.Add(x);
                    added = true;
                }
            }

            if (!added)
                return;

            DisposeManaged();
            StartQuerying();
        }

        /// <summary>
        /// Returns false only for unknown field names; a known field with no value still returns
        /// true with a null result.
        /// </summary>
        public bool TryGetFieldValue(in FieldValues row, string fieldName, out object result)
        {
            if (_fieldInfos.TryGetValue(fieldName, out var fieldInfo))
            {
                result = row.GetSlow(fieldInfo.index, fieldInfo.type);
                // When the close slot is empty and AlwaysShowSettle is on, the value is read from
                // the remapped historical close slot if one was set up.
                if (result == null  && fieldInfo.index == _closeIndex &&  Info.AlwaysShowSettle)
                {
                    var (idx, type) = _histCloseSourceFieldIndex;
                    if (idx >= 0)
                        result = row.GetSlow(idx, type);
                }
                // FixedPoint values are handed out as double so callers get a plain number.
                if (result is FixedPoint fp)
                    result = fp.AsDouble();
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Finds the row for an exact date by binary search, which assumes rows are ordered by
        /// date. Rows with no date compare as earlier than any target. Before a query exists, or
        /// when no row matches, it returns false with a default row.
        /// </summary>
        public bool TryGetRow(Date date, out FieldValues result)
        {
            var index =
                _query?.BinarySearch(row =>
                {
                    var rowDate = row.Time.AsDate();

                    if (!rowDate.HasValue)
                        return -1;

                    if (rowDate > date)
                        return 1;

                    if (rowDate < date)
                        return -1;

                    return 0;
                }) ?? -1;

            if (index < 0)
            {
                result = default;
                return false;
            }

            result = _query[index];
            return true;
        }

        /// <summary>
        /// Status None means the set is still resolving, so handling waits for its PropertyChanged;
        /// any other status is handled at once.
        /// </summary>
        private void StartQuerying()
        {
            _fieldSet = FieldSetResolver.InitiateResolve(_connections, Info.Symbol);
            if (_fieldSet.Status == SynchronizationStatus.None)
            {
                _fieldSet.PropertyChanged += OnFieldSetPropertyChanged;
            }
            else
            {
                OnFieldSetResolved();
            }

            // Status moves from whatever it was to Waiting or a field-set result, so listeners are
            // told right away.
            PropertyChanged?.Invoke(this, nameof(Status));
        }

        private static bool FieldNamesEqual(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

        private void OnFieldSetPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores events from a field set that has since been replaced and events for
            // properties other than the status.
            if (sender != _fieldSet || !WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e))
                return;

            if (_fieldSet.Status == SynchronizationStatus.None)
                return;

            // Unhooking before resolving ensures OnFieldSetResolved runs once per field set.
            _fieldSet.PropertyChanged -= OnFieldSetPropertyChanged;
            OnFieldSetResolved();
        }

        private void OnFieldSetResolved()
        {
            if (_fieldSet.Status == SynchronizationStatus.None)
                return;

            // Derived state is reset because a restart resolves a new field set and slot numbers
            // may differ.
            _fieldInfos.Clear();
            _curveEffectiveDateIndex = -1;
            _histCloseSourceFieldIndex = (-1, null);
            EffectiveDate = null;
            _closeIndex = -1;

            // On a faulted field set no query is built; Status and ErrorMessage then report the
            // field set's fault.
            if (_fieldSet.Status == SynchronizationStatus.Faulted)
            {
                PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
                return;
            }

            var settleIndex = -1;

            var (overriddenCurveDate, curveDateType) = CurveDateUtils.GetCurveDate(Info.ForDate, Info.TimeZone);

            var formattedSymbol = SymbolDataExtender.GetSymbolWithConversionFormula(Info.Symbol, Info.Conversions);
            var requiredFields = _fieldSet.Fields.GetFieldsFor(FieldQueryTypeSupport.ForwardCurve, out var keyFieldSpec)
                .ToList();

            var keySpec = ValidateKeyFieldSpec(in keyFieldSpec);
            var sortedFields = GetRequiredSpecs(requiredFields).ToList();

            var customFields = new List<CustomField>();
            var isDefaultFieldSet = _fieldSet.Id.IsDefaultFieldSetId();
            // Only the default field set asking for today's curve remaps close to historical
            // close.
            var fulfillsRequest = isDefaultFieldSet && (curveDateType == CurveDateUtils.CurveDateType.Today);

            var rowValuesCount = -1;
            var foundSettle = false;

            var valueFieldIndex = 0;
            var stringFieldIndex = 0;

            // Each field gets the next slot from its counter. Example with requested Open, Close
            // (key "close") and Settle, all numeric: Open gets 0, Close gets 1, Settle gets 2, and
            // the effective date column appended later gets 3.
            foreach (var f in sortedFields)
            {
                var fieldSpec = f;
                var type = FieldSpecHelper.GetCustomFieldType(fieldSpec);
                var fidKey = AsyncQueryHelpers.StripGvPrefix(fieldSpec.Key);
                var fieldType = FidField.GetFieldValueTypeMapping(fieldSpec.ValueType);

                // Remembers the close slot. When today's default curve is requested, the column is
                // fetched as historical close and its slot becomes the fallback source; otherwise
                // the slot is kept in rowValuesCount so Settle can reuse it.
                if (FieldNamesEqual(__closeFidKey, fidKey) && fieldSpec.IsNumeric())
                {
                    _closeIndex = valueFieldIndex;
                    if (fulfillsRequest)
                    {
                        fidKey = __closeFidRemap;
                        _histCloseSourceFieldIndex = (valueFieldIndex, fieldType);
                    }
                    else
                    {
                        rowValuesCount = valueFieldIndex;
                    }
                }

                // Compared after any remap; getIndex gives the slot this field is about to
                // receive, before the counter advances.
                if (FieldNamesEqual(__curveEffectiveDateKey, fidKey))
                    _curveEffectiveDateIndex = getIndex(type);

                // Only the first field named Settle sets settleIndex.
                if (!foundSettle && FieldNamesEqual(__settleFieldName, fieldSpec.Name))
                {
                    foundSettle = true;
                    settleIndex = getIndex(type);
                }

                customFields.Add(new CustomField(fidKey, type));

                (int index, Type type) fi;
                switch (type)
                {
                    case CustomFieldType.String:
                        fi = (stringFieldIndex++, fieldType);
                        break;
                    default:
                        fi = (valueFieldIndex++, fieldType);
                        break;
                }
                _fieldInfos.Add(fieldSpec.Name, fi);
            }

            // Settle is requested but absent from the default field set, so it is built from close
            // data instead.
            if (isDefaultFieldSet && !foundSettle && _requiredFields.Contains(__settleFieldName))
            {
                // For today's curve with no historical close column yet, one is added at the next
                // value slot to serve as the fallback source.
                if (Info.AlwaysShowSettle
                    && curveDateType == CurveDateUtils.CurveDateType.Today
                    && _histCloseSourceFieldIndex.index < 0)
                {
                    customFields.Add(new CustomField(__closeFidRemap, CustomFieldType.Close));
                    _histCloseSourceFieldIndex = (valueFieldIndex++, FidField.GetFieldValueTypeMapping(FieldValueType.Decimal));
                }

                // If a close column already exists outside the remap case, Settle reads that same
                // slot; otherwise a close column is appended and becomes both the Settle and the
                // close slot.
                if (rowValuesCount >= 0)
                    settleIndex = rowValuesCount;
                else
                {
                    customFields.Add(new CustomField(__closeFidKey, CustomFieldType.Close));
                    settleIndex = valueFieldIndex++;
                    _closeIndex = settleIndex;
                }

                _fieldInfos.Add(__settleFieldName, (settleIndex, FidField.GetFieldValueTypeMapping(FieldValueType.Decimal)));
            }

            // The effective date column is always present so OnQueryPropertyChanged can read it
            // from the first row.
            if (_curveEffectiveDateIndex < 0)
            {
                customFields.Add(new CustomField(__curveEffectiveDateKey, CustomFieldType.InternalValue));
                _curveEffectiveDateIndex = valueFieldIndex++;
                _fieldInfos.Add(__curveEffectiveDateName, (_curveEffectiveDateIndex, FidField.GetFieldValueTypeMapping(FieldValueType.Date)));
            }

            // Today applies no curve date filter; Latest filters on "latest" unless the symbol is
            // a DataVeldelia root; any other type filters on the overridden date string.
            string curveDate;
            switch (curveDateType)
            {
                case CurveDateUtils.CurveDateType.Today:
                    {
                        curveDate = null;
                        break;
                    }
                case CurveDateUtils.CurveDateType.Latest:
                    {
                        curveDate = ForwardCurveHelpers.IsDataVeldeliaRoot(formattedSymbol) ? null : nameof(CurveDateUtils.CurveDateType.Latest).ToLower();
                        break;
                    }
                default:
                    {
                        curveDate = overriddenCurveDate;
                        break;
                    }
            }

            var query =
                _connections.IpcConnection.AdviseForwardCurve()
                    .Where(
                        row => row.CurveRoot == formattedSymbol &&
                               row.CurveValueType == Info.Type);

            // None leaves rows unfiltered by the empty-tenor flag.
            if (Info.IncludeEmptyTenors != EmptyTenorsFilter.None)
                query = query.Where(row => row.IncludeEmptyTenors == Info.IncludeEmptyTenors);

            if (curveDate != null)
                query = query.Where(row => row.CurveDate == curveDate);

            // A non-final version restricts rows to that version name.
            if (!Info.Version.IsFinal)
                query = query.Where(row => row.CurveVersion == Info.Version.Name);

            // Handlers are attached after the query is built, so their ReferenceEquals checks
            // against _query match this instance.
            _query = query.SelectOrderedByKey(customFields, keySpec.Key);
            _query.PropertyChanged += OnQueryPropertyChanged;
            _query.ListChanged += OnQueryListChanged;
            // Listeners are told Status now comes from the query.
            PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
            return;

            // Slot the next field of this type will receive: the current counter before it is
            // incremented.
            int getIndex(CustomFieldType type)
            {
                switch (type)
                {
                    case CustomFieldType.String:
                        return stringFieldIndex;
                    default:
                        return valueFieldIndex;
                }
            }
        }

        private void OnQueryListChanged(object sender, ListChangedEventArgs e)
        {
            // Any list change is reported as all properties changed, since rows, Result and
            // derived values may all differ.
            if(ReferenceEquals(_query, sender))
                PropertyChanged?.RaiseAllPropertiesChanged(this);
        }

        private void OnQueryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ReferenceEquals(_query, sender))
            {
                // Once loading is done, the effective date is read from the first row's effective
                // date slot, or null when there are no rows.
                if (_query.DownloadStatus == DownloadStatus.Done)
                    EffectiveDate = _query.FirstOrNull()?.Get<DateTime?>(_curveEffectiveDateIndex);
                PropertyChanged?.Invoke(this, e);
            }
        }

        // ReSharper disable ParameterHidesMember
        private FieldSpec ValidateKeyFieldSpec(in FieldSpec? foundSpec)
        // ReSharper restore ParameterHidesMember
        {
            // A key is accepted only if it is supported for forward curves, date-typed and has the
            // historic key role.
            if (foundSpec is FieldSpec spec
                && spec.IsSupportedFor(FieldQueryTypeSupport.ForwardCurve)
                && IsDateType(spec.ValueType)
                && spec.Role == FieldRole.HistoricKey)
            {
                _logger.Log(
                    $"{nameof(AdviseForwardCurveSubscription)}: key field found in {_fieldSet.Id} field set.");
                return spec;
            }

            // Changes to the default field set may not be reverted by users.
            // Using a date time field from the conversion filter instead as the primary key
            // gives us a best-effort solution to support curve formula conversion filters 
            // without a primary date time field.
            _logger.Log(
                $"{nameof(AdviseForwardCurveSubscription)}: no date time field key found in {_fieldSet.Id} field set. Falling back to displaydate.");
            return DefaultFieldSet.DisplayDateSpec;
        }

        /// <summary>
        /// Lazily yields, in field-set order, only requested fields whose value type is numeric.
        /// </summary>
        private IEnumerable<FieldSpec> GetRequiredSpecs(IEnumerable<FieldSpec> availableSpecs)
        {
            foreach (var field in availableSpecs)
            {
                if (!_requiredFields.Contains(field.Name))
                    continue;

                if (FieldSpecHelper.IsNumeric(field.ValueType))
                    yield return field;
            }
        }

        /// <summary>
        /// Date, PackedDate and DateTime count as date types; all others do not.
        /// </summary>
        private static bool IsDateType(FieldValueType valueType)
        {
            switch (valueType)
            {
                case FieldValueType.Date:
                case FieldValueType.PackedDate:
                case FieldValueType.DateTime:
                    return true;
                default:
                    return false;
            }
        }

        #region ForwardCurveSubscription

        /// <summary>
        /// Query status takes priority; without a query, a faulted field set gives Faulted and
        /// anything else gives Waiting.
        /// </summary>
        public override DownloadStatus Status
        {
            get
            {
                if (_query != null)
                    return _query.DownloadStatus;

                if (_fieldSet?.Status == SynchronizationStatus.Faulted)
                    return DownloadStatus.Faulted;

                return DownloadStatus.Waiting;
            }
        }

        /// <summary>
        /// Query faults are checked before field set faults, each with a fixed fallback text when
        /// no message is available.
        /// </summary>
        public override string ErrorMessage
        {
            get
            {
                if (_query?.DownloadStatus == DownloadStatus.Faulted)
                    return _query.ErrorDescription?.ToString() ?? "Unable to get data from the server";

                if (_fieldSet?.Status == SynchronizationStatus.Faulted)
                    return _fieldSet.ErrorMessage ?? string.Format("Unable to get fields for {0}", Symbol);

                return null;
            }
        }

        /// <summary>
        /// Null until a field set has resolved without fault and a query has been built.
        /// </summary>
        public override IList<FieldValues> Result => _query;

        #endregion

        protected override void RefreshData()
        {
            // The variable holds the curve date type from the second item of the tuple, not a
            // symbol.
            var formattedSymbol = CurveDateUtils.GetCurveDate(Info.ForDate, Info.TimeZone).Item2;
            // Only Latest curves outside the publisher time zone are rebuilt; every other refresh
            // does nothing.
            if (formattedSymbol == CurveDateUtils.CurveDateType.Latest 
                && Info.TimeZone != TimeZoneDisplay.Publisher)
            {
                // This will work around situations where latest curve is not available due to curve build
                // while settings is set to show data from Latest tab. The curve is still building is
                // the only scenario where the curve will disappear.
                DisposeManaged();
                StartQuerying();
            }
        }

        protected override void DisposeInternal()
        {
            DisposeManaged();
        }

        /// <summary>
        /// Unhooks before disposing so no late event reaches this instance, and nulls each part so
        /// a repeated call only clears the field map.
        /// </summary>
        private void DisposeManaged()
        {
            _fieldInfos.Clear();
            if (_fieldSet != null)
            {
                _fieldSet.PropertyChanged -= OnFieldSetPropertyChanged;
                _fieldSet.Dispose();
                _fieldSet = null;
            }
            if(_query != null)
            {
                _query.PropertyChanged -= OnQueryPropertyChanged;
                _query.ListChanged -= OnQueryListChanged;
                _query.Dispose();
                _query = null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Pairs a subscribed field name with the month it refers to; ToString gives "field | date".
    /// </summary>
    readonly struct FieldDate
    {
        public FieldDate(string field, Date date)
        {
            Field = field;
            Date = date;
        }

        public string Field { get; }

        public Date Date { get; }

        public override string ToString()
        {
            return $"{Field} | {Date}";
        }
    }
}
