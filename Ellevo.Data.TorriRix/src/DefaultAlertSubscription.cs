/*
 * Watches one PriceAlert's symbol and raises Triggered when the alert's condition holds. The
 * constructor subscribes to the symbol's quote and records whether the condition already holds.
 * OnChanged then fires once when the condition goes from false to true, or on every satisfying
 * change when the frequency is EachTime. Dispose unsubscribes and releases the quote.
 */
using System;

namespace Ellevo.Data.TorriRix
{
    internal class DefaultAlertSubscription: AlertSubscription, IDisposable
    {
        private readonly PriceAlert _alert;
        private readonly MarketConnection _connection;
        private readonly Func<Quote, bool> _condition;
        private bool _satisfied;
        private Quote _quote;
        private bool _disposed;

        public event Action<AlertSubscription> Triggered;

        public DefaultAlertSubscription(MarketConnection connection, PriceAlert alert)
        {
            _connection = connection;
            _alert = alert;
            _condition = _alert.ToCondition();
            _connection.AsIfFacet<QuoteFacet>(facet => 
            {
                _quote = facet.GetQuote(_alert.Symbol);
                _quote.Changed += OnChanged;
                // Recording the initial state means an alert already satisfied at subscription
                // fires again only under EachTime.
                _satisfied = _condition(_quote);
            });
        }


        public PriceAlert Alert
        {
            get { return _alert; }
        }


        private void OnChanged(Quote quote, Field field)
        {
            // A null field is treated as a change to the whole quote and always re-evaluates;
            // changes to other fields are ignored.
            if (field != null && field != _alert.Field)
            {
                return;
            }

            // The state is refreshed even while notifications are disabled, so the next rising
            // edge is measured from the current quote.
            var lastState = _satisfied;
            _satisfied = _condition(_quote);

            if (_alert.Notifications.Enabled)
            {
                if (_satisfied)
                {
                    if (_alert.Notifications.Frequency == AlertFrequency.EachTime || !lastState)
                    {
                        Triggered?.Invoke(this);
                    }
                }
            }
        }

        /// <summary>
        /// Safe to call twice. Clearing Triggered drops all handlers so no later invocation reaches
        /// them.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                if (_quote != null)
                {
                    _quote.Changed -= OnChanged;
                    _quote.Dispose();
                    _quote = null;
                }

                Triggered = null;
                _disposed = true;
            }
        }

    }
}
