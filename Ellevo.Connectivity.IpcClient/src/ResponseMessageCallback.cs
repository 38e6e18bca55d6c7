namespace Ellevo.Connectivity.IpcClient
{
    public delegate void ResponseMessageCallback(in ResponseMessage message);
}
