using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Option chain analytics as the server computes them.
    /// </summary>
    public interface OptionChainAnalyticsResult : WithSynchronizationStatus, IDisposable
    {
    }
}
