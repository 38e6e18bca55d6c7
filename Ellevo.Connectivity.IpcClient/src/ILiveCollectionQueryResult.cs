using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The rows of a subscription, kept up to date as the server sends changes.
    /// </summary>
    public interface ILiveCollectionQueryResult<R> : IIndexedQuery<R>, IList<R>, IBindingList, IDownloadStatus,
        INotifyCollectionChanged, INotifyServerDisconnected, IDisposable
    {
        new int Count { get; }

        new R this[int index] { get; }
    }
}
