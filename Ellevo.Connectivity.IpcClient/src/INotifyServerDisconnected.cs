namespace Ellevo.Connectivity.IpcClient
{
    public interface INotifyServerDisconnected
    {
        event ServerDisconnectedEventHandler ServerDisconnected;
    }
}
