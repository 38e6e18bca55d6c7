/*
 * Routes intraday subscriptions to one IntradaySubscriptionManager per compression value, creating
 * each manager the first time its compression is requested and relaying all their updates through
 * one NewUpdate event. _subscriptions remembers which compression each request ID went to, so
 * Unsubscribe can find the owning manager. The constructor registers the instance with DebugProbe
 * under "intraday". Probe answers text queries by listing the compressions held or by handing the
 * query to one manager.
 */
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using System;
using System.Collections.Generic;

namespace Storm
{
    internal class IntradayManager : IDisposable, ICanBeProbed
    {
        /// <summary>
        /// Keyed by compression; each manager is created on demand by Subscribe or
        /// SubscribeToCombinedDates and is only removed when Dispose clears the whole dictionary.
        /// </summary>
        private Dictionary<int, IntradaySubscriptionManager> _managers;
        private Dictionary<RequestID, int> _subscriptions;

        private AsyncServerConnection _connection;
        private ILogger _logger;

        public event RequestUpdateHandler NewUpdate;

        public IntradayManager(AsyncServerConnection conn, ILogger log)
        {
            _connection = conn;
            _logger = log;
            _managers = new Dictionary<int, IntradaySubscriptionManager>();
            _subscriptions = new Dictionary<RequestID, int>();
            Register();
        }

        public UpdateValue Subscribe(RequestID topicID, SymbolData symbol, string field, int compression, BarDate barDate)
        {
            IntradaySubscriptionManager mgr = null;
            if (!_managers.TryGetValue(compression, out mgr))
            {
                mgr = new IntradaySubscriptionManager(_connection, compression, _logger);
                _managers.Add(compression, mgr);
                mgr.NewUpdate += OnNewUpdate;
            }
            // Indexer assignment, so a repeated topicID replaces its earlier compression entry
            // instead of throwing.
            _subscriptions[topicID] = compression;
            return mgr.Subscribe(topicID, symbol, field, barDate);
        }

        public bool Unsubscribe(RequestID topicID)
        {
            int compression;
            if (_subscriptions.TryGetValue(topicID, out compression))
            {
                // The entry is dropped before the manager is asked, so it is gone even when the
                // manager's Unsubscribe returns false.
                _subscriptions.Remove(topicID);
                return _managers[compression].Unsubscribe(topicID);
            }
            return false;
        }

        private void OnNewUpdate(RequestID id, UpdateValue val)
        {
            // Without this check, raising the event with no handler attached would throw a
            // NullReferenceException.
            if (NewUpdate != null)
            {
                NewUpdate(id, val);
            }
        }

        public void Dispose()
        {
            if (_managers != null)
            {
                foreach (var uh in _managers.Values)
                {
                    // Detaching before disposing stops this instance from relaying anything the
                    // manager raises while shutting down.
                    uh.NewUpdate -= OnNewUpdate;
                    uh.Dispose();
                }
                // Once this is null, RefreshStaticData and a second Dispose do nothing.
                _managers = null;
            }
        }

        internal void RefreshStaticData(IEnumerable<RequestID> reqIDs)
        {
            if (_managers != null)
            {
                foreach (var uh in _managers.Values)
                {
                    // Every manager receives the same reqIDs, whatever compression those requests
                    // were made with.
                    uh.ForceRefresh(reqIDs);
                }
            }
        }

        internal UpdateValue SubscribeToCombinedDates(int compression, RequestID requestID, IEnumerable<SymbolData> symbolsList, DateInput date, int index)
        {
            IntradaySubscriptionManager mgr = null;
            if (!_managers.TryGetValue(compression, out mgr))
            {
                mgr = new IntradaySubscriptionManager(_connection, compression, _logger);
                _managers.Add(compression, mgr);
                mgr.NewUpdate += OnNewUpdate;
            }
            // Unlike Subscribe, Add throws ArgumentException if requestID is already mapped.
            _subscriptions.Add(requestID, compression);
            return mgr.SubscribeToCombinedDates(requestID, symbolsList, date, index);
        }

        #region ICanBeProbed

        public void Register()
        {
            var instance = DebugProbe.Instance;
            instance.Register(ProbeName, this);
        }

        public IEnumerable<string> Probe(string param)
        {
            // The split is on single spaces, so "intraday 5" gives token "5", while "intraday  5"
            // gives an empty second token that ProbeForASingleDb reports as a bad specification.
            string[] probeSpecificSplitted = param.Split(" ".ToCharArray());
            if (probeSpecificSplitted.Length >= 2)
            {
                if (probeSpecificSplitted[1] == "list")
                {
                    return ListAllIntradayDbs(param);
                }
                else
                {
                    return ProbeForASingleDb(param);
                }
            }
            // A query with fewer than two tokens gets an empty result.
            return new string[0];
        }

        private IEnumerable<string> ProbeForASingleDb(string param)
        {
            string[] probeSpecificSplitted = param.Split(" ".ToCharArray());

            int compression;
            if (int.TryParse(probeSpecificSplitted[1], out compression))
            {
                IntradaySubscriptionManager mgr;
                if (_managers.TryGetValue(compression, out mgr))
                {
                    // The manager receives the whole query string, including the compression
                    // token.
                    return mgr.Probe(param);
                }
                else
                {
                    return new string[] { "no db for " + compression + " compression" };
                }
            }
            else
            {
                return new string[] { "error - bad specification for intraday compression: " + probeSpecificSplitted[1] };
            }
        }

        private IEnumerable<string> ListAllIntradayDbs(string param)
        {
            var res = new List<string>();
            foreach (var dbKey in _managers.Keys)
            {
                var db = _managers[dbKey];

                // A compression key of 5 produces "5 min ".
                string s = string.Format("{0} min ", dbKey);
                res.Add(s);
            }
            return res;
        }

        public string ProbeName => "intraday";

        #endregion // ICanBeProbed
    }
}
