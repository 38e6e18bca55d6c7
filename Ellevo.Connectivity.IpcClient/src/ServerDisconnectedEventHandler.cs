namespace Ellevo.Connectivity.IpcClient
{
    public delegate void ServerDisconnectedEventHandler(object sender);
}
