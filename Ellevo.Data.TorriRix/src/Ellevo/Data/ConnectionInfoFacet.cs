using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// What the connection-information dialog shows of a connection: its server set, login, and state.
    /// </summary>
    public interface ConnectionInfoFacet : MarketConnection
    {
        ServerSet ServerSet { get; }
        string ImpersonatedAs { get; }
        string EnvironmentName { get; }
        QuadeRex.Authentication.AuthData GetAuthData();
        bool AllOk { get; }
        event Action<ReconnectReason> StatusChanged;
        void OnConnectionAttemptFailed(ConnectionDetails connectionDetails);
    }
}
