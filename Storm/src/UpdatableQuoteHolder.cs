/*
 * Exposes the shared quote manager's live subscriptions, or null while SubscriptionManagerHolder
 * has no such manager.
 */
using System.Collections.Generic;

namespace Storm
{
    public static class UpdatableQuoteHolder
    {
        public static IEnumerable<UpdatableQuoteSubscription> Subscriptions =>
            SubscriptionManagerHolder.UpdatableQuoteManager?.Subscriptions;
    }
}
