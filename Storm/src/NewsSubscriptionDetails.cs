/*
 * Wraps one live news query result: it passes the result's list changes on to PropertyChanged
 * listeners and exposes the result's download status and error text. A dictionary maps each data
 * request to a field name and a position. Swapping or disposing the result first detaches the
 * handler from the old result and then disposes it, so only the current result can raise
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ellevo.Data.TorriRix;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Storm
{
    /// <summary>
    /// Describes and object model of news collection.
    /// </summary>
    internal class NewsSubscriptionDetails
        : WithSynchronizationStatus
        , INotifyPropertyChanged
    {
        LiveCollectionQueryResult<KnownFields, DateTime?, NewsRow> _result;
        public Dictionary<RequestID, Tuple<string, int>> Subscribed = new Dictionary<RequestID, Tuple<string, int>>();
        public string Key { get; set; }

        public NewsSubscriptionDetails(
                       LiveCollectionQueryResult<KnownFields, DateTime?, NewsRow> result
                       )
        {
            _result = result;
            _result.ListChanged += OnNewsListChanged;
        }

        void OnNewsListChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(null));
        }

        public void Add(RequestID subscription, string field, int index)
        {
            // Assigns through the indexer, so adding a request that is already present replaces
            // its field and position instead of throwing.
            Subscribed[subscription] = new Tuple<string, int>(field, index);
        }

        public void Remove(RequestID subscription)
        {
            // Removing a request that is not present does nothing.
            Subscribed.Remove(subscription);
        }

        public bool HasSubscriptions
        {
            get
            {
                return Subscribed.Count > 0;
            }
        }

        /// <summary>
        /// Requested news.
        /// </summary>
        public LiveCollectionQueryResult<KnownFields, DateTime?, NewsRow> Result
        {
            get
            {
                return _result;
            }

            set
            {
                // Detaching before disposing stops the old result from calling back into this
                // object; value must be non-null because it is hooked at once.
                _result.ListChanged -= OnNewsListChanged;
                _result.Dispose();
                _result = value;
                _result.ListChanged += OnNewsListChanged;
            }
        }

        public virtual void Dispose()
        {
            _result.ListChanged -= OnNewsListChanged;
            _result.Dispose();
            Subscribed = null;
        }

        public SynchronizationStatus Status
        {
            // Read from the current result on each access and never cached.
            get { return Helpers.ToSynchronizationStatus(_result.DownloadStatus); }
        }

        public string ErrorMessage
        {
            get { return Helpers.ToStringSafe(_result.ErrorDescription); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
