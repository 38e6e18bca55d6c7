using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using Storm.DataSource;

namespace Storm
{
    /// <summary>
    /// Serves the "optionchain" topics: one option-analytics chain is advised per underlier, strike count and analytics
    /// parameters; each topic reads one field of the call or put at its index from the money.
    /// </summary>
    internal class OptionChainSubscriptionManager : IDisposable
    {
        private readonly Dictionary<string, Chain> _chains = new Dictionary<string, Chain>();
        private readonly Dictionary<RequestID, Chain> _chainIds = new Dictionary<RequestID, Chain>();
        private readonly ConnectionSet _connections;
        private readonly ILogger _log;

        public OptionChainSubscriptionManager(ConnectionSet connections, ILogger log)
        {
            _connections = connections;
            _log = log;
        }

        public event RequestUpdateHandler NewUpdate;

        internal UpdateValue Subscribe(RequestID topicID, OptionChainFormula formula)
        {
            string key = string.Join("|", formula.Underlying, formula.AtmCount, formula.Model, formula.Volatility,
                formula.InterestRate, formula.Underlier, formula.Contract);
            if (!_chains.TryGetValue(key, out Chain chain))
            {
                _log?.Log("New option chain for " + key);
                chain = new Chain(key, MakeQuery(formula));
                chain.NewUpdate += OnNewUpdate;
                _chains[key] = chain;
            }

            _chainIds[topicID] = chain;
            return chain.Subscribe(topicID, formula.AtmIndex, formula.CallOrPut == 'c' ? CallPut.Call : CallPut.Put, formula.Field);
        }

        internal bool Unsubscribe(RequestID reqId)
        {
            if (!_chainIds.Remove(reqId, out Chain chain))
            {
                return false;
            }

            chain.Remove(reqId);
            if (!chain.HasSubscriptions)
            {
                _chains.Remove(chain.Key);
                chain.NewUpdate -= OnNewUpdate;
                chain.Dispose();
            }

            return true;
        }

        public void Dispose()
        {
            foreach (var chain in _chains.Values)
            {
                chain.NewUpdate -= OnNewUpdate;
                chain.Dispose();
            }

            _chains.Clear();
            _chainIds.Clear();
        }

        private LiveCollectionQueryResult<KnownFields, MoneynessKey, OptionAnalytics> MakeQuery(OptionChainFormula formula)
        {
            var query = QueryGenerators.AdviseOptionAnalytics(_connections.IpcConnection)
                .Where(row => row.Underlier == formula.Underlying && row.StrikeCount == formula.AtmCount);
            if (formula.Model != null)
            {
                query = query.Where(row => row.OptionModel == formula.Model);
            }

            if (formula.Volatility.HasValue)
            {
                query = query.Where(row => row.Volatility == formula.Volatility);
            }

            if (formula.InterestRate.HasValue)
            {
                double interestRate = formula.InterestRate.Value / 100d;
                query = query.Where(row => row.InterestRate == interestRate);
            }

            if (formula.Underlier.HasValue)
            {
                var underlier = (PriceSelection)formula.Underlier.Value;
                query = query.Where(row => row.UnderlierPriceSelection == underlier);
            }

            if (formula.Contract.HasValue)
            {
                var contract = (PriceSelection)formula.Contract.Value;
                query = query.Where(row => row.ContractPriceSelection == contract);
            }

            return query
                .OrderBy(row => new MoneynessKey { Strike = row.Strike.Value, CallPut = row.CallPut.Value })
                .Select(OptionAnalyticsSubscriptionManager.AnalyticsOfRow);
        }

        private void OnNewUpdate(RequestID id, in UpdateValue val)
        {
            NewUpdate?.Invoke(id, val);
        }

        /// <summary>
        /// One advised chain and the topics that read it.
        /// </summary>
        private sealed class Chain : IDisposable
        {
            private readonly Dictionary<RequestID, (int atmIndex, CallPut callPut, string field)> _subscriptions =
                new Dictionary<RequestID, (int atmIndex, CallPut callPut, string field)>();
            private LiveCollectionQueryResult<KnownFields, MoneynessKey, OptionAnalytics> _query;

            public Chain(string key, LiveCollectionQueryResult<KnownFields, MoneynessKey, OptionAnalytics> query)
            {
                Key = key;
                _query = query;
                _query.PropertyChanged += OnQueryChanged;
                _query.ListChanged += OnQueryChanged;
            }

            public string Key { get; }

            public bool HasSubscriptions => _subscriptions.Count != 0;

            public event RequestUpdateHandler NewUpdate;

            public UpdateValue Subscribe(RequestID topicID, int atmIndex, CallPut callPut, string field)
            {
                _subscriptions[topicID] = (atmIndex, callPut, field);
                return GetValue(atmIndex, callPut, field);
            }

            public void Remove(RequestID topicID)
            {
                _subscriptions.Remove(topicID);
            }

            private UpdateValue GetValue(int atmIndex, CallPut callPut, string field)
            {
                switch (_query.DownloadStatus)
                {
                    case DownloadStatus.Error:
                        return new UpdateValue(_query.ErrorDescription.ToString(), ReturnCode.Error);
                    case DownloadStatus.Ok:
                        var option = _query.FirstOrDefault(o => o.AtmIndex == atmIndex && o.CallPut == callPut);
                        return option == null ? UpdateValues.Empty : option.GetFieldValue(field);
                    default:
                        return UpdateValues.WaitingForData;
                }
            }

            private void OnQueryChanged(object sender, EventArgs e)
            {
                if (_query == null || _query.DownloadStatus == DownloadStatus.Pending)
                {
                    return;
                }

                foreach (var subscription in _subscriptions.ToArray())
                {
                    var (atmIndex, callPut, field) = subscription.Value;
                    NewUpdate?.Invoke(subscription.Key, GetValue(atmIndex, callPut, field));
                }
            }

            public void Dispose()
            {
                if (_query != null)
                {
                    _query.PropertyChanged -= OnQueryChanged;
                    _query.ListChanged -= OnQueryChanged;
                    _query.Dispose();
                    _query = null;
                }

                _subscriptions.Clear();
            }
        }
    }
}
