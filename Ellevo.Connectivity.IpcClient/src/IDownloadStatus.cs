using System.ComponentModel;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The state of a query's download, with the error that stopped it.
    /// </summary>
    public interface IDownloadStatus : INotifyPropertyChanged
    {
        DownloadStatus DownloadStatus { get; }

        ErrorMessage ErrorDescription { get; }
    }
}
