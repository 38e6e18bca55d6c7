namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Told when no server of the connection point set can be reached, and when one is reached again.
    /// </summary>
    public interface IServerUnreachabilityListener
    {
        void OnServerUnreachable(string errorMessage);

        void OnServerReachable();
    }
}
