/*
 * Routes history requests, keyed by request ID, to one shared HistorySubscriptions per symbol and
 * missing-bar option pair, and disposes that object once its last subscriber leaves. Combined-date
 * requests for a list of symbols share one factory-made CombinedDates, which also subscribes to
 * each symbol's history under its own ID for the Close field, so those per-symbol objects stay
 * alive while it exists. Updates from both kinds are relayed through one NewUpdate event.
 * Unsubscribe checks plain subscriptions first and falls back to combined dates. Probe answers
 * text diagnostics: a symbol list and chunk dumps for one or all symbols.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;

namespace Storm
{
    internal class HistorySubscriptionManager : IDisposable, ICanBeProbed
    {
        /// <summary>
        /// Dictionary key pairing a symbol with its missing-bar handling, so the same symbol with a
        /// different option gets its own HistorySubscriptions and storage; equality and hash both
        /// combine the two parts.
        /// </summary>
        class SymbolAndFillData
        {
            public SymbolData Symbol { get; private set; }
            public MissingBarOptions MissingBarOptions { get; private set; }
            public SymbolAndFillData(SymbolData symbol, MissingBarOptions options)
            {
                Symbol = symbol;
                MissingBarOptions = options;
            }
            public override bool Equals(object obj)
            {
                if (obj is SymbolAndFillData)
                {
                    var other = obj as SymbolAndFillData;
                    return Symbol.Equals(other.Symbol) && MissingBarOptions == other.MissingBarOptions;
                }
                return false;
            }
            public override int GetHashCode()
            {
                return (Symbol != null ? Symbol.GetHashCode() : 0) ^ MissingBarOptions.GetHashCode();
            }
        }
        /// <summary>
        /// Remembers the list key next to the combined object, so the entry in _combinedDates can
        /// be removed when the last request leaves.
        /// </summary>
        class CombinedDatesSubsData
        {
            public CombinedDates CombinedDates;
            public SymbolDataList SymbolDataList;
        }
        private ILogger _log;
        private IDataHandlingFactory _dataFactory;
        /// <summary>
        /// Holds one HistorySubscriptions per symbol and option pair, shared by plain and
        /// combined-date requests.
        /// </summary>
        private Dictionary<SymbolAndFillData, HistorySubscriptions> _historySubscriptionsMap = new Dictionary<SymbolAndFillData, HistorySubscriptions>();
        /// <summary>
        /// Maps each plain request to its key in _historySubscriptionsMap; combined-date requests
        /// are tracked only in _combinedDatesRequests.
        /// </summary>
        private Dictionary<RequestID, SymbolAndFillData> _subs = new Dictionary<RequestID, SymbolAndFillData>();
        private Dictionary<RequestID, CombinedDatesSubsData> _combinedDatesRequests = new Dictionary<RequestID, CombinedDatesSubsData>();
        private Dictionary<SymbolDataList, CombinedDates> _combinedDates = new Dictionary<SymbolDataList, CombinedDates>();
        /// <summary>
        /// Raised for updates from both per-symbol subscriptions and combined dates.
        /// </summary>
        public event Action<RequestID, UpdateValue> NewUpdate;

        public HistorySubscriptionManager(IDataHandlingFactory dataFactory, ILogger log)
        {
            _log = log;
            _dataFactory = dataFactory;
        }
        private void Log(string line)
        {
            if (_log != null)
                _log.Log(line);
        }

        /// <summary>
        /// Field names are matched after removing spaces and lower-casing, so "Last Price" and
        /// "lastprice" look up the same alias; an unknown name returns Error without creating a
        /// subscription.
        /// </summary>
        public UpdateValue Subscribe(RequestID topicID, SymbolData symbol, string field, BarDate barDate)
        {
            HistoryBarField historyField;
            if (!HistoryBar.Aliases.TryGetValue(field.Replace(" ", "").ToLowerInvariant(), out historyField))
            {
                Log(string.Format("ERROR: Undefined field {0} for symbol {1} id {2}", field, symbol.Symbol, topicID));
                return UpdateValues.Error;
            }
            HistorySubscriptions hsub;
            var symbolKey = new SymbolAndFillData(symbol, barDate.MissingDaysOptions);
            if (!_historySubscriptionsMap.TryGetValue(symbolKey, out hsub))
            {
                hsub = new HistorySubscriptions(_dataFactory, symbol, barDate.MissingDaysOptions, _log);
                _historySubscriptionsMap.Add(symbolKey, hsub);
                // The handler is attached only when the subscription is first created, so each
                // shared object forwards its updates once.
                hsub.NewUpdate += OnNewUpdate;
            }
            var res = hsub.Subscribe(topicID, historyField, barDate.Date, barDate.Index);

            // A repeated Subscribe with the same ID replaces the key recorded here.
            _subs[topicID] = symbolKey;

            return res;
        }

        /// <summary>
        /// Returns true whenever the recorded key still has a HistorySubscriptions, even if that
        /// object's own Unsubscribe reported false; the combined-date path is tried only when no
        /// plain subscription was found.
        /// </summary>
        public bool Unsubscribe(RequestID topicID)
        {
            bool result = false;
            SymbolAndFillData symbolKey;
            if (_subs.TryGetValue(topicID, out symbolKey))
            {
                HistorySubscriptions hsub;
                if (_historySubscriptionsMap.TryGetValue(symbolKey, out hsub))
                {
                    result = hsub.Unsubscribe(topicID);
                    if (result && !hsub.HasSubscribers)
                    { 
                        // subscribers for the symbol ?
                        Log(string.Format("Unsubscribing from symbol "+symbolKey.Symbol.Symbol, new object[0]));
                        // The shared object is disposed before it is dropped from the map, so its
                        // storage is released once no request uses it.
                        hsub.Dispose();
                        _historySubscriptionsMap.Remove(symbolKey);
                    }
                    result = true;
                }
                _subs.Remove(topicID);
            }

            if (!result)
            {
                return UnsubscribeFromCombinedDates(topicID);
            }

            return result;
        }

        private void OnNewUpdate(RequestID id, UpdateValue val)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            var ev = NewUpdate;
            if (ev != null)
                ev(id, val);
        }

        /// <summary>
        /// Per-symbol subscriptions are disposed first, then each combined object is detached from
        /// OnNewUpdate and disposed.
        /// </summary>
        public void Dispose()
        {
            if (_historySubscriptionsMap != null)
            {
                foreach (var sub in _historySubscriptionsMap.Values)
                {
                    sub.Dispose();
                }
                _historySubscriptionsMap = null;
            }
            if (_combinedDates != null)
            {
                foreach (var combine in _combinedDates.Values)
                {
                    combine.NewUpdate -= OnNewUpdate;
                    combine.Dispose();
                }
                _combinedDates.Clear();
            }
        }

        /// <summary>
        /// IDs that are in neither map are skipped without error.
        /// </summary>
        public void ForceRefresh(IEnumerable<RequestID> topicIDs)
        {
            foreach(var id in topicIDs)
            {
                SymbolAndFillData symbol;
                CombinedDatesSubsData combineData;
                if (_subs.TryGetValue(id, out symbol))
                {
                    HistorySubscriptions sub;
                    if (_historySubscriptionsMap.TryGetValue(symbol, out sub))
                    {
                        sub.ForceRefresh(id);
                    }
                }
                else if (_combinedDatesRequests.TryGetValue(id, out combineData))
                {
                    combineData.CombinedDates.ForceRefresh(id);
                }
            }
        }

        #region combined dates
        /// <summary>
        /// Lookup relies on SymbolDataList equality, so a later request for the same list reuses
        /// the existing combined object and its per-symbol subscriptions.
        /// </summary>
        public UpdateValue SubscribeToCombinedDates(RequestID requestID, IEnumerable<SymbolData> symbolsList, DateInput date, int index)
        {
            CombinedDates combine;
            var symbolDataList = new SymbolDataList(symbolsList);
            if (!_combinedDates.TryGetValue(symbolDataList, out combine))
            {
                // first time we request this combined data, subscribe to each symbol
                var subs = new List<HistorySubscriptions>();
                foreach (var symbol in symbolsList)
                {
                    // An existing entry is matched by serialized symbol only, so it is reused
                    // whatever its missing-bar option; new entries are created with Remove.
                    var key = FindSymbolDataFromString(symbol.SerializeIntoString(';', ':'));
                    HistorySubscriptions sub;
                    if (key == null)
                    {
                        key = new SymbolAndFillData(symbol, MissingBarOptions.Remove);
                        sub = new HistorySubscriptions(_dataFactory, symbol, MissingBarOptions.Remove, _log);
                        sub.NewUpdate += OnNewUpdate;
                        _historySubscriptionsMap.Add(key,sub);
                    }
                    else
                    {
                        sub = _historySubscriptionsMap[key];
                    }
                    subs.Add(sub);
                }
                // The combined object is built over the storages in the same order as the
                // requested symbols.
                combine =  _dataFactory.MakeCombinedDates(subs.Select(s=>s.Storage));
                foreach (var sub in subs)
                {
                    // The check keeps a symbol listed twice from being subscribed twice under the
                    // combined ID.
                    if (!sub.HasSubscriptionForRequestID(combine.ID))
                        sub.Subscribe(combine.ID, HistoryBarField.Close, date, index);
                }
                combine.NewUpdate += OnNewUpdate;
                _combinedDates.Add(symbolDataList, combine);
            }
            // If the request ID is already recorded, its first entry is kept, but the subscription
            // below is still made.
            if (!_combinedDatesRequests.ContainsKey(requestID))
            {
                _combinedDatesRequests.Add(requestID,
                    new CombinedDatesSubsData { CombinedDates = combine, SymbolDataList = symbolDataList });
            }
            return combine.Subscribe(requestID, date, index);
        }

        protected bool UnsubscribeFromCombinedDates(RequestID topicID)
        {
            bool result = false;
            CombinedDatesSubsData data;
            // Cleanup happens only when the combined object confirms it held this ID.
            if (_combinedDatesRequests.TryGetValue(topicID, out data) && data.CombinedDates.Unsubscribe(topicID))
            {
                result = true;
                _combinedDatesRequests.Remove(topicID);
                if (!data.CombinedDates.HasSubscribers)
                {
                    data.CombinedDates.NewUpdate -= OnNewUpdate;
                    // Keys are copied with ToList because entries may be removed inside the loop.
                    foreach (var key in _historySubscriptionsMap.Keys.ToList())
                    {
                        var sub = _historySubscriptionsMap[key];
                        if (sub.HasSubscriptionForRequestID(data.CombinedDates.ID))
                        {
                            sub.Unsubscribe(data.CombinedDates.ID);
                            if (!sub.HasSubscribers)
                            {
                                sub.Dispose();
                                _historySubscriptionsMap.Remove(key);
                            }
                        }
                    }
                    data.CombinedDates.Dispose();
                    _combinedDates.Remove(data.SymbolDataList);
                }
            }
            return result;
        }
        #endregion

#region ICanBeProbed Members

        public virtual void Register()
        { }

        /// <summary>
        /// Input is split on spaces and the third token picks the action: for "a b list" it lists
        /// symbols, "dumpall" dumps every symbol, anything else is taken as a serialized symbol;
        /// with fewer than three tokens a fixed banner line is returned.
        /// </summary>
        public virtual IEnumerable<string> Probe(string param)
        {
            var splits = param.Split(" ".ToCharArray());
            if (splits.Length >= 3)
            {
                var secondparam = splits[2];
                if (secondparam == "list")
                {
                    return ListAllSymbols();
                }
                return ProbeForSymbol(secondparam, param);
            }
            return new[] { "this is where history is made" };
        }

        /// <summary>
        /// Linear scan comparing each key's serialized form; returns the first match, or null if
        /// none matches.
        /// </summary>
        private SymbolAndFillData FindSymbolDataFromString(string symbolstring)
        {
            foreach (var key in _historySubscriptionsMap.Keys)
            {
                if (key.Symbol.SerializeIntoString(';', ':') == symbolstring)
                {
                    return key;
                }
            }
            return null;
        }

        /// <summary>
        /// For each symbol, "dumpall" in the query is replaced by that symbol's serialized form
        /// plus " chunks dump", and the rewritten query is passed to its storage's Probe.
        /// </summary>
        protected IEnumerable<string> DumpAll(string symbol, string paramstring)
        {
            List<string> ret = new List<string>();
            foreach (var firstkey in _historySubscriptionsMap.Keys)
            {
                string param = paramstring.Replace("dumpall", firstkey.Symbol.SerializeIntoString(';', ':')+ " chunks dump");
                HistorySubscriptions hsub;
                if (_historySubscriptionsMap.TryGetValue(firstkey, out hsub))
                {
                    ret.AddRange(hsub.Storage.Probe(param));
                }
                else
                {
                    ret.Add("no history for " + symbol);
                }
            }
            return ret;
        }

        /// <summary>
        /// The symbol is trimmed before matching; an unknown symbol yields a single "no data for"
        /// line.
        /// </summary>
        protected IEnumerable<string> ProbeForSymbol(string symbol, string paramstring)
        {
            if (symbol == "dumpall")
            {
                return DumpAll(symbol, paramstring);
            }
            var firstkey = FindSymbolDataFromString(symbol.Trim());
            if (firstkey == null)
            {
                return new[] { "no data for " + symbol };
            }

            HistorySubscriptions hsub;
            if (_historySubscriptionsMap.TryGetValue(firstkey, out hsub))
            {
                return hsub.Storage.Probe(paramstring);
            }
            return new[] { "no history for: " + symbol };

        }

        /// <summary>
        /// One line per symbol with a running index and chunk count, for example "(0)
        /// &lt;symbol&gt;     3 chunks".
        /// </summary>
        protected IEnumerable<string> ListAllSymbols()
        {
            List<string> ret = new List<string>();
            var counter = 0;
            foreach (var key in _historySubscriptionsMap.Keys)
            {
                var line = string.Format("({0}) {1}     {2} chunks", counter++, key.Symbol.SerializeIntoString(';', ':'), _historySubscriptionsMap[key].Storage.Chunks.Count);
                ret.Add(line);
            }
            return ret;
        }

        public string ProbeName
        {
            get { return "historysubmanager"; }
        }

#endregion
    }
}
