using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Subscription to a symbol–price alert.
    /// </summary>
    public interface AlertSubscription : IDisposable
    {
        /// <summary>
        /// Raised when the alert is triggered.
        /// </summary>
        event Action<AlertSubscription> Triggered;

        /// <summary>
        /// Subscribed alert.
        /// </summary>
        PriceAlert Alert { get; }
    }
}
