/*
 * Shares one live forward-curve query among all request ids that ask for the same series, and
 * reports when that series' data last changed as an OLE Automation date. A subscribe call finds or
 * creates a CurveSeriesSubscription in _subscriptions, then records the request id both in that
 * subscription's Subscribers set and in _subscriptionHandlers. A subscription first resolves the
 * symbol's field set, then builds a filtered query from it, and becomes Available or Failed once
 * the query download ends. Each later list change stamps LastUpdateTime with the current UTC time,
 * and the manager turns that notification into one NewUpdate call per subscriber. Removing a
 * series' last subscriber disposes its subscription and drops it from the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;
using Storm.Layout;
using static Storm.DataSource.FieldSetResolver;

namespace Storm.NewRtd;

public partial class CurveSeriesSubscriptionManager : IDisposable
{
    /// <summary>
    /// Passed to every new subscription, which uses it both to resolve the field set and to build
    /// the query.
    /// </summary>
    private readonly ConnectionSet _connectionSet;

    private readonly LogBuffer _eventsLog;
    /// <summary>
    /// Holds one shared subscription per distinct key, so lookups depend on CurveSeriesKey equality
    /// and hashing.
    /// </summary>
    private readonly Dictionary<CurveSeriesKey, CurveSeriesSubscription> _subscriptions;
    /// <summary>
    /// Reverse map that lets an unsubscribe call find the shared subscription from the request id
    /// alone.
    /// </summary>
    private readonly Dictionary<RequestID, CurveSeriesSubscription> _subscriptionHandlers;

    public CurveSeriesSubscriptionManager(ConnectionSet connections, LogBuffer eventsLog)
    {
        // Only connections is checked here; eventsLog is stored as given.
        ExceptionHelpers.ThrowIfNull(connections, nameof(connections));
        _connectionSet = connections;
        _eventsLog = eventsLog;
        _subscriptions = new Dictionary<CurveSeriesKey, CurveSeriesSubscription>();
        _subscriptionHandlers = new Dictionary<RequestID, CurveSeriesSubscription>();
    }

    public event RequestUpdateHandler NewUpdate;

    public event SingleValueMultipleRequestsUpdateHandler NewUpdates;

    /// <summary>
    /// Returns the last update time only if the subscription is already Available, and
    /// UpdateValues.Empty while it is pending or failed; later values arrive through NewUpdate.
    /// ToOADate keeps the time of day as a fraction, so 18:00 gives a fractional part of 0.75.
    /// </summary>
    public UpdateValue SubscribeToUpdateTime(RequestID topicId, string symbol, string curveDate, CurveVersionLabel curveVersion, int type,
        TimeZoneDisplay timeZone)
    {
        CurveSeriesKey serieKey = new CurveSeriesKey(symbol, type, curveDate, curveVersion, timeZone);
        if (!_subscriptions.TryGetValue(serieKey, out CurveSeriesSubscription subscription))
        {
            subscription = new CurveSeriesSubscription(_connectionSet, serieKey);
            // The handler is attached once, at creation, so each change raises one notification
            // however many request ids share the subscription.
            subscription.PropertyChanged += OnSubscriptionPropertyChanged;
            _subscriptions.Add(serieKey, subscription);
        }
        // Subscribers is a HashSet, so adding the same id twice leaves a single entry.
        subscription.Subscribers.Add(topicId);
        // The indexer overwrites any earlier mapping for this id instead of throwing.
        _subscriptionHandlers[topicId] = subscription;
        if (subscription.Status !=  SynchronizationStatus.Available)
        {
            return UpdateValues.Empty;
        }
        return new UpdateValue(subscription.LastUpdateTime.ToOADate());
    }

    /// <summary>
    /// Reacts to any property change but sends values only while Available. Because Status is set
    /// without raising PropertyChanged, in practice only LastUpdateTime changes reach this handler.
    /// Every subscriber gets the same value.
    /// </summary>
    private void OnSubscriptionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is CurveSeriesSubscription subscription && subscription.Status == SynchronizationStatus.Available)
        {
            UpdateValue updateValue = new UpdateValue(subscription.LastUpdateTime.ToOADate());
            subscription.Subscribers.Iter(s => NewUpdate?.Invoke(s, in updateValue));
        }
    }

    /// <summary>
    /// Returns true only when the id is mapped and still present in its subscription's set.
    /// Removing the last subscriber disposes the shared query, so a later subscribe to the same key
    /// builds a new one.
    /// </summary>
    public bool UnsubscribeUpdateTime(RequestID requestId)
    {
        if (_subscriptionHandlers.TryGetValue(requestId, out CurveSeriesSubscription subscription))
        {
            if (subscription.Subscribers.Remove(requestId))
            {
                _subscriptionHandlers.Remove(requestId);
                if (subscription.Subscribers.Count == 0)
                {
                    // Disposing clears the subscription's PropertyChanged, so no notification
                    // arrives after it leaves the map.
                    subscription.Dispose();
                    _subscriptions.Remove(subscription.SeriesKey);
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Disposes every subscription before clearing both maps. NewUpdate and NewUpdates handlers
    /// stay attached.
    /// </summary>
    public void Dispose()
    {
        _subscriptions.Values.DisposeAll();
        _subscriptionHandlers.Clear();
        _subscriptions.Clear();
    }

    private sealed partial class CurveSeriesKey : IEquatable<CurveSeriesKey>
    {
        /// <summary>
        /// The symbol must not be blank, but the curve date may be null; GetHashCodeSafe is used
        /// for that field.
        /// </summary>
        public CurveSeriesKey(string symbol, int valueType, string curveDate, CurveVersionLabel curveVersion,
            TimeZoneDisplay timeZone)
        {
            ExceptionHelpers.ThrowIfNullOrWhiteSpace(symbol, nameof(symbol));

            Symbol = symbol;
            ValueType = valueType;
            CurveDate = curveDate;
            CurveVersion = curveVersion;
            TimeZone = timeZone;
        }

        public string Symbol { get; }
        public int ValueType { get; }
        public string CurveDate { get; }
        public CurveVersionLabel CurveVersion { get; }

        public TimeZoneDisplay TimeZone { get; }

        /// <summary>
        /// Hashes all five components, so keys that differ only in time zone or version get
        /// separate subscriptions.
        /// </summary>
        public override int GetHashCode() =>
            HashCodeUtils.Combine(Symbol.GetHashCode(), ValueType, CurveDate.GetHashCodeSafe(), CurveVersion.GetHashCode(), TimeZone.GetHashCode());

        public override bool Equals(object obj) =>
            obj is CurveSeriesKey key && Equals(key);
    }

    /// <summary>
    /// Runs in order: resolve the field set, build the query, wait for its download to finish, then
    /// time-stamp each later list change.
    /// </summary>
    private sealed class CurveSeriesSubscription : WithSynchronizationStatus, System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        private readonly ConnectionSet _connections;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        private DateTime _lastUpdateTime;
        
        public CurveSeriesSubscription(ConnectionSet connections, CurveSeriesKey seriesKey)
        {
            _connections = connections;
            SeriesKey = seriesKey;
            Subscribers = new HashSet<RequestID>();
            // If the resolver already has a result, the query is built at once and the field set
            // is released immediately. Otherwise the subscription waits for its status to leave
            // Uninitialized.
            _fieldSet = InitiateResolve(connections, seriesKey.Symbol);
            if (_fieldSet.Status != SynchronizationStatus.Uninitialized)
            {
                OnFieldSetResolved(_fieldSet);
                _fieldSet.Dispose();
                _fieldSet = null;
            }
            else
            {
                _fieldSet.PropertyChanged += OnFieldSetPropertyChanged;
            }
        }

        public CurveSeriesKey SeriesKey { get; }

        public HashSet<RequestID> Subscribers { get; }

        /// <summary>
        /// Set only by TryResolveQuery, and without a change notification.
        /// </summary>
        public SynchronizationStatus Status { get; private set; }

        public string ErrorMessage { get; private set; }
        
        public DateTime LastUpdateTime
        {
            get { return _lastUpdateTime; }
            private set
            {
                // Notifies only on an actual change of value.
                if (_lastUpdateTime != value)
                {
                    _lastUpdateTime = value;
                    System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
                    if (handler != null)
                    {
                        NotifyPropertyChangedHelpers.Invoke(handler, this, nameof(LastUpdateTime));
                    }
                }
            }
        }
        
        private LiveCollectionQueryResult<KnownFields, DateTime?, FieldValues> _query;
        private FieldSet _fieldSet;
        /// <summary>
        /// The first ListChanged after the handler is attached does not stamp a time; only later
        /// ones do.
        /// </summary>
        private bool _firstNotification = true;
        public void Dispose()
        {
            // Dropping all handlers here stops any further updates from reaching the manager.
            PropertyChanged = null;
            if (_fieldSet != null)
            {
                _fieldSet.PropertyChanged -= OnFieldSetPropertyChanged;
                _fieldSet.Dispose();
                _fieldSet = null;
            }
            if (_query != null)
            {
                _query.Dispose();
                _query = null;
            }
        }

        private void OnFieldSetPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Acts only on a Status change that leaves Uninitialized. After building the query it
            // unhooks and disposes the field set, because only its field lists were needed.
            if (sender is FieldSet fieldSet &&
                NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, args) &&
                fieldSet.Status != SynchronizationStatus.Uninitialized)
            {
                OnFieldSetResolved(fieldSet);
                _fieldSet.PropertyChanged -= OnFieldSetPropertyChanged;
                _fieldSet.Dispose();
                _fieldSet = null;
            }
        }

        private void OnFieldSetResolved(FieldSet fieldSet)
        {
            // Yields the curve index fields and, optionally, a date field.
            IEnumerable<FieldSpec> indexFields = fieldSet.GetFieldsFor(FieldQueryTypeSupport.Curve, out FieldSpec? dateField);
            var (curveDate, curveDateType) = CurveDateUtils.GetCurveDate(SeriesKey.CurveDate, SeriesKey.TimeZone);
            // Today adds no date filter. Latest filters on "latest" unless IsDataVeldeliaRoot is
            // true for the symbol, in which case it adds none. Any other type filters on the
            // resolved date string.
            string curveDateFilter = curveDateType switch
            {
                CurveDateUtils.CurveDateType.Today => null,
                CurveDateUtils.CurveDateType.Latest => ForwardCurveHelpers.IsDataVeldeliaRoot(SeriesKey.Symbol) ? null : "latest",
                _ => curveDate
            };
            
            // Base filter: rows must match the root and value type, and have CurveSize 1.
            var queryBuilder = _connections.IpcConnection.AdviseForwardCurve().Where(row => row.CurveRoot == SeriesKey.Symbol && row.CurveValueType == SeriesKey.ValueType && row.CurveSize == 1);
            if (curveDateFilter != null)
            {
                queryBuilder = queryBuilder.Where(row => row.CurveDate == curveDateFilter);
            }
            // A final version adds no version filter; any other version restricts rows to its
            // name.
            if (!SeriesKey.CurveVersion.IsFinal)
            {
                queryBuilder = queryBuilder.Where(row => row.CurveVersion == SeriesKey.CurveVersion.Name);
            }
            
            #region hack
            FieldSpec dateSpec = dateField.GetValueOrDefault();
            // Falls back to DefaultFieldSet.DisplayDateSpec unless the date field exists, supports
            // curve queries, has the HistoricKey role and is a date.
            if (dateField == null || !dateField.Value.IsSupportedFor(FieldQueryTypeSupport.Curve) ||
                !dateField.Value.IsInRole(FieldRole.HistoricKey) || !dateSpec.IsDate())
            {
                dateField = DefaultFieldSet.DisplayDateSpec;
            }

            // Keeps at most the first 10 numeric fields in their given order, passing each key
            // through StripGvPrefix.
            IEnumerable<FieldSpec> fields = indexFields.Where(f => f.IsNumeric()).Take(10);
            CustomField[] customFields = fields.Select(fs => new CustomField(AsyncQueryHelpers.StripGvPrefix(fs.Key), FieldSpecHelper.GetCustomFieldType(fs))).ToArray();
            
            _query = queryBuilder.SelectOrderedByKey(customFields, dateField.Value.Key);
            // A query that is already Loaded or Failed is settled here; otherwise its download
            // status is watched.
            if (!TryResolveQuery())
            {
                _query.PropertyChanged += OnQueryPropertyChanged;
            }
            #endregion
        }

        private void OnQueryPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The handler stays attached until a terminal download status is reached.
            if (NotifyPropertyChangedHelpers.MatchesWith(e, DownloadStatusPropertyArgs.DownloadStatus) && TryResolveQuery())
            {
                _query.PropertyChanged -= OnQueryPropertyChanged;
            }
        }
        
        /// <summary>
        /// Returns true only for the terminal statuses Loaded and Failed. Only Loaded hooks
        /// ListChanged, so a failed query never produces update times.
        /// </summary>
        private bool TryResolveQuery()
        {
            switch (_query.DownloadStatus)
            {
                case DownloadStatus.Loaded:
                    _query.ListChanged += OnQueryListChanged;
                    Status = SynchronizationStatus.Available;
                    return true;
                case DownloadStatus.Failed:
                    Status = SynchronizationStatus.Failed;
                    return true;
                default:
                    return false;
            }
        }

        private void OnQueryListChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
        {
            if (_firstNotification)
            {
                _firstNotification = false;
            }
            else
            {
                // Uses the wall-clock UTC time when the notification arrives, not any timestamp
                // taken from the rows.
                LastUpdateTime = DateTime.UtcNow;
            }
        }
    }
}
