/*
 * Adapts an IDownloadStatus to WithSynchronizationStatus. It mirrors the mapped status and the
 * error text, and raises change events only when those mirrored values actually differ from the
 * ones stored. The initial values are copied in the constructor.
 */
using System.ComponentModel;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    public class DownloadStatusWrapper : WithSynchronizationStatus
    {
        private readonly IDownloadStatus _source;

        public DownloadStatusWrapper(IDownloadStatus source)
        {
            _source = source;
            _source.PropertyChanged += OnPropertyChanged;
            Status = _source.DownloadStatus.ToSynchronizationStatus();
            ErrorMessage = _source.ErrorDescription.ToStringSafe();
        }

        public SynchronizationStatus Status { get; private set; }

        public string ErrorMessage {get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns whether the stored value changed, so the caller raises an event only for real
        /// changes.
        /// </summary>
        bool UpdateStatus()
        {
            var newValue = _source.DownloadStatus.ToSynchronizationStatus();
            if (newValue != Status)
            {
                Status = newValue;
                return true;
            }
            return false;
        }

        bool UpdateErrorMessage()
        {
            var newValue = _source.ErrorDescription.ToStringSafe();
            if (newValue != ErrorMessage)
            {
                ErrorMessage = newValue;
                return true;
            }
            return false;
        }

        void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // A null property name means everything may have changed. Both values are refreshed
            // and a single all-properties event is raised if either differs. The named checks
            // below cannot match a null name.
            if (args.PropertyName == null)
            {
                var isStatusChanged = UpdateStatus();
                var isErrorMessageChanged = UpdateErrorMessage();
                if (isStatusChanged || isErrorMessageChanged)
                    PropertyChanged?.RaiseAllPropertiesChanged(this);
            }

            // A named change raises an event only for the matching property, and only when its
            // mapped value differs; for example, two source statuses that map to the same
            // SynchronizationStatus raise nothing.
            if (args.PropertyName == nameof(_source.DownloadStatus) && UpdateStatus())
            {
                PropertyChanged?.Invoke(this, nameof(Status));
            }

            if (args.PropertyName == nameof(_source.ErrorDescription) && UpdateErrorMessage())
            {
                PropertyChanged?.Invoke(this, nameof(ErrorMessage));
            }
        }
    }
}
