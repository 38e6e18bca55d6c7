/*
 * Pairs a cached value with an optional expiry time on the local clock; an item with no expiry
 * never expires.
 */
using System;


namespace Ellevo.Data.TorriRix
{
    internal class CacheItem<TItem>
    {
        public TItem Item;
        public DateTime? ExpirationDT;

        public CacheItem(TItem item, DateTime? expirationDT = null)
        {
            Item = item;
            ExpirationDT = expirationDT;
        }

        public CacheItem(TItem item, int? expirationMinutes = null)
        {
            Item = item;

            if (expirationMinutes.HasValue)
            {
                ExpirationDT = DateTime.Now.AddMinutes(expirationMinutes.Value);
            }
        }

        public bool IsExpired()
        {
            // Strict less-than, so an item whose expiry equals the current time is not yet
            // expired.
            return ExpirationDT.HasValue && ExpirationDT.Value < DateTime.Now;
        }

    }
}
