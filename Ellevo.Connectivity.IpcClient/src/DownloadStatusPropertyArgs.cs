/*
 * Holds shared change-notification arguments for the download status and error description
 * properties, reused instead of allocating one per notification.
 */
namespace Ellevo.Connectivity.IpcClient
{
  using System.ComponentModel;

  public static class DownloadStatusPropertyArgs
  {
    public static readonly PropertyChangedEventArgs DownloadStatus = new PropertyChangedEventArgs(nameof (DownloadStatus));
    public static readonly PropertyChangedEventArgs ErrorDescription = new PropertyChangedEventArgs(nameof (ErrorDescription));
  }
}
