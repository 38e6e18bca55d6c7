using System;
using QuadeRex;
using Ellevo.Data.TorriRix;
using System.Collections.Generic;
using System.Linq.Expressions;
using Ellevo.Connectivity.AvalancheClient;

namespace Ellevo.Data
{
    internal class DefaultAlertSubscription : AlertSubscription, IDisposable
    {
        private readonly PriceAlert _alert;
        private readonly MarketConnection _connection;

        private readonly Func<Quote, bool> _condition;

        private bool _satisfied;
        private Quote _quote;
        private bool _disposed;


        public DefaultAlertSubscription(MarketConnection connection, PriceAlert alert)
        {
            _connection = connection;
            _alert = alert;
            _condition = Convert.ToCondition(_alert);

            _connection.AsIfFacet<QuoteFacet>(facet =>
            {
                _quote = facet.GetQuote(_alert.Symbol);
                _quote.Changed += OnChanged;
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
            if (field != null && field != _alert.Field)
            {
                return;
            }

            bool wasSatisfied = _satisfied;

            _satisfied = _condition(_quote);
            if (_alert.Notifications.Enabled && _satisfied)
            {
                if (_alert.Notifications.Frequency == AlertFrequency.Every || !wasSatisfied)
                {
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
            if (!_disposed)
            {
                if (_quote != null)
                {
                    _quote.Changed -= OnChanged;
                    ((IDisposable)_quote).Dispose();
                    _quote = null;
                }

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
            var request = AvalancheQueries.SymbolSearch(connection).Where(x => x.SymbolList == string.Join(",", symbols));

            return InternalExactSymbolSearch(request);
        }

        internal static NodeType? TryParseSymbolType(string txt)
        {            
            switch(txt)
            {
                case null:
                    return null;
                case string s when "Chain".Equals(s, StringComparison.OrdinalIgnoreCase):
                    return NodeType.Chain;
                default:
                    return NodeType.Instrument;
            }
        }

        private static PerThreadLiveList<SymbolInfoData> InternalExactSymbolSearch(AvalancheRequest<AvalancheKnownFields> request)
        {
            return new PerThreadLiveList<SymbolInfoData>(() => request.Execute());
        }
    }
}
