/*
 * Answers requests for one field of one news row, per source and row index, by sharing one live
 * news query result among all requests for the same source. Subscribe creates or widens that query
 * and records the request, GetValue reads the row and maps the field name to a value, and
 * Unsubscribe drops the request and disposes the shared details once no request is left. Two
 * dictionaries share the same details objects: one keyed by source and one keyed by request ID, so
 * an ID can be traced back to its source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Connectivity.IpcClient;

namespace Storm
{
    class NewsRow
    {
        public DateTime? Date { get; set; }
        public string Headline { get; set; }
        public string Story { get; set; }
        public string Source { get; set; }
    }

    class NewsSubscriptionManager : IDisposable
    {
        readonly AsyncServerConnection _connection;
        readonly ILogger _log;
        /// <summary>
        /// Keyed by source. Each entry stores its own source as Key, so Unsubscribe can remove it
        /// knowing only the request ID.
        /// </summary>
        Dictionary<string, NewsSubscriptionDetails> _subscriptions;
        Dictionary<RequestID, NewsSubscriptionDetails> _subscriptionIds;

        public NewsSubscriptionManager(AsyncServerConnection conn, ILogger log)
        {
            _connection = conn;
            _log = log;
            _subscriptions = new Dictionary<string, NewsSubscriptionDetails>();
            _subscriptionIds = new Dictionary<RequestID, NewsSubscriptionDetails>();
        }

        public event Action<RequestID, UpdateValue> NewUpdate;
        /// <summary>
        /// Copies the event to a local first, so the null check and the call use the same handler
        /// list.
        /// </summary>
        public void OnNewUpdate(RequestID requestId, UpdateValue val)
        {
            var nu = NewUpdate;
            if (nu != null) nu(requestId, val);
        }

        public bool Unsubscribe(RequestID reqId)
        {
            if (!_subscriptionIds.ContainsKey (reqId))
                return false;

            var sd = _subscriptionIds[reqId];
            _subscriptionIds.Remove (reqId);
            sd.Remove (reqId);

            // Remove subscriptions that have no one subscribed to them
            if (!sd.HasSubscriptions)
            {
                _subscriptions.Remove(sd.Key);
                sd.Dispose();
            }

            return true;
        }

        /// <summary>
        /// The query depth is the index rounded up to the next multiple of 100: index 0 or 99 gives
        /// 100, and index 150 gives 200. An existing source is queried again when that depth is at
        /// least the current row count, so 100 held rows and index 150 replace the result with a
        /// 200-row query.
        /// </summary>
        public UpdateValue Subscribe (RequestID topicID, string source, string fieldName, int index)
        {
            // We want to look back a little so cut to the hundreds.
            int limit = ((index / 100) + 1) * 100;

            if (!_subscriptions.ContainsKey (source))
            {
                var result = Query (source, limit);
                _subscriptions[source] = new NewsSubscriptionDetails (result) { Key = source };
                _subscriptions[source].PropertyChanged += OnSubscriptionPropertyChanged;
            }
            else if (limit >= _subscriptions[source].Result.Count)
                _subscriptions[source].Result = Query(source, limit);
            
            return GetValue (topicID, source, fieldName, index);
        }

        void OnSubscriptionPropertyChanged (object sender, PropertyChangedEventArgs e)
        {
        }

        UpdateValue GetValue (RequestID topicID, string source, string fieldName, int index)
        {
            var sub = _subscriptions[source];
            sub.Add (topicID, fieldName, index);
            _subscriptionIds[topicID] = sub;

            // The row is read straight from the result at the requested index.
            var row = sub.Result[index];
            return GetValue (row, fieldName);
        }
        /// <summary>
        /// The field name is lowercased, so "Headline" and "headline" match. A null row, an unknown
        /// field or a row with no date gives Empty.
        /// </summary>
        UpdateValue GetValue (NewsRow row, string field)
        {
            field = field.ToLower();

            if (row != null)
            {
                if (field == "date")
                {
                    if (!row.Date.HasValue)
                        return UpdateValues.Empty;
                    return new UpdateValue(row.Date);
                }
                if (field == "headline")
                    return new UpdateValue(row.Headline);
                if (field == "story")
                    return new UpdateValue(row.Story);
                if (field == "source")
                    return new UpdateValue(row.Source);
            }

            return UpdateValues.Empty;
        }

        /// <summary>
        /// Rows are filtered to the exact source and depth, then ordered by story time in UTC,
        /// oldest first.
        /// </summary>
        LiveCollectionQueryResult<KnownFields,DateTime?,NewsRow> Query (string source, int rows)
        {
			LiveCollectionQuery<KnownFields> query = QueryGenerators.AdviseNews (_connection);
            return query.Where (row => row.Source == source && row.Depth == rows)
                .OrderBy (row => row.StoryDateTimeUtc)
                .Select (row => new NewsRow() { Date = row.StoryDateTimeUtc, Headline = row.Headline, Story = row.Story, Source = row.Source });
        }

        public void Dispose()
        {
            if (_subscriptions != null)
            {
                foreach (var sd in _subscriptions.Values)
                    sd.Dispose();
                _subscriptionIds.Clear();
                // After this, the null check above skips the disposal loop on any later call.
                _subscriptions = null;
            }
        }
    }
}
