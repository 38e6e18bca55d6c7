using System;

namespace Ellevo.Connectivity.IpcClient
{
    public delegate void AsyncQueryResponseReceived<T>(IAsyncQueryResponse<T> response);

    /// <summary>
    /// One response to a request: its status, the event raised when it has come, and its result.
    /// </summary>
    public interface IAsyncQueryResponse<T> : IDownloadStatus, IDisposable
    {
        event AsyncQueryResponseReceived<T> ResponseReceived;

        T GetResult();

        void Refresh();
    }
}
