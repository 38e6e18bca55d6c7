/*
 * Tracks quote requests that are bound to a particular worksheet cell, keyed by request ID.
 * Subscribe adds one entry for each request, Unsubscribe drops it, and the Subscriptions view
 * lists the current entries.
 */
using System.Collections.Generic;

namespace Storm
{
    public sealed class UpdatableQuoteSubscription
    {
        /// <summary>
        /// For logging
        /// </summary>
        public string Symbol { get; set; }
        public string Precision { get; set; }

        /// <summary>
        /// To avoid overwriting our own updates
        /// </summary>
        public double? LastValue { get; set; }

        /// <summary>
        /// To overwrite updates out of excel
        /// </summary>
        public int Row { get; set; }
        public int Column { get; set; }
        public string Worksheet { get; set; }
    }

    internal class UpdatableQuoteSubscriptionManager
    {
        private Dictionary<RequestID, UpdatableQuoteSubscription> _subscriptions = new Dictionary<RequestID, UpdatableQuoteSubscription>();

        public void Subscribe(in RequestID id, string symbol, string precision, int row, int column, string worksheet)
        {
            var q = new UpdatableQuoteSubscription
            {
                Symbol = symbol,
                Precision = precision,
                Row = row,
                Column = column,
                Worksheet = worksheet
            };
            // Dictionary.Add throws if the ID is already subscribed, so every request must be
            // subscribed at most once until it is removed.
            _subscriptions.Add(id, q);
        }

        public bool Unsubscribe(in RequestID id)
        {
            // An unknown ID returns false instead of throwing, so repeated unsubscribes are
            // harmless.
            if (!_subscriptions.ContainsKey(id))
                return false;

            _subscriptions.Remove(id);
            return true;
        }

        /// <summary>
        /// A live view of the dictionary values rather than a copy. Calling Subscribe or
        /// Unsubscribe while it is being enumerated makes the enumeration throw.
        /// </summary>
        internal IEnumerable<UpdatableQuoteSubscription> Subscriptions => _subscriptions.Values;
    }

}
