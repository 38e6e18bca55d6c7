namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Told of a text the server sends to every session (stream id 0, request BROADCAST).
    /// </summary>
    public interface IBroadcastMessageListener
    {
        void OnBroadcastMessage(string message);
    }
}
