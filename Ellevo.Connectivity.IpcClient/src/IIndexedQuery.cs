namespace Ellevo.Connectivity.IpcClient
{
    public interface IIndexedQuery<R>
    {
        int Count { get; }

        R this[int index] { get; }
    }
}
