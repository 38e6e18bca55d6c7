using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Indicates to a server connection when it should be allowed to 
    /// stop some communications.
    /// A program would set a level to suspend connection 
    /// communications when such communication are not desired.
    /// This is used primarily to context-sensitive suspend updates
    /// such as when a window is encapsulated into a tabbed 
    /// window and the tab is not the one in focus.
    /// </summary>
    public enum MarketConnectionHibernationLevel
    {
        /// <summary>None.</summary>
        None = 0,
        /// <summary>Suspend updates.</summary>
        SuspendUpdates = 0x1,
    }

    /// <summary>
    /// Represents a market connection interface that supports hibernation.
    /// This interface is only meant to be used by AppBase Consumers
    /// and any other clients that will need to hibernate the connection.
    /// Never use this interface in your implementation
    /// </summary>
    public interface HibernatableMarketConnection : MarketConnection, IDisposable
    {
        /// <summary>
        /// Indicates if hibernation is currently allowed as reflected 
        /// by the Level property.  Even though a hibernation level is set,
        /// hibernation may not be allowed based on the implementation.
        /// For instance, the implementation may need to always provide
        /// updates for some of its consumers.
        /// </summary>
        bool IsAllowed { get; }

        /// <summary>
        /// Sets hibernation level as per MarketConnectionHibernationLevel documentation.
        /// </summary>
        MarketConnectionHibernationLevel Level { get; set; }
    }
}
