using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data
{
    public interface ServerConnectionFacet : MarketConnection
    {
        string EnvironmentName { get; }

        /// <summary>
        /// Gets gets the serverset
        /// </summary>
        ServerSet ServerSet { get; }

        /// <summary>
        /// Switch to the next available environment
        /// </summary>
        void SwitchToEnvironment(ServerSet serverSet, ServerEnvironment? environment);

        /// <summary>
        /// Switch to the impersonated login or the main login
        /// </summary>
        void SetImpersonatedLogin(string impersonatedlogin, string envId);

        /// <summary>
        /// Allows for connecting to a new environment without changing what's causing the session to
        /// connect to that environment. Used while connecting.
        /// </summary>
        void SetNewConnectionInformation(ServerSet serverSet, string impersonatedLogin, ServerEnvironment environment, KeyValuePair<string, string>[] bootstrapParams);
    }
}
