/*
 * Keeps one live table open for a symbol and sends its cell and metadata values to request IDs.
 * Each kind of subscription uses two maps: one from request ID to target, and one from target to
 * the set of request IDs. Many requests for the same cell or field therefore share one entry, and
 * a request can still be removed by its ID alone. The add methods register the request first and
 * then answer at once from the table when they can. Later values reach callers through NewUpdate,
 * raised from the table's change handler. Dispose unhooks that handler and disposes the table.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.Rtd;

namespace Storm
{
    internal class LiveTableSubscription : IDisposable
    {
        private readonly string _symbol;
        private readonly MarketConnection _connection;
        private readonly LiveTable _table;
        /// <summary>
        /// Turns a cell subscription's string key into the table's key type. It is looked up on
        /// first use and then reused.
        /// </summary>
        private DataTableKeyDeserializer _keyDeserializer;

        public event RequestUpdateHandler NewUpdate;

        /// <summary>
        /// Forward map for cell requests. It is kept in step with _subscriptions so that removal by
        /// ID can find the shared entry.
        /// </summary>
        private readonly Dictionary<RequestID, TableCellSubscription> _requestIds =
            new Dictionary<RequestID, TableCellSubscription>();

        /// <summary>
        /// Reverse map: each cell lists every request ID that wants it, so one read of the table
        /// feeds all of them.
        /// </summary>
        private readonly Dictionary<TableCellSubscription, HashSet<RequestID>> _subscriptions = new Dictionary<TableCellSubscription, HashSet<RequestID>>();

        /// <summary>
        /// Metadata requests are keyed by field name and the format-as-string flag, so the same
        /// field asked for raw and as a string forms two separate entries.
        /// </summary>
        private readonly Dictionary<RequestID, (string, bool)> _metadataRequestIds =
            new Dictionary<RequestID, (string, bool)>();

        private readonly Dictionary<(string, bool), HashSet<RequestID>> _metadataSubscriptions =
            new Dictionary<(string, bool), HashSet<RequestID>>();

        public LiveTableSubscription(MarketConnection connection, string symbol, DateTime? date,
            CurveVersionLabel curveVersion, EmptyTenorsFilter? tenorsFilter)
        {
            _symbol = symbol;
            _connection = connection;
            var ltFacet = _connection.AsFacetSafe<LiveTableFacet>();
            var key = new SingleSymbolEntity(_symbol);
            _table = ltFacet.GetTable(key, date, curveVersion, expandMetadataToColumns: false, emptyTenorsFilter: tenorsFilter);
            _table.TableChanged += OnTableChanged;
        }

        /// <summary>
        /// Acts only once the table reports Stable, and then pushes the current value of every
        /// subscribed cell and metadata field, not only those that changed. Cells or fields the
        /// table lacks raise no update. Any exception is traced and swallowed, which also ends the
        /// pass, so requests later in the loops get nothing for that change.
        /// </summary>
        private void OnTableChanged()
        {
            try
            {
                if (_table.Status != SynchronizationStatus.Stable) return;
                EnsureKeyDeserializer();
                foreach (var subscriptionList in _subscriptions)
                {
                    var key = _keyDeserializer(subscriptionList.Key.Key);
                    if (_table.TryGetSlow(key, subscriptionList.Key.Column, out var value))
                    {
                        foreach (var sub in subscriptionList.Value)
                        {
                            // Validate whether the received value is NaN
                            var update = value is double doubleValue && double.IsNaN(doubleValue)
                                ? UpdateValues.Empty
                                : new UpdateValue(value, ReturnCode.Ok);

                            NewUpdate?.Invoke(sub, update);
                        }
                    }
                }

                foreach (var subscriptionList in _metadataSubscriptions)
                {
                    if (_table.Metadata.TryGetValue(subscriptionList.Key.Item1, out var value))
                    {
                        foreach (var sub in subscriptionList.Value)
                        {
                            // Unlike cell values, metadata goes through RTD.FormatValue with the
                            // flag stored in the key.
                            NewUpdate?.Invoke(sub, RTD.FormatValue(new UpdateValue(value, ReturnCode.Ok), subscriptionList.Key.Item2));
                        }
                    }
                }
            }
            catch (Exception error)
            {
                System.Diagnostics.Trace.TraceError(error.ToString());
            }
        }
        
        /// <summary>
        /// Picks the deserializer by the key column's type. An unknown type raises an argument
        /// error; when this runs from OnTableChanged, that error is caught and traced.
        /// </summary>
        private void EnsureKeyDeserializer()
        {
            if (_keyDeserializer == null)
            {
                var type = _table.GetKeyType();
                if (!KeyDeserializers.Deserializers.TryGetValue(type, out _keyDeserializer))
                {
                    ExceptionHelpers.ThrowArgument($"Unknown key type {type}");
                }
            }
        }

        /// <summary>
        /// The request is registered before the table is read, so even a WaitingForData answer is
        /// followed by pushes from OnTableChanged. The result is the cell value (NaN as Empty) when
        /// the table is stable and holds the cell. Otherwise it is Error when the table is in
        /// error, and otherwise WaitingForData, which covers a stable table without that cell.
        /// Adding the same ID for the same cell again changes nothing, because the set ignores
        /// duplicates.
        /// </summary>
        public UpdateValue AddSubscription(RequestID id, TableCellSubscription subscription)
        {
            
            if (!_subscriptions.TryGetValue(subscription, out var ids))
            {
                ids = new HashSet<RequestID>();
                _subscriptions.Add(subscription, ids);
            }

            ids.Add(id);
            _requestIds[id] = subscription;

            if (_table.IsStable())
            {
                EnsureKeyDeserializer();
                var key = _keyDeserializer(subscription.Key);
                if (_table.TryGetSlow(key, subscription.Column, out var value))
                {
                    if (value is double doubleValue && double.IsNaN(doubleValue))
                        return UpdateValues.Empty;
                    return new UpdateValue(value, ReturnCode.Ok);
                }
            }

            if (_table.IsError())
            {
                return UpdateValues.Error;
            }

            return UpdateValues.WaitingForData;
        }

        /// <summary>
        /// Uses the same registration scheme as AddSubscription, but for metadata fields. If the
        /// table is stable but lacks the field, or is still loading, the field name "Symbol" is
        /// still answered from the constructor's symbol. An error state returns Error before that
        /// check is reached.
        /// </summary>
        public UpdateValue AddMetadataSubscription(RequestID id, string metadataFieldName, bool formatAsString)
        {
            var subTuple = (metadataFieldName, formatAsString);
            if (!_metadataSubscriptions.TryGetValue(subTuple, out var ids))
            {
                ids = new HashSet<RequestID>();
                _metadataSubscriptions.Add(subTuple, ids);
            }

            ids.Add(id);
            _metadataRequestIds[id] = subTuple;

            if (_table.IsStable())
            {
                if (_table.Metadata.TryGetValue(metadataFieldName, out var value))
                {
                    return RTD.FormatValue(new UpdateValue(value, ReturnCode.Ok), formatAsString);
                }
            }
            else if (_table.IsError())
            {
                return UpdateValues.Error;
            }

            // The symbol is known without the table's metadata
            if ("Symbol".Equals(metadataFieldName))
            {
                return new UpdateValue(_symbol, ReturnCode.Ok);
            }
            return UpdateValues.WaitingForData;
        }

        /// <summary>
        /// Tries the cell maps first and the metadata maps only if the ID was not found there.
        /// Returns false when the ID is in neither.
        /// </summary>
        public bool RemoveSubscription(RequestID subscription)
        {
            return RemoveFromSubscriptions(subscription, _requestIds, _subscriptions)
                   || RemoveFromSubscriptions(subscription, _metadataRequestIds, _metadataSubscriptions);
        }

        /// <summary>
        /// Removes one request ID from a forward/reverse pair of maps. Returns true whenever the ID
        /// was in the forward map, even if the reverse map had no entry for it. A reverse entry is
        /// deleted once its set is empty, which is what lets HasSubscriptions turn false.
        /// </summary>
        internal static bool RemoveFromSubscriptions<TKey>(RequestID subscription, Dictionary<RequestID, TKey> requestIds,
            Dictionary<TKey, HashSet<RequestID>> subscriptions)
        {
            if (requestIds.TryGetValue(subscription, out var subscriptionData))
            {
                requestIds.Remove(subscription);
                if (subscriptions.TryGetValue(subscriptionData, out var subs))
                {
                    subs.Remove(subscription);
                    if (subs.Count <= 0)
                    {
                        subscriptions.Remove(subscriptionData);
                    }
                }

                return true;
            }

            return false;
        }

        public bool HasSubscriptions => _subscriptions.Count > 0 || _metadataSubscriptions.Count > 0;

        /// <summary>
        /// Unhooks the handler first so that OnTableChanged is no longer called for this table.
        /// </summary>
        public void Dispose()
        {
            _table.TableChanged -= OnTableChanged;
            _table.Dispose();
        }
    }

    /// <summary>
    /// Dictionary key for one table cell: the row key in string form, decoded later by the table's
    /// key deserializer, plus the column name. Both must be non-null, and equality is ordinal on
    /// both strings, matching the combined hash.
    /// </summary>
    struct TableCellSubscription : IEquatable<TableCellSubscription>
    {
        public string Key { get; }
        public string Column { get; }
        
        public TableCellSubscription(string key, string column)
        {
            ExceptionHelpers.ThrowIfNull(key, nameof(key));
            ExceptionHelpers.ThrowIfNull(column, nameof(column));
            Key = key;
            Column = column;
        }

        public override bool Equals(object obj)
        {
            if (obj is TableCellSubscription sub)
            {
                return Equals(sub);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(Key.GetHashCode(), Column.GetHashCode());
        }

        public bool Equals(TableCellSubscription other)
        {
            return Key == other.Key && Column == other.Column;
        }
    }
}
