/*
 * Static pass-throughs to the shared SubscriptionManagerHolder.TableManager. Both return null,
 * instead of throwing, while no table manager is set.
 */
using System.Collections.Generic;

namespace Storm
{
    public static class TableManagerHolder
    {
        public static IEnumerable<string> GetAddress(string id, TableSubscriptionManager.TableType type)
            => SubscriptionManagerHolder.TableManager?.GetAddress(id, type);

        public static IEnumerable<(string address, TableSubscriptionManager.TableType type)> GetAllAddresses(string id)
            => SubscriptionManagerHolder.TableManager?.GetAllAddresses(id);
    }
}
