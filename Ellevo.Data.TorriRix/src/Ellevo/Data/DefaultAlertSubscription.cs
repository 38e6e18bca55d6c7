/*
 * Watches a live quote for one price alert and raises Triggered when the alert's condition holds;
 * extension helpers build symbol lookups over a query connection. The subscription turns the alert
 * into a predicate, takes the quote from the connection's quote facet, subscribes to its changes
 * and records whether the condition already holds. Each relevant change re-evaluates the predicate
 * and may notify subscribers. Dispose detaches from and disposes the quote. The search helpers
 * wrap a filtered query in a per-thread live list whose rows are mapped into SymbolInfoData.
 */
using System;
using QuadeRex;
using Ellevo.Data.TorriRix;
using System.Collections.Generic;
using System.Linq.Expressions;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data
{
    internal class DefaultAlertSubscription : AlertSubscription, IDisposable
    {
        private readonly PriceAlert _alert;
        private readonly MarketConnection _connection;

        private readonly Func<Quote, bool> _condition;

        /// <summary>
        /// Condition result from the last evaluation, compared with the new one to detect a
        /// false-to-true transition.
        /// </summary>
        private bool _satisfied;
        private Quote _quote;
        private bool _disposed;


        public DefaultAlertSubscription(MarketConnection connection, PriceAlert alert)
        {
            _connection = connection;
            _alert = alert;
            _condition = _alert.ToCondition();

            // _quote is set only inside this callback, which is why Dispose checks it for null.
            _connection.AsIfFacet<QuoteFacet>(facet =>
            {
                _quote = facet.GetQuote(_alert.Symbol);
                _quote.Changed += OnChanged;
                // Taking the initial state here means a condition already true at subscription
                // does not fire on the next change unless the frequency is EveryTime.
                _satisfied = _condition(_quote);
            });
        }

        #region AlertSubscription

        public PriceAlert Alert { get { return _alert; } }

        public event Action<AlertSubscription> Triggered;

        #endregion

        #region Event handlers

        private void OnChanged(Quote quote, Field field)
        {
            // A null field counts as a change to every field; a change to any field other than the
            // alert's is ignored.
            if (field != null && field != _alert.Field)
            {
                return;
            }

            bool wasSatisfied = _satisfied;

            _satisfied = _condition(_quote);
            if (_alert.Notifications.Enabled && _satisfied)
            {
                // With EveryTime, every satisfying change fires. Otherwise only the transition
                // fires: false then true fires, true then true does not, and true, false, true
                // fires again.
                if (_alert.Notifications.Frequency == AlertFrequency.EveryTime || !wasSatisfied)
                {
                    // Copying the delegate first means a concurrent unsubscribe cannot null it
                    // between the check and the call.
                    var handler = Triggered;
                    if (handler != null)
                    {
                        handler(this);
                    }
                }
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // After the first call, further calls do nothing.
            if (!_disposed)
            {
                if (_quote != null)
                {
                    _quote.Changed -= OnChanged;
                    ((IDisposable)_quote).Dispose();
                    _quote = null;
                }

                // Dropping all subscribers keeps no handler referenced after disposal.
                this.Triggered = null;

                _disposed = true;
            }
        }

        #endregion
    }

    internal static class SymbolSearchExtension
    {
        public static PerThreadLiveList<SymbolInfoData> ExactSymbolSearch(this IAvalancheConnection connection, string symbol)
        {
            var request = AvalancheQueries.ExactSymbolSearch(connection)
                .Where(x => x.Symbol == symbol);

            return InternalExactSymbolSearch(request);
        }

        public static PerThreadLiveList<SymbolInfoData> ExactSymbolSearch(this IAvalancheConnection connection, List<string> symbols)
        {
            // Symbols are joined with commas into one SymbolList filter, so ["A", "B"] becomes
            // "A,B". This uses the general symbol search query rather than the exact one.
            var request = AvalancheQueries.SymbolSearch(connection).Where(x => x.SymbolList == string.Join(",", symbols));

            return InternalExactSymbolSearch(request);
        }

        internal static DataHubNodeType? TryParseSymbolType(string txt)
        {            
            // null gives null, any casing of "Chain" gives Chain, and every other string gives
            // Symbol.
            switch(txt)
            {
                case null:
                    return null;
                case string s when "Chain".Equals(s, StringComparison.OrdinalIgnoreCase):
                    return DataHubNodeType.Chain;
                default:
                    return DataHubNodeType.Symbol;
            }
        }

        private static PerThreadLiveList<SymbolInfoData> InternalExactSymbolSearch(AvalancheRequest<AvalancheKnownFields> request)
        {
            // A factory is passed rather than a result, so the query runs whenever the live list
            // invokes it.
            return new PerThreadLiveList<SymbolInfoData>(() => request.Execute());
        }

        private static IAsyncQueryResult<SymbolInfoData> Execute(this AvalancheRequest<AvalancheKnownFields> request)
        {
            // The two flags are true only when the raw value is exactly 1.
            return request.Select(row => new SymbolInfoData
            {
                Symbol = row.Symbol,
                Description = row.Description,
                SecurityType = row.SecurityType,
                ExchangeCode = row.ExchangeCode,
                ExchangeCurrency = row.Currency,
                LotUnit = row.LotUnits,
                ConversionFactor = row.ConversionFactor,
                Underlier = row.Underlier,
                FidGroup = row.FidGroup,
                DataProvider = row.DataSource,
                TableSupported = row.TableSupported == 1,
                CurveBuilderViable = row.CurveBuilderViable == 1
            });
        }
    }
}
