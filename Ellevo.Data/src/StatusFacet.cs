using System;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Checks the consistency of the overall system, primarily
    /// used to monitor the health of the connections to provide
    /// data.
    /// </summary>
    public interface StatusFacet : MarketConnection
    {
        /// <summary>
        /// System is operating under a normal condition from the
        /// perspective of the underlying data access layers.
        /// The system cannot be used at the time because one
        /// of indicator serices or quote services is not available.
        /// </summary>
        bool AllOk { get; }

        /// <summary>
        /// Message to the consumer as to the exact reason why
        /// the system is not ok, when system is not ok.
        /// </summary>
        string ErrorMessage { get; }

        /// <summary>
        /// Event fired when AllOk property changes its value.
        /// </summary>
        event Action<ReconnectReason> StatusChanged;

        /// <summary>
        /// Event fired when Environment property changes its value.
        /// </summary>
        event Action<string, bool> EnvironmentChanged;
    }
}
