/*
 * Multiplexes many per-request subscriptions onto shared live curve tables, with one table per
 * distinct combination of symbol, date, curve version and empty-tenor filter. Subscribe and
 * SubscribeMetadata return an empty value at once and queue the real work onto a static
 * thread-pool synchronization context, where new subscribers first collect in a GatheringGroup for
 * their key. The group's one-second timer may find no edit since the previous tick and the table
 * past NotStarted; then the gathered subscribers are merged into the LiveTableSubscription. That
 * subscription pushes current values and pushes again on every table change through NewUpdates and
 * NewMultipleUpdates. A per-request disposer in _disposers follows each subscriber from group to
 * table, so Unsubscribe and Dispose remove it from wherever it currently lives and drop a table
 * once nothing listens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.NewRtd;

namespace Storm.SubscriptionManagers
{
    internal partial class CurveTableSubscriptionManager : IDisposable
    {
        /// <summary>
        /// Source of the LiveTableFacet used to open each new table.
        /// </summary>
        private readonly MarketConnection _connection;

        /// <summary>
        /// Maps each request to the action that removes its subscriber. The action targets the
        /// gathering group until that group finishes; OnGatheringFinished then replaces it with one
        /// that removes from the table subscription and disposes the table when it becomes empty.
        /// </summary>
        private readonly Dictionary<RequestID, Action> _disposers;
        /// <summary>
        /// Groups still collecting subscribers, at most one per key. An entry is removed when its
        /// group finishes, so a later subscribe for the same key starts a fresh group over the
        /// table that is already open.
        /// </summary>
        private readonly Dictionary<SubscriptionKey, GatheringGroup> _gatheringGroups;
        /// <summary>
        /// Open tables by key. An entry outlives the gathering groups that fed it and leaves only
        /// through DisposeIfSubscriberless or Dispose.
        /// </summary>
        private readonly Dictionary<SubscriptionKey, LiveTableSubscription> _subscriptions;

        /// <summary>
        /// Static, so every manager instance and its nested types queue work onto one context. Each
        /// read and write of the dictionaries above happens inside delegates run through it, and
        /// table events and timer ticks are forwarded to it before they touch any state.
        /// </summary>
        private static readonly ThreadPoolSynchronizationContext __syncContext
            = new ThreadPoolSynchronizationContext();

        /// <summary>
        /// Applied only to a gathering group's index-column lookup, so within one group "Tenor" and
        /// "tenor" share a single IndexSubscribers entry.
        /// </summary>
        private static readonly IEqualityComparer<string> FieldNameEqualityComparer
            = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Raised with a batch of request ids that all receive the same value, such as an error, a
        /// metadata value or the empty value.
        /// </summary>
        public event SingleValueMultipleRequestsUpdateHandler NewUpdates;
        /// <summary>
        /// Raised with per-request values for table cell subscriptions, at most 1000 per call. The
        /// list can be a buffer that is refilled right after the call returns, so a handler that
        /// keeps it must copy it.
        /// </summary>
        public event MultipleRequestsUpdateHandler NewMultipleUpdates;

        

        /// <summary>
        /// Constructor. <paramref name="connection"/> must not be
        /// <c>null</c>.
        /// </summary>
        public CurveTableSubscriptionManager(
            MarketConnection connection)
        {
            // Throws before any field is assigned.
            ExceptionHelpers.ThrowIfNull(connection, nameof(connection));

            _connection = connection;
            _gatheringGroups = new Dictionary<SubscriptionKey, GatheringGroup>();
            _subscriptions = new Dictionary<SubscriptionKey, LiveTableSubscription>();
            _disposers = new Dictionary<RequestID, Action>();
        }

        /// <summary>
        /// True only when the key was present, was removed and left the dictionary empty. For
        /// example, removing "A" from {A} gives true, removing it from {A, B} gives false, and a
        /// missing key gives false with nothing changed.
        /// </summary>
        private static bool RemoveAndCheckIfEmpty<K, V>(
            Dictionary<K, V> dictionary, K key)
        {
            return dictionary.Remove(key)
                && dictionary.Count == 0;
        }

        /// <summary>
        /// Subscribes <paramref name="id"/> to a Live Table subscription with the given
        /// parameters. Subscriptions are tracked via <paramref name="key"/> along with
        /// <paramref name="id"/>. Though this method always returns an empty
        /// <see cref="UpdateValue"/>, subscribers will eventually be notified of updates
        /// via specific IDs on <see cref="NewUpdates"/>.
        /// </summary>
        public UpdateValue Subscribe(
            RequestID id,
            string symbol,
            DateTime? date,
            CurveVersionLabel curveVersion,
            string indexColumn,
            string key,
            string field,
            EmptyTenorsFilter? filter)
        {
            // The work runs later on the context, so the subscriber is in no group yet when this
            // method returns. Reusing an id overwrites its entry in _disposers.
            __syncContext.Enqueue(() =>
            {
                SubscriptionKey subscriptionKey = new(symbol, date, curveVersion, filter);
                GatheringGroup group = GetOrAddGroup(subscriptionKey);

                Subscriber sub = new(id, key);

                group.Add(indexColumn, field, sub);
                // Until the group finishes, removal only edits the group and marks it edited,
                // which postpones finishing by at least one more tick.
                _disposers[id] = () => group.Remove(indexColumn, field, sub);
            });
            // The real value arrives later through NewUpdates or NewMultipleUpdates.
            return new UpdateValue(string.Empty); 
        }

        /// <summary>
        /// Subscribes a request to one entry of the table's metadata, sent as text or as a raw
        /// value according to formatAsString. It follows the same key and gathering path as
        /// Subscribe.
        /// </summary>
        public UpdateValue SubscribeMetadata(
            RequestID id,
            string symbol,
            DateTime? date,
            CurveVersionLabel curveVersion,
            string field,
            bool formatAsString,
            EmptyTenorsFilter? filter)
        {
            // Other fields can be gotten from the table metadata.
            if ("symbol".Equals(field, StringComparison.OrdinalIgnoreCase))
            {
                // Answered straight from the argument: no table is opened and no disposer is
                // stored, so Unsubscribe for this id finds nothing to do.
                return new UpdateValue(symbol ?? string.Empty);
            }

            __syncContext.Enqueue(() =>
            {
                SubscriptionKey subscriptionKey = new(symbol, date, curveVersion, filter);
                GatheringGroup group = GetOrAddGroup(subscriptionKey);

                // Two metadata subscribers with the same id but different formatting are separate
                // set members.
                MetadataSubscriber sub = new(id, formatAsString);

                group.Add(field, sub);
                _disposers[id] = () => group.Remove(field, sub);
            });
            
            return new UpdateValue(string.Empty);
        }


        /// <summary>
        /// Removal is posted to the context and happens later. The result is true whether or not
        /// the id was known.
        /// </summary>
        public bool Unsubscribe(in RequestID id)
        {
            __syncContext.Post(Unsubscribe, id);
            return true; // Lies, but who cares?
        }

        /// <summary>
        /// Runs only on the context. It reuses the open table for the key when there is one, so a
        /// key opens at most one table even across several gathering groups. A new group starts its
        /// one-second timer as soon as it is built.
        /// </summary>
        private GatheringGroup GetOrAddGroup(
            in SubscriptionKey subscriptionKey)
        {
            if (!_gatheringGroups.TryGetValue(subscriptionKey, out GatheringGroup group))
            {
                if (!_subscriptions.TryGetValue(subscriptionKey, out LiveTableSubscription tableData))
                {
                    tableData = new LiveTableSubscription(
                        _connection.AsFacet<LiveTableFacet>(),
                        subscriptionKey,
                        OnSingleValueUpdates,
                        OnMultipleValueUpdates);

                    _subscriptions.Add(subscriptionKey, tableData);
                }

                group = new GatheringGroup(tableData, OnGatheringFinished);

                _gatheringGroups.Add(subscriptionKey, group);
            }

            return group;
        }

        #region Livetable Subscription Events

        /// <summary>
        /// Forwards table notifications to the public event. With no handler attached, the update
        /// is dropped.
        /// </summary>
        private void OnSingleValueUpdates(
            IEnumerable<RequestID> ids,
            UpdateValue value)
        {
            NewUpdates?.Invoke(ids, value);
        }

        private void OnMultipleValueUpdates(
            IReadOnlyList<SubscriberUpdate> list)
        {
            NewMultipleUpdates?.Invoke(list);
        }

        #endregion

        /// <summary>
        /// Runs on the context when a group's timer ends gathering. The group is removed first, so
        /// subscriptions arriving from now on start a new group. Each gathered subscriber's
        /// disposer is then rewritten to remove it from the table subscription, and Add merges the
        /// subscribers into the table.
        /// </summary>
        private void OnGatheringFinished(
            GatheringGroup group)
        {
            LiveTableSubscription tableSubscription = group.Subscription;

            _ = _gatheringGroups.Remove(tableSubscription.Key);

            // A group can end empty when every subscriber unsubscribed while it gathered. The
            // table is then dropped unless earlier groups already merged subscribers into it.
            if (group.GatheredSubs.Any()
                || group.MetadataSubscribers.Any())
            {
                foreach (IndexSubscribers indexSubscribers in group.GatheredSubs)
                {
                    string indexField = indexSubscribers.IndexColumn;

                    foreach ((string field, HashSet<Subscriber> subs) in indexSubscribers.FieldSubscribers)
                    {
                        foreach (Subscriber sub in subs)
                        {
                            // Captures indexField and field so the removal targets the same slots
                            // that Add merges into.
                            _disposers[sub.Id] = () =>
                            {
                                if (tableSubscription.Remove(sub, indexField, field))
                                {
                                    DisposeIfSubscriberless(tableSubscription);
                                }
                            };
                        }
                    }
                }

                foreach ((string metadataField, HashSet<MetadataSubscriber> subs) in group.MetadataSubscribers)
                {
                    foreach (MetadataSubscriber sub in subs)
                    {
                        _disposers[sub.Id] = () =>
                        {
                            if (tableSubscription.Remove(metadataField, sub))
                            {
                                DisposeIfSubscriberless(tableSubscription);
                            }
                        };
                    }
                }

                // Add notifies these new subscribers at once when the table status is Success or
                // Failed. Otherwise they wait for the next TableChanged.
                tableSubscription.Add(group.GatheredSubs, group.MetadataSubscribers);
            }
            else
            {
                DisposeIfSubscriberless(tableSubscription);
            }
        }

        /// <summary>
        /// Blocks until the context has run every stored disposer, which removes each subscriber
        /// and disposes any table left with none. It then forgets all disposers, groups and tables.
        /// </summary>
        public void Dispose()
        {
            __syncContext.Send(_ =>
            {
                foreach ((RequestID id, Action disposer) in _disposers)
                {
                    disposer.Invoke();
                }

                _disposers.Clear();
                _subscriptions.Clear();
                _gatheringGroups.Clear();
            }, null);
        }

        /// <summary>
        /// Only a table with neither cell nor metadata subscribers is disposed and unregistered, so
        /// the next subscribe for its key opens a new table.
        /// </summary>
        private void DisposeIfSubscriberless(
            LiveTableSubscription tableSubscription)
        {
            if (!tableSubscription.HasSubscribers)
            {
                tableSubscription.Dispose();
                _ = _subscriptions.Remove(tableSubscription.Key);
            }
        }

        /// <summary>
        /// Callback for Post. The entry is removed before it is invoked, so a repeated Unsubscribe
        /// for the same id finds nothing and does nothing.
        /// </summary>
        private void Unsubscribe(object state)
        {
            RequestID id = (RequestID)state;

            if (_disposers.TryGetValue(id, out Action disposer))
            {
                _ = _disposers.Remove(id);
                disposer.Invoke();
            }
        }

        private sealed class FieldSubscribers
        {
            public string Field { get; }

            public HashSet<Subscriber> Subscribers { get; }
        }

        /// <summary>
        /// Subscribers for one index column, keyed by data field name with the default comparer.
        /// Each set holds subscribers that differ by request id or row key.
        /// </summary>
        private class IndexSubscribers
        {
            public IndexSubscribers(
                string indexColumn)
            {
                IndexColumn = indexColumn;
                FieldSubscribers = new Dictionary<string, HashSet<Subscriber>>();
            }

            public string IndexColumn { get; }

            public Dictionary<string, HashSet<Subscriber>> FieldSubscribers { get; }
        }

        /// <summary>
        /// Owns one live table for a SubscriptionKey together with the cell and metadata
        /// subscribers merged into it from finished gathering groups. It turns the table's status
        /// and contents into updates for those subscribers.
        /// </summary>
        private class LiveTableSubscription : IDisposable
        {
            private readonly LiveTable _table;
            private readonly Action<IEnumerable<RequestID>, UpdateValue> _onSingleValueUpdate;
            private readonly Action<IReadOnlyList<SubscriberUpdate>> _onMultipleUpdates;
            private readonly Dictionary<string, IndexSubscribers> _subscribers;
            private readonly Dictionary<string, HashSet<MetadataSubscriber>> _metadataSubs;

            public LiveTableSubscription(
                LiveTableFacet facet,
                SubscriptionKey subscriptionKey,
                Action<IEnumerable<RequestID>, UpdateValue> singleValuesUpdate,
                Action<IReadOnlyList<SubscriberUpdate>> multiValuesUpdate)
            {
                var entity = new SingleSymbolEntity(subscriptionKey.Symbol);

                Key = subscriptionKey;
                _subscribers = new Dictionary<string, IndexSubscribers>();
                _metadataSubs = new Dictionary<string, HashSet<MetadataSubscriber>>();
                // The table is requested with the key's date, curve version and tenor filter. Its
                // loading state is read back later through Status.
                _table = facet.GetTable(
                    entity,
                    Key.OnDate,
                    subscriptionKey.CurveVersion,
                    expandMetadataToColumns: true,
                    Key.TenorsFilter);
                // Attached before any subscriber exists. Changes that arrive while both subscriber
                // dictionaries are empty produce no updates.
                _table.TableChanged += OnTableChanged;

                _onSingleValueUpdate = singleValuesUpdate;
                _onMultipleUpdates = multiValuesUpdate;
            }

            public SubscriptionKey Key { get; }

            public SynchronizationStatus Status => _table.Status;

            /// <summary>Determines whether this has any subscribers.</summary>
            public bool HasSubscribers => _subscribers.Count > 0
                || _metadataSubs.Count > 0;

            /// <summary>
            /// Turns both a thrown exception and a null result from GetIndexedAccessor into false.
            /// An unknown index column therefore becomes an error value rather than an exception.
            /// </summary>
            private static bool TryGetAccessor(
                LiveTable table, string columnName, out IndexedTableAccessor accessor)
            {
                try
                {
                    accessor = table.GetIndexedAccessor(columnName);
                    return accessor != null;
                }
                catch
                {
                    accessor = null;
                    return false;
                }
            }

            /// <summary>
            /// Sends current state to the new subscribers only, then merges them into this table's
            /// dictionaries, where UpdateAllSubscribers reaches them on later changes.
            /// </summary>
            public void Add(
                IEnumerable<IndexSubscribers> gatheredSubscribers,
                IEnumerable<(string metadataField, HashSet<MetadataSubscriber>)> newMetadataSubscribers)
            {
                // Under any status other than Failed or Success, neither branch runs, and the new
                // subscribers get their first value from OnTableChanged.
                if (Status == SynchronizationStatus.Failed)
                {
                    UpdateValue failedTable = new(
                        _table.ErrorMessage ?? "Failed to load table data.", ReturnCode.Error);

                    _onSingleValueUpdate?.Invoke(
                        newMetadataSubscribers.SelectMany(s => s.Item2).Select(s => s.Id), failedTable);

                    foreach (IndexSubscribers sub in gatheredSubscribers)
                    {
                        NotifySingleValue(sub, failedTable);
                    }
                }
                else if (Status == SynchronizationStatus.Success)
                {
                    foreach ((string metadataField, HashSet<MetadataSubscriber> subs) in newMetadataSubscribers)
                    {
                        NotifyMetadataSubscribers(metadataField, subs); 
                    }

                    foreach (IndexSubscribers sub in gatheredSubscribers)
                    {
                        NotifyUpdates(sub);
                    }
                }

                // An already subscribed field merges the new set into its existing one. A new
                // field stores the group's set object itself.
                foreach ((string metaDataField, HashSet<MetadataSubscriber> fieldSubs) in newMetadataSubscribers)
                {
                    if (_metadataSubs.TryGetValue(metaDataField, out HashSet<MetadataSubscriber> subs))
                    {
                        subs.UnionWith(fieldSubs);
                    }
                    else
                    {
                        _metadataSubs.Add(metaDataField, fieldSubs);
                    }
                }

                // An index column seen for the first time stores the group's IndexSubscribers
                // object itself. Otherwise the new subscribers are merged into the existing entry
                // field by field.
                foreach (IndexSubscribers sub in gatheredSubscribers)
                {
                    if (_subscribers.TryGetValue(sub.IndexColumn, out IndexSubscribers subscriberObj))
                    {
                        foreach (KeyValuePair<string, HashSet<Subscriber>> pair in sub.FieldSubscribers)
                        {
                            if (subscriberObj.FieldSubscribers.TryGetValue(pair.Key, out HashSet<Subscriber> handles))
                            {
                                handles.UnionWith(pair.Value);
                            }
                            else
                            {
                                subscriberObj.FieldSubscribers.Add(pair.Key, pair.Value);
                            }
                        }
                    }
                    else
                    {
                        _subscribers.Add(sub.IndexColumn, sub);
                    }
                }
            }

            /// <summary>
            /// True only when the subscriber was found. Emptied field sets and then emptied index
            /// entries are pruned, so HasSubscribers turns false once the last subscriber goes.
            /// </summary>
            public bool Remove(in Subscriber sub, string indexField, string field)
            {
                if (_subscribers.TryGetValue(indexField, out IndexSubscribers data) &&
                    data.FieldSubscribers.TryGetValue(field, out HashSet<Subscriber> handles) &&
                    handles.Remove(sub))
                {
                    // Example: removing the last subscriber of field "Rate" under index "Tenor"
                    // deletes "Rate"; if that was the index's only field, "Tenor" is deleted too.
                    if (handles.Count == 0
                        && RemoveAndCheckIfEmpty(data.FieldSubscribers, field))
                    {
                        _ = RemoveAndCheckIfEmpty(_subscribers, indexField);
                    }
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Same pruning for metadata: a field whose set empties is removed, and the result is
            /// true only when the subscriber was present.
            /// </summary>
            public bool Remove(string metadataField, in MetadataSubscriber sub)
            {
                if (_metadataSubs.TryGetValue(metadataField, out HashSet<MetadataSubscriber> subs) &&
                    subs.Remove(sub))
                {
                    if (subs.Count == 0)
                    {
                        _ = _metadataSubs.Remove(metadataField);
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Clears the cell subscribers and disposes the table through its IDisposable
            /// implementation.
            /// </summary>
            public void Dispose()
            {
                _subscribers.Clear();
                ((IDisposable)_table).Dispose();
            }

            private void OnTableChanged()
            {
                // Table events are sent on connection threads
                // so forward them our SynchronizationContext.
                __syncContext.Enqueue(UpdateAllSubscribers);
            }

            /// <summary>
            /// Pushes the current state to every subscriber merged in so far. Any status other than
            /// Failed or Success sends nothing.
            /// </summary>
            private void UpdateAllSubscribers()
            {
                switch (_table.Status)
                {
                    case SynchronizationStatus.Failed:
                        {
                            UpdateValue failedTable = new(
                                _table.ErrorMessage ?? "Failed to load table data.", ReturnCode.Error);

                            foreach (HashSet<MetadataSubscriber> subs in _metadataSubs.Values)
                            {
                                // One event per metadata field, each carrying every id subscribed
                                // to that field.
                                _onSingleValueUpdate(
                                    subs.Select(s => s.Id), failedTable);
                            }

                            foreach (IndexSubscribers sub in _subscribers.Values)
                            {
                                NotifySingleValue(sub, failedTable);
                            }
                        }
                        break;

                    case SynchronizationStatus.Success:
                        {
                            foreach ((string metaDataField, HashSet<MetadataSubscriber> fieldSubscribers) in
                                _metadataSubs)
                            {
                                NotifyMetadataSubscribers(metaDataField, fieldSubscribers);
                            }

                            foreach (IndexSubscribers sub in _subscribers.Values)
                            {
                                NotifyUpdates(sub);
                            }
                        }
                        break;

                    default:
                        return;
                }
            }

            /// <summary>
            /// Formats at most twice per field, once per mode, and sends each mode's ids in one
            /// event. A field absent from the metadata sends the empty value to all of its
            /// subscribers.
            /// </summary>
            private void NotifyMetadataSubscribers(
                string metadataField, HashSet<MetadataSubscriber> fieldSubs)
            {
                if (_table.Metadata.TryGetValue(metadataField, out object rawValue))
                {
                    IEnumerable<MetadataSubscriber> formattedSubscribers = fieldSubs.Where(s => s.FormatAsString);
                    IEnumerable<MetadataSubscriber> standardSubscribers = fieldSubs.Where(s => !s.FormatAsString);

                    if (formattedSubscribers.Any())
                    {
                        UpdateValue value = Format(rawValue, formatAsString: true);
                        _onSingleValueUpdate(
                            formattedSubscribers.Select(s => s.Id), value);
                    }

                    if (standardSubscribers.Any())
                    {
                        UpdateValue value = Format(rawValue, formatAsString: false);
                        _onSingleValueUpdate(
                            standardSubscribers.Select(s => s.Id), value);
                    }
                }
                else
                {
                    // Unknown field. Return empty.
                    UpdateValue value = UpdateValues.Empty;
                    _onSingleValueUpdate(
                            fieldSubs.Select(s => s.Id), value);
                }
            }

            /// <summary>
            /// A null becomes the empty value. Dates and times become either their ToString text or
            /// an OLE Automation date number, for example noon on 1 Jan 1900 gives 2.5 unformatted.
            /// Any other value is passed through as is or as its ToString text.
            /// </summary>
            private static UpdateValue Format(
                object val, bool formatAsString)
            {
                return val switch
                {
                    null => UpdateValues.Empty,
                    Date date => new UpdateValue(formatAsString
                        ? date.ToString() : (object)date.AsDateTime.ToOADate(), ReturnCode.Ok),
                    TimeOfDay tod => new UpdateValue(formatAsString
                        ? tod.ToString() : (object)tod.ToDateTime(default).ToOADate(), ReturnCode.Ok),
                    DateTime dt => new UpdateValue(formatAsString
                        ? dt.ToString() : (object)dt.ToOADate(), ReturnCode.Ok),
                    _ => new UpdateValue(formatAsString ? val.ToString() : val, ReturnCode.Ok),
                };
            }

            /// <summary>
            /// Resolves the index column once, then for each data field looks up every subscriber's
            /// row. An unknown index column or field turns into an error for the subscribers
            /// concerned instead of stopping the remaining fields.
            /// </summary>
            private void NotifyUpdates(
                IndexSubscribers indexedSubscribers)
            {
                if (!TryGetAccessor(_table, indexedSubscribers.IndexColumn, out IndexedTableAccessor accessor))
                {
                    UpdateValue indexError = new(
                        "Invalid index column.", ReturnCode.Error);
                    NotifySingleValue(indexedSubscribers, indexError);
                    return;
                }

                // One buffer per call, reused for every field. For example, 2,500 subscribers on
                // one field go out as two full 1000-entry arrays and then a 500-entry segment.
                const int buffSize = 1000;
                var buff = new SubscriberUpdate[buffSize];

                foreach ((string field,
                          HashSet<Subscriber> fieldSubs) in indexedSubscribers.FieldSubscribers)
                {
                    if (accessor.TryGetIndex(field, out LiveTableIndex index))
                    {
                        int nextUpdate = 0;

                        foreach (Subscriber fieldSub in fieldSubs)
                        {
                            UpdateValue value;

                            // The subscriber's key string is parsed by the accessor into a row
                            // key. A parse failure gives only that subscriber an error.
                            if (TryParseKey(accessor, fieldSub.Key, out object row))
                            {
                                // A row that is not found yields an empty string instead of an
                                // error.
                                value = new(
                                    index.TryGetSlow(row, out object slav)
                                        ? slav : string.Empty);
                            }
                            else
                            {
                                value = new(
                                    "Invalid key value.", ReturnCode.Error);
                            }

                            SubscriberUpdate update = SubscriberUpdate.From(fieldSub.Id, value);

                            buff[nextUpdate++] = update;

                            // The full buffer is sent as the whole array, and filling restarts at
                            // index 0, overwriting the entries just sent.
                            if (nextUpdate == buffSize)
                            {
                                _onMultipleUpdates(buff);
                                nextUpdate = 0;
                            }
                        }

                        // The remainder is sent as a segment, so leftover entries past nextUpdate
                        // from an earlier flush are not included.
                        if (nextUpdate > 0)
                        {
                            ArraySegment<SubscriberUpdate> segment = new(buff, 0, nextUpdate);

                            _onMultipleUpdates(segment);
                        }
                    }
                    else
                    {
                        UpdateValue fieldError = new(
                            $"Unknown field '{field}'.", ReturnCode.Error);
                        NotifySingleValue(fieldSubs, fieldError);
                    }
                }
            }

            /// <summary>
            /// Sends one value to every subscriber of the index column, with one event per data
            /// field.
            /// </summary>
            private void NotifySingleValue(
                IndexSubscribers indexSubs,
                in UpdateValue val)
            {
                foreach (HashSet<Subscriber> fieldSubs in indexSubs.FieldSubscribers.Values)
                {
                    NotifySingleValue(fieldSubs, val);
                }
            }

            private void NotifySingleValue(
                IEnumerable<Subscriber> subs,
                in UpdateValue val)
            {
                // The ids are a lazy projection that is enumerated only when the handler reads it.
                var ids = subs.Select(s => s.Id);

                _onSingleValueUpdate(ids, val);
            }

            /// <summary>
            /// Any exception from ParseKey becomes false with a null key.
            /// </summary>
            internal static bool TryParseKey(IndexedTableAccessor accessor, string serializedKey, out object keyValue)
            {
                try
                {
                    keyValue = accessor.ParseKey(serializedKey);
                    return true;
                }
                catch
                {
                    keyValue = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Identity is the request id plus the serialized row key, so one request subscribed with
        /// two keys forms two set entries.
        /// </summary>
        private readonly struct Subscriber : IEquatable<Subscriber>
        {
            public readonly RequestID Id;
            public readonly string Key;

            public Subscriber(
                RequestID id,
                string key)
            {
                Id = id;
                Key = key;
            }

            public bool Equals(in Subscriber other)
            {
                // Keys are compared with the ordinal string ==, so keys that differ only in case
                // are different subscribers.
                return Id.Equals(other.Id)
                    && Key == other.Key;
            }

            public bool Equals(Subscriber other)
            {
                return Equals(in other);
            }

            public override bool Equals(object obj)
            {
                return obj is Subscriber subscriber
                    && Equals(in subscriber);
            }

            public override int GetHashCode()
            {
                return HashCodeUtils.Combine(
                        Id.GetHashCode(),
                        HashCodeUtils.GetHashCodeSafe(Key, 0));
            }
        }

        /// <summary>
        /// Identity is the request id plus the formatting mode.
        /// </summary>
        private readonly struct MetadataSubscriber : IEquatable<MetadataSubscriber>
        {
            public readonly RequestID Id;
            public readonly bool FormatAsString;

            public MetadataSubscriber(
                RequestID id,
                bool formatAsString)
            {
                Id = id;
                FormatAsString = formatAsString;
            }

            public override int GetHashCode()
            {
                return HashCodeUtils.Combine(
                    Id.GetHashCode(),
                    FormatAsString.GetHashCode());
            }

            public override bool Equals(object obj)
            {
                return obj is MetadataSubscriber metadataSubscriber
                    && Equals(in metadataSubscriber);
            }

            public bool Equals(MetadataSubscriber other)
            {
                return Equals(in other);
            }

            public bool Equals(in MetadataSubscriber other)
            {
                return Id == other.Id
                    && FormatAsString == other.FormatAsString;
            }
        }

        /// <summary>
        /// Collects subscribers for one key on the context and decides when to hand them over. A
        /// System.Threading.Timer first ticks one second after construction and then every second.
        /// Gathering ends on the first tick that finds no edit since the previous tick and a table
        /// status other than NotStarted.
        /// </summary>
        private class GatheringGroup
        {
            private readonly LiveTableSubscription _subscription;
            private readonly Timer _timer;
            private readonly Dictionary<string, IndexSubscribers> _subscribers;
            private readonly Dictionary<string, HashSet<MetadataSubscriber>> _metadataSubscribers;
            private readonly Action<GatheringGroup> _lastTickHandler;
            /// <summary>
            /// Set by every Add and every successful Remove and cleared by a tick. While it is set,
            /// the group keeps gathering.
            /// </summary>
            private bool _recentlyEdited;
            /// <summary>
            /// Once set, later ticks do nothing, so the finish handler runs at most once.
            /// </summary>
            private bool _disposed;

            public GatheringGroup(LiveTableSubscription subscription,
                Action<GatheringGroup> lastTickHandler)
            {
                _subscription = subscription;
                _subscribers = new Dictionary<string, IndexSubscribers>(FieldNameEqualityComparer);
                _metadataSubscribers = new Dictionary<string, HashSet<MetadataSubscriber>>();
                _timer = new Timer(TimerTick, null, 1000, 1000);
                _lastTickHandler = lastTickHandler;
            }

            public LiveTableSubscription Subscription => _subscription;

            /// <summary>Getter for gathered subscribers.</summary>
            public IEnumerable<IndexSubscribers> GatheredSubs => _subscribers.Values;

            /// <summary>
            /// Projects the dictionary lazily into tuples, so each enumeration reflects the group's
            /// contents at that moment.
            /// </summary>
            public IEnumerable<(string metadataField, HashSet<MetadataSubscriber> subscribers)> MetadataSubscribers
                => _metadataSubscribers.Select(kvp => (kvp.Key, kvp.Value));

            public void Add(
                string indexColumn, string dataColumn, in Subscriber sub)
            {
                if (!_subscribers.TryGetValue(indexColumn, out IndexSubscribers data))
                {
                    data = new IndexSubscribers(indexColumn);
                    _subscribers.Add(indexColumn, data);
                }

                if (!data.FieldSubscribers.TryGetValue(dataColumn, out HashSet<Subscriber> subs))
                {
                    subs = new HashSet<Subscriber>();
                    data.FieldSubscribers.Add(dataColumn, subs);
                }

                // Adding a subscriber equal to one already present leaves the set unchanged but
                // still marks the group edited.
                _ = subs.Add(sub);
                _recentlyEdited = true;
            }

            public void Add(
                string metadataField, in MetadataSubscriber subscriber)
            {
                if (!_metadataSubscribers.TryGetValue(metadataField, out HashSet<MetadataSubscriber> subs))
                {
                    subs = new HashSet<MetadataSubscriber>();
                    _metadataSubscribers.Add(metadataField, subs);
                }

                _ = subs.Add(subscriber);
                _recentlyEdited = true;
            }

            public bool Remove(string indexColumn, string dataColumn, in Subscriber sub)
            {
                if (_subscribers.TryGetValue(indexColumn, out IndexSubscribers data) &&
                    data.FieldSubscribers.TryGetValue(dataColumn, out HashSet<Subscriber> subs) &&
                    subs.Remove(sub))
                {
                    // Prunes the emptied field set and, if that emptied the index entry, the index
                    // column too, so a group emptied this way reports no gathered subscribers.
                    if (subs.Count == 0
                        && RemoveAndCheckIfEmpty(data.FieldSubscribers, dataColumn)
                        && RemoveAndCheckIfEmpty(_subscribers, indexColumn))
                    {
                        _ = _subscribers.Remove(indexColumn);
                    }

                    _recentlyEdited = true;
                    return true;
                }

                return false;
            }

            public bool Remove(string metadataField, in MetadataSubscriber sub)
            {
                if (_metadataSubscribers.TryGetValue(metadataField, out HashSet<MetadataSubscriber> subs) &&
                    subs.Remove(sub))
                {
                    if (subs.Count == 0)
                    {
                        _ = _metadataSubscribers.Remove(metadataField);
                    }

                    _recentlyEdited = true;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Runs on a timer thread. The first check avoids queuing work after the group
            /// finished; the second, on the context, catches ticks that were queued before
            /// _disposed was set. Example: subscribes at 0 ms and 1,500 ms give a tick at 1,000
            /// that clears the flag, a tick at 2,000 that clears it again, and a finish at 3,000
            /// once the table has left NotStarted.
            /// </summary>
            private void TimerTick(object state)
            {
                if (_disposed) return;

                __syncContext.Enqueue(() =>
                {
                    if (_disposed) return;

                    if (_recentlyEdited || _subscription.Status == SynchronizationStatus.NotStarted)
                    {
                        _recentlyEdited = false;
                    }
                    else
                    {
                        _disposed = true;
                        _timer.Dispose();
                        _lastTickHandler(this);
                    }
                });
            }
        }

        private sealed partial class SubscriptionKey : IEquatable<SubscriptionKey>
        {
            /// <summary>
            /// Value key of one table. Subscriptions with equal symbol, date, curve version and
            /// tenor filter share a table and a gathering group.
            /// </summary>
            public SubscriptionKey(
                string symbol,
                DateTime? onDate,
                CurveVersionLabel curveVersion,
                EmptyTenorsFilter? tenorsFilter)
            {
                Symbol = symbol;
                OnDate = onDate;
                CurveVersion = curveVersion;
                TenorsFilter = tenorsFilter;
            }

            public string Symbol { get; }

            public DateTime? OnDate { get; }

            public CurveVersionLabel CurveVersion { get; }

            public EmptyTenorsFilter? TenorsFilter { get; }

            public override bool Equals(object obj)
            {
                return obj is SubscriptionKey other
                    && Equals(other);
            }

            /// <summary>
            /// Combines all four parts. Symbol's own hash is taken directly, while the optional
            /// parts go through GetHashCodeSafe.
            /// </summary>
            public override int GetHashCode()
            {
                return HashCodeUtils.Combine(
                    Symbol.GetHashCode(),
                    HashCodeUtils.GetHashCodeSafe(OnDate),
                    HashCodeUtils.GetHashCodeSafe(CurveVersion),
                    HashCodeUtils.GetHashCodeSafe(TenorsFilter));
            }
        }
    }
}
