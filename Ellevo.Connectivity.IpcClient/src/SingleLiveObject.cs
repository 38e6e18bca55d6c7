/*
 * Live single-object result whose status, error and query handler are set internally. Disposing
 * releases the handler if one is set.
 */
using System;

namespace Ellevo.Connectivity.IpcClient
{
    public class SingleLiveObject : LiveObjectBase, IDisposable
    {
        internal IDisposable _queryHandler;

        public virtual void Dispose() => _queryHandler?.Dispose();

        public DownloadStatus DownloadStatus { get; internal set; }

        public ErrorMessage ErrorDescription { get; internal set; }
    }
}
