using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A query result shared by reference count between the callers that asked the same query.
    /// </summary>
    public interface IQueryResultWrapper<R> : IAsyncQueryResult<R>, IRefCounted
    {
    }
}
