/*
 * Turns a live query result's ListChanged notifications into update records that carry converted
 * items, the query's synchronization status and its error text. The base class reads the status
 * when it is built and again on each list change. It maps the change kind, converts either the
 * whole list or the one affected item, and hands the record to OnUpdate. The two derived classes
 * keep a multicast callback: adding the first subscriber attaches to ListChanged, and removing the
 * last one detaches. Dispose unhooks and disposes the query, then clears Query, which makes
 * IsDisposed true and makes GetCurrentState return an error update.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using System;
using System.ComponentModel;

namespace Ellevo.Data.TorriRix
{
    internal abstract class LiveCollectionQueryMonitorBase<In, Out> : WithSynchronizationStatus, INotifyPropertyChanged, IDisposable
    {
        private readonly Func<In, Out> _converter;

        protected abstract void OnUpdate(LiveCollectionMonitorUpdate<Out> update);

        protected LiveCollectionQueryMonitorBase(ILiveCollectionQueryResult<In> query, Func<In, Out> converter)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            else if (converter == null)
            {
                throw new ArgumentNullException(nameof(converter));
            }

            Query = query;
            _converter = converter;

            // Seeds the status and error text so GetCurrentState has values even before any list
            // change arrives.
            Status = Helpers.ToSynchronizationStatus(Query.DownloadStatus);
            ErrorMessage = Helpers.ToStringSafe(Query.ErrorDescription);
        }

        public SynchronizationStatus Status { get; private set; }
        public string ErrorMessage { get; private set; }

        public ILiveCollectionQueryResult<In> Query { get; private set; }
        protected bool IsAttached { get; private set; }

        public bool IsDisposed => Query == null;

        /// <summary>
        /// The add and remove accessors are empty, so handlers attached through this interface are
        /// not stored and are never called.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add
            {
            }
            remove
            {
            }
        }

        /// <summary>
        /// Reads Query into a local once. With a live query this returns a Reset update with every
        /// item converted; after disposal, when Query is null, it returns an error update.
        /// </summary>
        public LiveCollectionMonitorUpdate<Out> GetCurrentState()
        {
            var query = Query;
            if (query != null)
            {
                return GetItemsUpdate(LiveCollectionMonitorUpdateType.Reset, query);
            }
            else
            {
                return LiveCollectionMonitorUpdate<Out>.Error("Service disconnected.");
            }
        }

        /// <summary>
        /// IsAttached stops a second subscription, so each list change reaches OnQueryListChanged
        /// only once. The caller must make sure Query is not null.
        /// </summary>
        protected void AttachQueryListeners()
        {
            if (!IsAttached)
            {
                Query.ListChanged += OnQueryListChanged;
                IsAttached = true;
            }
        }

        /// <summary>
        /// Returns true only when it actually unsubscribed. It returns false when the monitor is
        /// disposed or was not attached.
        /// </summary>
        protected bool DettachQueryListeners()
        {
            var query = Query;
            if (query != null && IsAttached)
            {
                Query.ListChanged -= OnQueryListChanged;
                IsAttached = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// For Reset, every element is converted into a new array and the index is -1. For
        /// ItemRemoved, only the index is sent because the item is no longer in the list. For any
        /// other kind, only the element at index is converted; for example, ItemAdded at NewIndex 3
        /// yields a one-element array holding the converted data[3], with index 3.
        /// </summary>
        private LiveCollectionMonitorUpdate<Out> GetItemsUpdate(LiveCollectionMonitorUpdateType updateType, System.Collections.Generic.IList<In> data, int index = -1)
        {
            if (updateType == LiveCollectionMonitorUpdateType.Reset)
            {
                var dataNew = new Out[data.Count];
                for (int i = 0; i < dataNew.Length; i++)
                {
                    dataNew[i] = _converter(data[i]);
                }
                return new LiveCollectionMonitorUpdate<Out>(updateType, -1, dataNew, Status, ErrorMessage);
            }
            else if (updateType == LiveCollectionMonitorUpdateType.ItemRemoved)
            {
                return new LiveCollectionMonitorUpdate<Out>(updateType, index, null, Status, ErrorMessage);
            }

            var singleElementData = new Out[] { _converter(data[index]) };
            return new LiveCollectionMonitorUpdate<Out>(updateType, index, singleElementData, Status, ErrorMessage);
        }

        private void OnQueryListChanged(object sender, ListChangedEventArgs e)
        {
            // Ignores events whose sender is not the current query, including any that arrive
            // after Dispose has cleared Query.
            if (sender == Query)
            {
                // Status and error text are refreshed before the update is built, so the record
                // reflects the query's state at the time of this change.
                Status = Helpers.ToSynchronizationStatus(Query.DownloadStatus);
                ErrorMessage = Helpers.ToStringSafe(Query.ErrorDescription);
                // Change kinds such as ItemMoved raise NotSupportedException here, and the
                // exception propagates to whoever raised ListChanged.
                var updateType = GetUpdateType(e.ListChangedType);
                LiveCollectionMonitorUpdate<Out> update = GetItemsUpdate(updateType, Query, e.NewIndex);
                OnUpdate(update);
            }
        }

        protected virtual void OnDispose()
        {
            /* Nothing to do... */
        }

        public void Dispose()
        {
            try
            {
                var query = Query;
                if (query != null)
                {
                    // OnDispose runs first so derived classes drop their callbacks before the
                    // query is unhooked and disposed.
                    OnDispose();
                    query.ListChanged -= OnQueryListChanged;
                    query.Dispose();
                    System.GC.SuppressFinalize(this);
                }
            }
            finally
            {
                // Runs even if disposal throws, so a later Dispose call finds Query null and does
                // nothing.
                Query = null;
            }
        }

        /// <summary>
        /// Maps ListChangedType onto the update kinds. Every value not listed throws.
        /// </summary>
        private static LiveCollectionMonitorUpdateType GetUpdateType(ListChangedType x) =>
            x switch
            {
                ListChangedType.ItemAdded => LiveCollectionMonitorUpdateType.ItemAdded,
                ListChangedType.ItemChanged => LiveCollectionMonitorUpdateType.ItemChanged,
                ListChangedType.ItemDeleted => LiveCollectionMonitorUpdateType.ItemRemoved,
                ListChangedType.Reset => LiveCollectionMonitorUpdateType.Reset,
                _ => throw new System.NotSupportedException("Unsupported list changed type.")
            };
    }

    /// <summary>
    /// Delivers updates to subscribers, each item being passed through the supplied converter.
    /// </summary>
    internal class LiveCollectionQueryMonitor<In, Out> : LiveCollectionQueryMonitorBase<In, Out>
    {
        private LiveCollectionQueryMonitorCallback<In, Out> _updateCallback;

        public LiveCollectionQueryMonitor(ILiveCollectionQueryResult<In> query, Func<In, Out> converter)
            : base(query, converter)
        { /* Nothing to do... */ }

        public event LiveCollectionQueryMonitorCallback<In, Out> Update
        {
            add
            {
                // Subscribing after disposal is ignored, so the handler is never stored.
                if (!IsDisposed)
                {
                    // Only the first subscriber attaches to ListChanged. Later ones just join the
                    // delegate.
                    if (_updateCallback == null)
                    {
                        AttachQueryListeners();
                    }
                    _updateCallback += value;
                }
            }
            remove
            {
                _updateCallback -= value;
                // Once the last handler is removed, the monitor detaches from the query.
                if (_updateCallback == null)
                {
                    DettachQueryListeners();
                }
            }
        }

        protected override void OnUpdate(LiveCollectionMonitorUpdate<Out> update)
        {
            // Prevents updates from reaching callbacks once the monitor is disposed.
            if (Query != null)
            {
                _updateCallback?.Invoke(this, update);
            }
        }

        protected override void OnDispose()
        {
            // Dropping every handler means no subscriber is invoked after disposal.
            _updateCallback = null;
            base.OnDispose();
        }
    }

    /// <summary>
    /// Uses each item's Clone method as the converter, so updates carry the values returned by
    /// Clone instead of the query's own items.
    /// </summary>
    internal class LiveCollectionQueryMonitor<T> : LiveCollectionQueryMonitorBase<T, T> where T : ICloneable<T>
    {
        private LiveCollectionQueryMonitorCallback<T> _updateCallback;

        public LiveCollectionQueryMonitor(ILiveCollectionQueryResult<T> query)
            : base(query, t => t.Clone())
        { /* Nothing to do... */ }

        public event LiveCollectionQueryMonitorCallback<T> Update
        {
            add
            {
                // Same subscription rule as the converter variant: subscribing after disposal is
                // ignored, and the first subscriber attaches.
                if (!IsDisposed)
                {
                    if (_updateCallback == null)
                    {
                        AttachQueryListeners();
                    }
                    _updateCallback += value;
                }
            }
            remove
            {
                // Removing the last handler detaches from the query.
                _updateCallback -= value;
                if (_updateCallback == null)
                {
                    DettachQueryListeners();
                }
            }
        }

        protected override void OnUpdate(LiveCollectionMonitorUpdate<T> update)
        {
            if (Query != null)
            {
                _updateCallback?.Invoke(this, update);
            }
        }

        protected override void OnDispose()
        {
            // Clears the callbacks before the base class disposes the query.
            _updateCallback = null;
            base.OnDispose();
        }
    }
}
