/*
 * Routes history subscriptions to one subscription manager per bar compression, daily through
 * yearly, and relays all their updates through a single NewUpdate event. For symbols starting with
 * "@", it also records each request's symbol and a replay action. It subscribes once per such
 * symbol to a live user-defined symbol list. When that list fires, every request for the symbol is
 * unsubscribed from all managers and then replayed. Unsubscribe and Dispose undo this bookkeeping,
 * and the class registers itself as the "history" debug probe.
 */
namespace Storm {
    using System;
    using System.Collections.Generic;
    using Ellevo.Data;
    using Ellevo.Connectivity.IpcClient;
    using Storm.Rtd;

    class HistoryManager : IDisposable, ICanBeProbed {
        /// <summary>
        /// One manager per compression, keyed by request type; the constructor fixes the keys and
        /// Dispose sets this to null.
        /// </summary>
        Dictionary<RTD.RequestType, HistorySubscriptionManager<HistoryBar>> _managers;
        MarketConnection _marketConnection;
        LiveUserDefinedSymbolsList _userSymbols;

        public event RequestUpdateHandler NewUpdate;

        /// <summary>
        /// Holds entries only for "@" symbols: each request's symbol and a closure that repeats its
        /// original manager Subscribe call.
        /// </summary>
        Dictionary<RequestID, (string symbol, Action action)> _perRequestData = new Dictionary<RequestID, (string symbol, Action action)>();
        /// <summary>
        /// Reverse index from each "@" symbol to the requests using it; Unsubscribe removes a key
        /// once its list reaches zero.
        /// </summary>
        Dictionary<string, List<RequestID>> _perSymbolRequests = new Dictionary<string, List<RequestID>>();

        public HistoryManager(AsyncServerConnection server, MarketConnection marketConnection, ILogger log) {
            _marketConnection = marketConnection;
            _managers = new Dictionary<RTD.RequestType, HistorySubscriptionManager<HistoryBar>> {
                { RTD.RequestType.Daily, new DailySubscriptionManager(server, log) },
                { RTD.RequestType.Weekly, new WeeklySubscriptionManager(server, log) },
                { RTD.RequestType.Monthly, new MonthlySubscriptionManager(server, log) },
                { RTD.RequestType.Quarterly, new QuarterlySubscriptionManager(server, log) },
                { RTD.RequestType.Yearly, new YearlySubscriptionManager(server, log) }
            };

            foreach (var mgr in _managers.Values) {
                mgr.NewUpdate += OnNewUpdate;
            }

            // Registration happens during construction, so the probe can reach the instance as
            // soon as it exists.
            Register();
        }

        void OnNewUpdate(RequestID id, UpdateValue val) {
            NewUpdate?.Invoke(id, val);
        }

        public UpdateValue Subscribe(RTD.RequestType type, RequestID topicID, SymbolData symbol, string field, BarDate barDate) {
            if (symbol.Symbol.StartsWith("@")) {
                var sym = symbol.Symbol;
                // The live list is created lazily from the market connection's facet; if the facet
                // is absent, "@" symbols fall through to a plain subscription with no replay
                // tracking.
                if (_userSymbols == null) {
                    var facet = _marketConnection.AsFacet<UserDefinedSymbolsFacet>();
                    if (facet != null) {
                        _userSymbols = new LiveUserDefinedSymbolsList(facet.UserDefinedSymbols);
                    }
                }
                if (_userSymbols != null) {
                    // Only the first request for a symbol subscribes to the live list; later
                    // requests just join the list below. The callback reads _perSymbolRequests
                    // when it fires, so it also sees requests added after it was registered.
                    if (!_perSymbolRequests.ContainsKey(sym)) {
                        _userSymbols.Subscribe(sym, () => {
                            // The request type is not stored, so every manager is asked to drop
                            // each ID; all drops finish before any replay resubscribes.
                            foreach (var oldId in _perSymbolRequests[sym]) {
                                foreach (var mgr in _managers) {
                                    mgr.Value.Unsubscribe(oldId);
                                }
                            }
                            foreach (var oldid in _perSymbolRequests[sym]) {
                                _perRequestData[oldid].action();
                            }
                        });
                    }
                    _perRequestData[topicID] = (sym, () => _managers[type].Subscribe(topicID, symbol, field, barDate));
                    if (!_perSymbolRequests.ContainsKey(sym)) {
                        _perSymbolRequests[sym] = new List<RequestID>();
                    }
                    _perSymbolRequests[sym].Add(topicID);
                }
            }

            // The live-list bookkeeping is extra; this normal subscription runs for every symbol,
            // "@" or not.
            return _managers[type].Subscribe(topicID, symbol, field, barDate);
        }

        public bool Unsubscribe(RequestID topicID) {
            // Only requests that went through the "@" path have an entry here.
            if (_perRequestData.TryGetValue(topicID, out var data)) {
                var sym = data.symbol;
                _perRequestData.Remove(topicID);
                _perSymbolRequests[sym].Remove(topicID);
                if (_perSymbolRequests[sym].Count == 0) {
                    _perSymbolRequests.Remove(sym);
                    // The symbol's last request is gone, so its live-list subscription is
                    // released.
                    _userSymbols.Unsubscribe(sym);
                }
            }
            // Each manager is offered the ID in turn; the first one that reports owning it ends
            // the search, and false means none did.
            foreach (var mgr in _managers) {
                if (mgr.Value.Unsubscribe(topicID)) {
                    return true;
                }
            }
            return false;
        }

        public void Dispose() {
            if (_userSymbols != null) {
                // Releases every live-list subscription still held; the two dictionaries
                // themselves are left filled.
                foreach (var sym in _perSymbolRequests.Keys) {
                    _userSymbols.Unsubscribe(sym);
                }
            }
            if (_managers != null) {
                foreach (var mgr in _managers.Values) {
                    mgr.NewUpdate -= OnNewUpdate;
                    mgr.Dispose();
                }
                // Null marks disposal, which RefreshStaticData checks before doing anything.
                _managers = null;
            }
        }

        public void RefreshStaticData(IEnumerable<RequestID> ids) {
            if (_managers != null) {
                foreach (var mgr in _managers.Values) {
                    // Every manager is asked to refresh the same full set of IDs.
                    mgr.ForceRefresh(ids);
                }
            }
        }

        internal UpdateValue SubscribeToCombinedDates(RTD.RequestType type, RequestID requestID, IEnumerable<SymbolData> symbolsList, DateInput date, int index) {
            return _managers[type].SubscribeToCombinedDates(requestID, symbolsList, date, index);
        }

        public void Register() {
            DebugProbe.Instance.Register(ProbeName, this);
        }

        public string ProbeName => "history";

        /// <summary>
        /// Expects space-separated words, with the probe name first. For example, "history list"
        /// lists all managers. "history w list" maps the letter w to Weekly and hands the whole
        /// string to the weekly manager's Probe.
        /// </summary>
        public IEnumerable<string> Probe(string param) {
            Dictionary<string, RTD.RequestType> collect = new Dictionary<string, RTD.RequestType>() { { "d", RTD.RequestType.Daily }, { "w", RTD.RequestType.Weekly }, { "m", RTD.RequestType.Monthly }, { "q", RTD.RequestType.Quarterly }, { "y", RTD.RequestType.Yearly } };
            var parameters = param.Split(" ".ToCharArray());
            if (parameters.Length >= 2) {
                if (parameters[1] == "list") {
                    return ListAllHistories();
                }
            }
            if (parameters.Length >= 3) {
                // Only the first character counts, so "d" and "daily" both select Daily.
                var db = parameters[1].Substring(0, 1);
                if (!collect.TryGetValue(db, out var type)) {
                    return new string[] { "database for compression " + db + " doesn't exist" };
                }

                if (_managers.TryGetValue(type, out var manager)) {
                    return manager.Probe(param);
                }
            }

            return new string[] { "probe for: " + param + " not available" };
        }

        /// <summary>
        /// Builds queries such as "history d list" from each name's first letter and runs them
        /// through Probe, putting a "db:" header before each manager's output.
        /// </summary>
        private IEnumerable<string> ListAllHistories() {
            string[] names = new string[] { "daily", "weekly", "monthly", "quarterly", "yearly" };
            List<string> result = new List<string>();
            foreach (var name in names) {
                result.Add("db: " + name);
                result.AddRange(Probe("history " + name.Substring(0, 1) + " list"));
            }
            return result;
        }
    }

    /// <summary>
    /// Result of a bar lookup: either a bare status, or Found together with the chunk and the bar's
    /// index in it.
    /// </summary>
    public class BarHolder<T> where T : struct, IStandardDailyBar {
        public BarFindResult Status { get; private set; }
        public IHistoryChunk<T> Chunk { get; private set; }
        public int? BarIndex { get; private set; }

        /// <summary>
        /// The status-only form leaves Chunk and BarIndex null.
        /// </summary>
        public BarHolder(BarFindResult status) {
            Status = status;
            Chunk = null;
            BarIndex = null;
        }

        /// <summary>
        /// This form always sets Status to Found.
        /// </summary>
        public BarHolder(IHistoryChunk<T> chunk, int index) {
            Status = BarFindResult.Found;
            Chunk = chunk;
            BarIndex = index;
        }
    }
}
