using System.Collections.Generic;
using System.Collections.Specialized;

namespace Ellevo.Connectivity.IpcClient
{
    public delegate void AsyncQueryResultReceived<R>(IAsyncQueryResult<R> result);

    /// <summary>
    /// The rows of a one-shot query, readable once <see cref="ResponseReceived"/> has been raised.
    /// </summary>
    public interface IAsyncQueryResult<R> : IAsyncQueryResponse<IEnumerable<R>>, IEnumerable<R>, INotifyCollectionChanged
    {
        new event AsyncQueryResultReceived<R> ResponseReceived;
    }
}
