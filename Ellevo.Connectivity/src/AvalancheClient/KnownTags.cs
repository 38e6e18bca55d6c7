using System;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Contains methods for creating common tags for Avalanche.
    /// </summary>
    public static class KnownTags
    {
        /// <summary>
        /// Creates tag for sending environment value to Avalanche.
        /// </summary>
        /// <param name="environment">Environment.</param>
        public static AvalancheRequestTag Environment(string environment)
        {
            return new AvalancheRequestTag("env", environment);
        }

        /// <summary>
        /// Creates tag for sending namespace value to Avalanche.
        /// </summary>
        /// <param name="namespace">Namespace.</param>
        public static AvalancheRequestTag Namespace(string @namespace)
        {
            return new AvalancheRequestTag("ns", @namespace);
        }
        /// <summary>
        /// Creates tag for sending impersonatedlogin value to Avalanche.
        /// </summary>
        /// <param name="impersonatedlogin">impersonatedlogin.</param>
        public static AvalancheRequestTag ImpersonatedLogin(string impersonatedlogin)
        {
            return new AvalancheRequestTag("impersonatedlogin", impersonatedlogin);
        }
    }
}
