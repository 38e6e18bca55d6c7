namespace Ellevo.Connectivity.IpcClient
{
    public interface IWithConditionString
    {
        string GetConditionString();
    }
}
