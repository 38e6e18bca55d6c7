using System;
using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides a means of searching (via text query) the list of available exchanges.
    /// </summary>
    public interface ExchangesIndexer
    {
        /// <summary>
        /// True if the indexer has been initialized and is ready for use.
        /// </summary>
        bool Ready { get; }

        /// <summary>
        /// Event indicating that the indexer has been initialized and is ready for use.  Will still be called if already ready, so it is not necessary to check on
        /// whether it is ready first in order to respond to this event.
        /// </summary>
        event Action<bool> OnReady;
        
        /// <summary>
        /// List of all available exchanges.
        /// </summary>
        Exchange[] AllExchanges { get; }

        /// <summary>
        /// List of permissioned exchanges.
        /// </summary>
        Exchange[] PermissionedExchanges { get; }

        /// <summary>
        /// Filters the list of available exchanges using the same logic for to the exchange depth page search logic.
        /// </summary>
        /// <param name="words">Words to use for filtering the list of exchanges.</param>
        /// <param name="showUnpermissioned"></param>
        /// <returns>A filtered list of exchanges matching the provided search criteria.</returns>
        IEnumerable<Exchange> GetExchangesForWords(IEnumerable<string> words, bool showUnpermissioned);
    }
}
