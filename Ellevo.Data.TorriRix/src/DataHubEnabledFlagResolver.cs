/*
 * Exposes a synchronized boolean that is true when the user's data source list resolves to a
 * non-empty array, mirroring the source's synchronizing, stable or error status. If the source is
 * still synchronizing at construction, the resolver subscribes to its PropertyChanged event and
 * resolves once the source becomes stable or errored; otherwise it resolves immediately. Disposing
 * the resolver disposes the wrapped source.
 */
using System;
using System.ComponentModel;
using Ellevo.Data.TorriRix;
using QuadeRex.Collections;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    internal sealed class DataHubEnabledFlagResolver : SynchronizedResult<bool>, WithSynchronizationStatus, INotifyPropertyChanged, WithErrorCode, IDisposable
    {
        private readonly SynchronizedResult<ReadOnlyArray<UserDataSource>> _dataSources;

        public DataHubEnabledFlagResolver(SynchronizedResult<ReadOnlyArray<UserDataSource>> dataSources)
        {
            _dataSources = dataSources ?? throw new ArgumentNullException("dataSources");
            if (_dataSources.IsSynchronizing())
            {
                _dataSources.PropertyChanged += OnDataSourcesPropertyChanged;
                Status = SynchronizationStatus.Synchronizing;
                PropertyChanged?.Invoke(this, nameof(Status));
            }
            else
            {
                OnResolved(dataSources);
            }
        }

        /// <summary>
        /// Fires on any property change of the source but acts only once it is stable or errored.
        /// The handler stays attached, so later changes resolve again.
        /// </summary>
        private void OnDataSourcesPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_dataSources.IsStableOrError())
            {
                OnResolved(_dataSources);
            }
        }

        private void OnResolved(SynchronizedResult<ReadOnlyArray<UserDataSource>> dataSources)
        {
            if (dataSources.IsStable())
            {
                // True when at least one data source is returned.
                Result = !dataSources.Result.IsEmpty;
                Status = SynchronizationStatus.Stable;
            }
            else if (dataSources.ErrorCode == 50002 ||
                     dataSources.ErrorCode == 404)
            {
                // It is normal for the user not to be a member of any data sources,
                // making it not an error.
                //
                // Assume we won't encounter errors reading data sources as this
                // should only occur at startup for breaking schema changes.
                Result = false;
                // These two error codes are treated as an empty list rather than an error.
                Status = SynchronizationStatus.Stable;
            }
            else
            {
                // Copies the source's error so consumers see the same code and message.
                ErrorCode = dataSources.ErrorCode;
                ErrorMessage = dataSources.ErrorMessage;
                Status = SynchronizationStatus.Error;
            }
            // A single notification covers every property, since Result, Status and the error
            // fields may all change together.
            PropertyChanged?.RaiseAllPropertiesChanged(this);
        }

        public bool Result
        {
            get;
            private set;
        }

        public SynchronizationStatus Status
        {
            get;
            private set;
        }

        public string ErrorMessage
        {
            get;
            private set;
        }

        public int? ErrorCode
        {
            get;
            private set;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Dispose()
        {
            _dataSources.Dispose();
        }
    }
}
