/*
 * Routes moneyness implied-volatility requests to one SingleSymbolDetails per underlier and option
 * group, built from a live quote query and a live option-analytics query. Subscribe creates that
 * shared object on first use, records which object serves each request id and forwards the request
 * to it. Updates come back through OnNewUpdate and are re-raised as NewUpdate. Unsubscribe removes
 * the id and disposes the shared object once it has no percentages subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using static Ellevo.Connectivity.IpcClient.QueryGenerators;

namespace Storm
{
    internal class MoneynessSubscriptionManager : IDisposable
    {
        /// <summary>
        /// Only option-analytics rows published with this strike count are requested.
        /// </summary>
        private const int STRIKES = 40;
        private Dictionary<RequestID, SingleSymbolDetails> _symbolSubscriptionIds = new Dictionary<RequestID, SingleSymbolDetails>();
        /// <summary>
        /// Keyed by symbol concatenated with option group, the same string Unsubscribe rebuilds
        /// from ContractSymbol and OptionGroup.
        /// </summary>
        private Dictionary<string, SingleSymbolDetails> _symbolSubscriptions = new Dictionary<string, SingleSymbolDetails>();
        private AsyncServerConnection _connection;
        private ILogger _log;

        public MoneynessSubscriptionManager(AsyncServerConnection connection, ILogger log)
        {
            _connection = connection;
            _log = log;
        }

        private LastQuote MakeQuote(string symbol)
        {
            // Only version-3 quote rows for the symbol are taken.
            return QueryGenerators.AdviseQuote(_connection)
                .Where(row => row.PriceSymbol == symbol && row.QueryVersion == 3)
                .Select(row => new LastQuote
                {
                    Last = row.Last,
                    Bid = row.Bid,
                    Ask = row.Ask
                });
        }

        internal UpdateValue Subscribe(RequestID topicID, string symbol, double moneynessPercentage, string optionGroup)
        {
            if (!_symbolSubscriptions.ContainsKey(symbol + optionGroup))
            {
                // Rows are ordered by MoneynessKey, so one option side comes entirely before the
                // other with strikes ascending inside each, the layout SingleSymbolDetails relies
                // on to find each side's index range.
                var query = QueryGenerators.AdviseOptionAnalytics(_connection)
                    .Where(row => row.Underlier == symbol && row.StrikeCount == STRIKES && row.OptionsGroup == optionGroup)
                    .OrderBy(row => new MoneynessKey { Strike = row.Strike.Value, CallPut = row.CallPut.Value })
                    .Select(row => new OptionAnalytics
                    {
                        CallPut = row.CallPut,
                        Strike = row.Strike,
                        ImpVol = row.ImpVol,
                        Symbol = row.PriceSymbol
                    });

                _symbolSubscriptions[symbol + optionGroup] = new SingleSymbolDetails(MakeQuote(symbol), query, symbol, optionGroup);
                _symbolSubscriptions[symbol + optionGroup].NewUpdate += OnNewUpdate;
            }

            // A repeated topic id overwrites its earlier mapping here.
            _symbolSubscriptionIds[topicID] = _symbolSubscriptions[symbol + optionGroup];
            return _symbolSubscriptions[symbol + optionGroup].Subscribe(topicID, moneynessPercentage);
        }

        internal bool Unsubscribe(RequestID reqId)
        {
            if (!_symbolSubscriptionIds.ContainsKey(reqId))
            {
                return false;
            }

            var details = _symbolSubscriptionIds[reqId];
            _symbolSubscriptionIds.Remove(reqId);
            details.Remove(reqId);

            if (!details.HasSubscriptions)
            {
                // The key is rebuilt from the same two strings Subscribe concatenated.
                _symbolSubscriptions.Remove(details.ContractSymbol + details.OptionGroup);
                details.Dispose();
            }

            return true;
        }

        public event RequestUpdateHandler NewUpdate;

        private void OnNewUpdate(RequestID id, in UpdateValue val)
        {
            NewUpdate?.Invoke(id, val);
        }

        public void Dispose()
        {
            // Distinct because several request ids can point at the same details object.
            foreach (var detail in _symbolSubscriptionIds.Values.Distinct())
            {
                detail?.Dispose();
            }

            _symbolSubscriptionIds.Clear();
            _symbolSubscriptions.Clear();
        }
    }
}
