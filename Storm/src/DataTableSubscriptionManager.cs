/*
 * Shares one LiveTableSubscription among every request that asks for the same symbol, curve date,
 * string-formatting flag, empty-tenor filter and curve version, keyed by SubscriptionKey.
 * Subscribe and SubscribeMetadata find or create the shared table, attach this manager's
 * OnNewUpdate to it, register the request with it and return the table's first value for that
 * request. Updates from any table are re-raised through NewUpdate. Unsubscribe removes a request
 * from whichever table holds it and disposes that table once it reports no subscriptions, and
 * Dispose detaches and disposes all remaining tables.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Diagnostics;
using QuadeRex;
using Ellevo.Data;

namespace Storm
{
    /// <summary>
    /// Manages the sharing of subscriptions amongst multiple clients.
    /// </summary>
    internal class DataTableSubscriptionManager : IDisposable
    {
        private readonly MarketConnection _connection;
        /// <summary>
        /// One live table per distinct key; a table is dropped from here when it reports no
        /// subscriptions after a removal.
        /// </summary>
        private readonly Dictionary<SubscriptionKey, LiveTableSubscription> _tableSubscriptions;

        public event RequestUpdateHandler NewUpdate;

        public DataTableSubscriptionManager(MarketConnection connection)
        {
            ExceptionHelpers.ThrowIfNull(connection, nameof(connection));

            _connection = connection;
            _tableSubscriptions = new Dictionary<SubscriptionKey, LiveTableSubscription>();
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            foreach (var sub in _tableSubscriptions.Values)
            {
                sub.NewUpdate -= OnNewUpdate;
                sub.Dispose();
            }

            _tableSubscriptions.Clear();
        }

        public UpdateValue Subscribe(in RequestID id, string symbol, DateTime? date, CurveVersionLabel curveVersion, string key, string field, EmptyTenorsFilter? filter)
        {
            // Cell subscriptions always key with formatAsString false, so they share a table with
            // metadata subscriptions for the same symbol, date, filter and curve version that also
            // pass false.
            var subKey = new SubscriptionKey(symbol, date, false, filter, curveVersion);
            if (!_tableSubscriptions.TryGetValue(subKey, out var subscription))
            {
                subscription = new LiveTableSubscription(_connection, symbol, date, curveVersion, filter);
                // The handler is attached only when the table is created, so each table forwards
                // an update once however many requests share it.
                subscription.NewUpdate += OnNewUpdate;
                _tableSubscriptions.Add(subKey, subscription);
            }

            return subscription.AddSubscription(id, new TableCellSubscription(key, field));
        }

        public UpdateValue SubscribeMetadata(in RequestID id, string symbol, DateTime? date, CurveVersionLabel curveVersion, string field, bool formatAsString, EmptyTenorsFilter? filter)
        {
            var subKey = new SubscriptionKey(symbol, date, formatAsString, filter, curveVersion);
            if (!_tableSubscriptions.TryGetValue(subKey, out var subscription))
            {
                subscription = new LiveTableSubscription(_connection, symbol, date, curveVersion, filter);
                subscription.NewUpdate += OnNewUpdate;
                _tableSubscriptions.Add(subKey, subscription);
            }

            return subscription.AddMetadataSubscription(id, field, formatAsString);
        }

        private void OnNewUpdate(RequestID id, in UpdateValue value)
        {
            NewUpdate?.Invoke(id, value);
        }

        /// <summary>
        /// Asks each table in turn to remove the id and stops at the first that accepts; returns
        /// false when no table knows it.
        /// </summary>
        public bool Unsubscribe(in RequestID id)
        {
            foreach (var subPair in _tableSubscriptions)
            {
                var subscription = subPair.Value;
                if (!subscription.RemoveSubscription(id))
                {
                    continue;
                }

                if (!subscription.HasSubscriptions)
                {
                    subscription.NewUpdate -= OnNewUpdate;
                    // The return right after this removal means the loop never advances over the
                    // changed dictionary.
                    _tableSubscriptions.Remove(subPair.Key);
                    subscription.Dispose();
                }

                return true;
            }

            return false;
        }

        private sealed class SubscriptionKey : IEquatable<SubscriptionKey>
        {
            public SubscriptionKey(string fieldName, DateTime? curveDate, bool formatAsString, EmptyTenorsFilter? includeEmptyTenors, CurveVersionLabel curveVersion)
            {
                // The symbol passed by the manager is held in FieldName.
                FieldName = fieldName;
                CurveDate = curveDate;
                FormatAsString = formatAsString;
                // A null filter becomes the enum's default, so null and the default value give the
                // same key.
                IncludeEmptyTenors = includeEmptyTenors.GetValueOrDefault();
                CurveVersion = curveVersion;
            }

            public string FieldName { get; }
            public DateTime? CurveDate { get; }
            public bool FormatAsString { get; }
            public EmptyTenorsFilter IncludeEmptyTenors { get; }
            public CurveVersionLabel CurveVersion { get; }

            public bool Equals(SubscriptionKey other)
            {
                return FieldName.Equals(other.FieldName) &&
                       CurveDate.Equals(other.CurveDate) &&
                       FormatAsString == other.FormatAsString &&
                       IncludeEmptyTenors == other.IncludeEmptyTenors &&
                       CurveVersion == other.CurveVersion;
            }

            public override bool Equals(object obj)
            {
	            return obj is SubscriptionKey subKey && Equals(subKey);
            }

            public override int GetHashCode()
            {
                // Null symbol or date parts hash as 0, matching Equals, where two null dates are
                // equal.
                var fn = FieldName?.GetHashCode() ?? 0;
                var date = CurveDate?.GetHashCode() ?? 0;
                return HashCodeUtils.Combine(fn, date,
                    FormatAsString.GetHashCode(), IncludeEmptyTenors.GetHashCode(), CurveVersion.GetHashCode());
			}
        }
    }
}
