using System;
using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides symbol–price alert functionality.
    /// </summary>
    public interface AlertsFacet : MarketConnection
    {
        /// <summary>
        /// Returns available alert fields.
        /// </summary>
        IEnumerable<Field> AvailableFields { get; }

        /// <summary>
        /// Default field used when creating new alerts.
        /// </summary>
        Field DefaultField { get; }

        /// <summary>
        /// List of all known symbol–price alerts.
        /// </summary>
        LiveList<PriceAlert> PriceAlerts { get; }

        /// <summary>
        /// Saves or updates alert.
        /// </summary>
        System.Threading.Tasks.Task<SynchronizationStatus> Save(PriceAlert alert);

        /// <summary>
        /// Removes alert.
        /// </summary>
        System.Threading.Tasks.Task<SynchronizationStatus> Remove(Guid id);

        /// <summary>
        /// Creates new subscription.
        /// </summary>
        AlertSubscription Subscribe(PriceAlert alert);
    }
}
