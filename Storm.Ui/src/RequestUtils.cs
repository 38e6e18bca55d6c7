/*
 * Turns an asynchronous query result into a Task of its items: a finished query completes at once,
 * and a pending one completes when its ResponseReceived event fires. Any status other than Done
 * gives an empty sequence, not a faulted task.
 */
namespace Storm.Ui
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Ellevo.Connectivity.IpcClient;
    using QuadeRex.Collections;

    public static class RequestUtils
    {
        public static Task<IEnumerable<E>> AsTask<E>(this IAsyncQueryResult<E> query)
        {
            switch (query.DownloadStatus)
            {
                case DownloadStatus.Done:
                    // The query itself is the item sequence, so it is returned as is.
                    return Task.FromResult<IEnumerable<E>>(query);
                case DownloadStatus.Error:
                    return Task.FromResult<IEnumerable<E>>(EmptyEnumerable<E>.Instance);
                default:
                    TaskCompletionSource<IEnumerable<E>> completionSource = new TaskCompletionSource<IEnumerable<E>>();
                    query.ResponseReceived += q =>
                    {
                        // The status is read again here because the event's outcome may be Done or
                        // not.
                        completionSource.SetResult(
                            q.DownloadStatus == DownloadStatus.Done ? (IEnumerable<E>)q : EmptyEnumerable<E>.Instance);
                    };

                    return completionSource.Task;
            }
        }
    }
}
