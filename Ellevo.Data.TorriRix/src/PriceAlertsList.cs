/*
 * Keeps a live list of price alerts from an Avalanche connection, sorted by creation date,
 * together with a loading and error status. The constructor starts a polling fetch on a
 * thread-pool synchronization context. Each response updates Items and may raise PropertyChanged,
 * then waits five minutes or for Refresh before re-querying. Save and Remove send single update
 * queries and patch Items locally on success. An AsyncLock serialises all of this: polling holds
 * it from each query until its response, and each update holds it until its own response.
 */
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Implementation of a live-updating priceAlert item list. 
    /// </summary>
    internal class PriceAlertsList : LiveList<PriceAlert>
    {
        private readonly IAvalancheConnection _connection;
        private readonly ThreadPoolSynchronizationContext _context;

        /// <summary>
        /// Taken by the polling loop around each query and by every update query, so in-flight
        /// requests never overlap.
        /// </summary>
        private AsyncLock _requestLock = new AsyncLock();
        /// <summary>
        /// Signalled by RefreshImpl to end the polling wait early.
        /// </summary>
        private AsyncAutoResetEvent _refreshEvent = new AsyncAutoResetEvent();

        public PriceAlertsList(IAvalancheConnection connection)
        {
            _connection = connection;
            _context = new ThreadPoolSynchronizationContext();

            // The list starts empty with status Loading, so readers see a consistent state before
            // the first response.
            Items = EmptyEnumerable<PriceAlert>.Instance;
            Status = SynchronizationStatus.Loading;

            GetPriceAlerts();
        }

        public IEnumerable<PriceAlert> Items { get; private set; }
        public SynchronizationStatus Status { get; private set; }
        public string ErrorMessage { get; private set; }
        public int? ErrorCode { get; private set; }

        // ReSharper disable once EventNeverSubscribedTo.Global
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Runs the callback on the list's own context only if that can happen immediately.
        /// Otherwise it tells the caller to retry.
        /// </summary>
        public StatePushMode PushState(StatePushCallback pushCallback)
        {
            return _context.TryExecuteSynchronously(() => pushCallback(this))
                ? StatePushMode.Executed
                : StatePushMode.Retry;
        }

        public void Refresh()
        {
            _context.Enqueue(RefreshImpl);
        }

        /// <summary>
        /// Resets the state under the lock, notifies listeners, then wakes the polling loop, which
        /// retakes the lock and re-issues its query. Being async void, no caller observes its
        /// exceptions.
        /// </summary>
        private async void RefreshImpl()
        {
            using (await _requestLock.LockAsync())
            {
                Items = EmptyEnumerable<PriceAlert>.Instance;
                Status = SynchronizationStatus.Loading;
                ErrorMessage = null;
                ErrorCode = null;
            }

            PropertyChanged?.RaiseAllPropertiesChanged(this);
            _refreshEvent.Set();
        }

        /// <summary>
        /// Replaces any alert with the same Id, or adds the alert if none matches, then re-sorts.
        /// Items changes only if the server reports success. For example, [A(id1), B(id2)] with a
        /// saved B2(id2) becomes [A, B2], ordered by DateCreated.
        /// </summary>
        public Task<SynchronizationStatus> Save(PriceAlert alert)
        {
            return ExecuteUpdateQuery<object>(() => PriceAlertQueries.SavePriceAlert(_connection, alert), response =>
            {
                Items = Order(Items.Where(priceAlert => priceAlert.Id != alert.Id).Concat(alert.AsEnumerable()));
            });
        }

        /// <summary>
        /// On success, drops every alert with this Id. An unknown Id leaves the contents unchanged.
        /// </summary>
        public Task<SynchronizationStatus> Remove(Guid id)
        {
            return ExecuteUpdateQuery<object>(() => PriceAlertQueries.RemovePriceAlert(_connection, id), response =>
            {
                Items = Order(Items.Where(alert => alert.Id != id));
            });
        }

        private void GetPriceAlerts()
        {
            _context.Enqueue(GetPriceAlertsImpl);
        }

        /// <summary>
        /// The lock taken here is released at the end of the first response handler. After each
        /// wait the handler takes it again before response.Refresh, so each handler run disposes
        /// the token acquired just before its query.
        /// </summary>
        private async void GetPriceAlertsImpl()
        {
            var lockToken = await _requestLock.LockAsync();

            var response = PriceAlertQueries.GetPriceAlerts(_connection);

            var initial = true;

            Items = EmptyEnumerable<PriceAlert>.Instance;
            Status = SynchronizationStatus.Loading;
            ErrorMessage = null;
            ErrorCode = null;

            response.ResponseReceived += async result =>
            {
                using (lockToken)
                {
                    var changed = false;

                    // Items is replaced only on a successful download; otherwise the previous list
                    // is kept.
                    if (response.DownloadStatus == DownloadStatus.SuccessfullyCompleted)
                    {
                        var newItems = Order(response);
                        changed = !Items.SequenceEqualEx(newItems);
                        Items = newItems;
                    }

                    // The first response always sets the status and notifies listeners. Later
                    // responses do so only when the item sequence changed.
                    if (initial || changed)
                    {
                        initial = false;
                        Status = Helpers.ToSynchronizationStatus(response.DownloadStatus);
                        if (response.DownloadStatus == DownloadStatus.AbortedWithError)
                        {
                            ErrorMessage = "Unable to download alerts from server.";
                            ErrorCode = (response.ErrorDescription as ServerErrorMessage)?.ErrorCode;
                        }

                        PropertyChanged?.RaiseAllPropertiesChanged(this);
                    }
                }

                // The wait runs outside the lock, so Save, Remove and Refresh can run meanwhile.
                // It ends after five minutes or on a Refresh signal, whichever comes first.
                var timeout = TaskEx.Delay(TimeSpan.FromMinutes(5));

                var refreshEventSet = _refreshEvent.WaitAsync();

                await TaskEx.WhenAny(timeout, refreshEventSet);

                lockToken = await _requestLock.LockAsync();

                response.Refresh();
            };
        }

        /// <summary>
        /// Holds the request lock until the server responds. onResponse runs only on success, and
        /// the response is disposed whatever the outcome. The returned status is DownloadStatus
        /// mapped by Helpers.ToSynchronizationStatus.
        /// </summary>
        private async Task<SynchronizationStatus> ExecuteUpdateQuery<T>(Func<IAsyncQueryResult<T>> query, Action<IAsyncQueryResult<T>> onResponse)
        {
            using (await _requestLock.LockAsync())
            {
                var source = new TaskCompletionSource<SynchronizationStatus>();
                var response = query();
                response.ResponseReceived += result =>
                {
                    var status = response.DownloadStatus;
                    switch (status)
                    {
                        case DownloadStatus.SuccessfullyCompleted:
                            onResponse(response);
                            break;
                    }

                    response.Dispose();
                    source.SetResult(Helpers.ToSynchronizationStatus(status));
                    if (status == DownloadStatus.SuccessfullyCompleted)
                    { 
                        PropertyChanged?.RaiseAllPropertiesChanged(this);
                    }
                };

                return await source.Task;
            }
        }

        /// <summary>
        /// Sorts ascending by DateCreated, with ties keeping their input order. The result is
        /// materialised, so Items is a fixed list rather than a query re-run on each enumeration.
        /// </summary>
        private static IEnumerable<PriceAlert> Order(IEnumerable<PriceAlert> items)
        {
            return items.OrderBy(alert => alert.DateCreated).ToList();
        }
    }
}
