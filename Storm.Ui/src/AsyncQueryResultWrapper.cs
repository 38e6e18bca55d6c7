/*
 * Turns an event-based AsyncQueryResult into a Task. The TaskCompletionSource completes with the
 * query result on Completed or faults with the error description on Error.
 */
using Ellevo.Connectivity.IpcClient;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Storm.Ui
{
    public static class AsyncQueryResultWrapper
    {
        public static Task<IEnumerable<T>> ToTask<T>(this AsyncQueryResult<T> result)
        {
            var tcs = new TaskCompletionSource<IEnumerable<T>>();

            // Statuses other than Completed and Error are ignored, so the returned task stays
            // pending until one of those two arrives.
            result.ResponseReceived += queryResult =>
            {
                if (queryResult.DownloadStatus == DownloadStatus.Completed)
                    tcs.SetResult(queryResult);
                else if (queryResult.DownloadStatus == DownloadStatus.Error)
                {
                    var ex = queryResult.ErrorDescription.ToString() as string;
                    tcs.SetException(new System.Exception(ex));
                }
            };

            return tcs.Task;
        }
    }
}
