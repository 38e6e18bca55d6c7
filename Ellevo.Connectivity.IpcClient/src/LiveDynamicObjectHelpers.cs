/*
 * Extension methods that set a live object's status and error description. The Direct variants
 * only assign the two properties, so OnDownloadStatusChanged is the only reaction. The other
 * variants also raise PropertyChanged for exactly what changed.
 */
using System.ComponentModel;

namespace Ellevo.Connectivity.IpcClient
{
    public static class LiveDynamicObjectHelpers
    {
        /// <summary>
        /// A null name reuses the shared all-properties args instead of allocating new ones.
        /// </summary>
        public static void OnPropertyChanged(this LiveDynamicObjectBase obj, string? propertyName)
        {
            obj.OnPropertyChanged(propertyName != null ? new PropertyChangedEventArgs(propertyName) : AllPropertiesArgs);
        }

        internal static void UpdateStatusDirect(this LiveDynamicObjectBase obj, DownloadStatus downloadStatus, ErrorMessage? errorDescription = null)
        {
            obj.ErrorDescription = errorDescription;
            obj.DownloadStatus = downloadStatus; // property set may trigger a callback that may examine ErrorDescription
        }
        /// <summary>
        /// Compares before assigning. If both the status and the error change, one all-properties
        /// event is raised; if only the status changes, a DownloadStatus event; if only the error
        /// changes, an ErrorDescription event; if neither changes, no event. Errors compare by
        /// reference, so a new but equal message still counts as changed. Going from Synchronizing
        /// with no error to OK with no error raises only DownloadStatus.
        /// </summary>
        internal static void UpdateStatus(this LiveDynamicObjectBase obj, DownloadStatus downloadStatus, ErrorMessage? errorDescription = null)
        {
            var downloadStatusChanged = !(obj.DownloadStatus == downloadStatus);
            var errorDescriptionChanged = !ReferenceEquals(obj.ErrorDescription, errorDescription);
            obj.ErrorDescription = errorDescription;
            obj.DownloadStatus = downloadStatus; // property set may trigger a callback that may examine ErrorDescription
            if(downloadStatusChanged)
            {
                if(errorDescriptionChanged)
                {
                    obj.OnPropertyChanged(AllPropertiesArgs);
                }
                else
                {
                    obj.OnPropertyChanged(new PropertyChangedEventArgs(nameof(obj.DownloadStatus)));
                }
            }
            else if(errorDescriptionChanged)
            {
                obj.OnPropertyChanged(new PropertyChangedEventArgs(nameof(obj.ErrorDescription)));
            }
        }

        /// <summary>
        /// A null property name stands for every property of the object.
        /// </summary>
        internal static readonly PropertyChangedEventArgs AllPropertiesArgs = new PropertyChangedEventArgs(null);

        internal static void SetOk(this LiveDynamicObjectBase obj) => UpdateStatus(obj, DownloadStatus.OK);
        internal static void SetOkDirect(this LiveDynamicObjectBase obj) => UpdateStatusDirect(obj, DownloadStatus.OK);
        
        internal static void SetSynchronizing(this LiveDynamicObjectBase obj) => UpdateStatus(obj, DownloadStatus.Synchronizing);
        internal static void SetSynchronizingDirect(this LiveDynamicObjectBase obj) => UpdateStatusDirect(obj, DownloadStatus.Synchronizing);

        internal static void SetError(this LiveDynamicObjectBase obj, ErrorMessage errorDescription) => UpdateStatus(obj, DownloadStatus.Error, errorDescription);
        internal static void SetErrorDirect(this LiveDynamicObjectBase obj, ErrorMessage errorDescription) => UpdateStatusDirect(obj, DownloadStatus.Error, errorDescription);
    }
}
