/*
 * Builds word-searchable indexes over two live maps of data providers, one holding all providers
 * and one holding only permissioned ones, and serves them to callers through one client object per
 * synchronization context. The constructor fills the indexes at once if both maps are already
 * synchronized; otherwise it waits for their combined status to reach Synchronized. FillIndex
 * snapshots both maps, builds fresh indexers on a background thread and swaps them in under _lock.
 * It then calls Reset on every registered client, which posts OnReady back to that client's own
 * context. Word queries read whichever indexer pair is current under the same lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using QuadeRex;
using QuadeRex.Functional;

namespace Ellevo.Data.TorriRix
{
    internal class DataProvidersIndexerHost : IDisposable
    {
        /// <summary>
        /// A lightweight per-context view with no data of its own: every property reads the
        /// parent's current fields, so it reflects a refill as soon as the swap in FillIndex
        /// completes.
        /// </summary>
        class DataProvidersIndexer : IDataProvidersIndexer
        {
            DataProvidersIndexerHost _parent;
            SyncContextKey _context;

            public DataProvidersIndexer(DataProvidersIndexerHost parent, SyncContextKey context)
            {
                _parent = parent;
                _context = context;
            }

            public event Action<bool> OnReady;

            public bool Ready
            {
                get
                {
                    // Both arrays are assigned together inside FillIndex's lock, so Ready stays
                    // false until the first background fill has finished.
                    return _parent._allDataProviders != null &&
                           _parent._permissionedDataProviders != null;
                }
            }

            public DataProvider[] AllDataProviders
            {
                get { return _parent._allDataProviders; }
            }

            public DataProvider[] PermissionedDataProviders
            {
                get
                {
                    return _parent._permissionedDataProviders;
                }
            }

            public IEnumerable<DataProvider> GetDataProvidersForWords(IEnumerable<string> words, bool showUnpermissioned)
            {
                return _parent.GetDataProvidersForWords(words, showUnpermissioned);
            }

            /// <summary>
            /// Posts to the context captured at creation, so OnReady handlers run on the client's
            /// context rather than on the fill thread; Ready is read when the posted callback runs,
            /// not when Reset is called.
            /// </summary>
            public void Reset()
            {
                _context.Post(_ =>
                {
                    var onReady = OnReady;
                    onReady?.Invoke(Ready);
                }, null);
            }
        }

        internal DataProvidersIndexerHost(LiveMap<string, DataProvider> dataProviders,
			LiveMap<string, DataProvider> permissionedProviders)
		{
			// Empty indexers are created up front so queries made before the first fill search an
			// empty index instead of hitting null.
			_indexer = new Indexer<DataProvider>(TokenizeDataProviderName, 
				id => id.Name);

            _permissionedIndexer = new Indexer<DataProvider>(TokenizeDataProviderName,
                id => id.Name);

            _dataProviders = dataProviders;
			_permissionedProviders = permissionedProviders;

			// Both maps must be synchronized before their items are a complete snapshot worth
			// indexing.
			if (_dataProviders.Status == SynchronizationStatus.Synchronized &&
				_permissionedProviders.Status == SynchronizationStatus.Synchronized)
			{
				FillIndex();
			}
			else
			{
				_status = new CombinedSynchronizationStatus(_dataProviders,
					_permissionedProviders);
				_status.AddPropertyChangedHandler(OnDataProvidersPropertyChanged);
			}
		}

        /// <summary>
        /// Only level 0 produces tokens, namely the words IndexerHelper.SplitString gives for the
        /// name; a null or empty name contributes no tokens, and every other level yields nothing.
        /// </summary>
        IEnumerable<string> TokenizeDataProviderName(DataProvider item, int level)
        {
            if (level == 0)
            {
                if (string.IsNullOrEmpty(item.Name)) yield break;

                foreach (var c in IndexerHelper.SplitString(item.Name))
                {
                    yield return c;
                }
            }
        }

        internal IDataProvidersIndexer GetIndexer()
        {
            // Repeated calls from the same SyncContextKey.Current get the same client. The lock is
            // shared with FillIndex's notification loop, so a client added during a fill is either
            // notified or created after the swap.
            lock (_clients)
            {
                var client = SyncContextKey.Current;

                if (_clients.TryGetValue(client, out var indexer)) return indexer;

                var res = new DataProvidersIndexer(this, client);

                _clients[client] = res;

                return res;
            }

        }

		void OnDataProvidersPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			lock (_lock)
			{
				if (e.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs) &&
					_status.Status == SynchronizationStatus.Synchronized)
				{
					// The handler removes itself before filling, so this path triggers only one
					// fill even if the status keeps raising events.
					_status.RemovePropertyChangedHandler(OnDataProvidersPropertyChanged);
					FillIndex();
				}
			}
		}

		void FillIndex()
		{
			if (_isDisposed) return;

			// The snapshots are taken on the caller's thread so the worker indexes a fixed copy
			// while the live maps keep changing.
			var allDataProviders = _dataProviders.Items.ToArray();
			var permissionedDataProviders = _permissionedProviders.Items.ToArray();

			_worker = new Thread(() =>
			{
                // The new indexers are built outside _lock so queries keep using the old pair
                // until the swap below.
                var newIndex = new
                    Indexer<DataProvider>(TokenizeDataProviderName, id => id.Name);

                var newPIndex = new Indexer<DataProvider>(TokenizeDataProviderName, id => id.Name);

                newPIndex.AddRange(permissionedDataProviders);

                newIndex.AddRange(allDataProviders);
                // All four fields are replaced in one critical section so a query never sees
                // arrays and indexers from different fills.
                lock (_lock)
                {
					_allDataProviders = allDataProviders;
					_permissionedDataProviders = permissionedDataProviders;
					_indexer = newIndex;
					_permissionedIndexer = newPIndex;
				}

				// Clients are notified only after _lock is released; Reset only posts work, so no
				// handler runs while either lock is held.
				lock (_clients)
				{
					foreach(var client in _clients)
                    {
						client.Value.Reset();
                    }
				}

            });

			_worker.Start();
		}

		IEnumerable<DataProvider> GetDataProvidersForWords(IEnumerable<string> words, bool unpermissioned)
		{
			lock (_lock)
			{
				// A true flag searches the index of all providers; false restricts results to
				// permissioned ones.
				if(unpermissioned)
				return _indexer.GetItemsForWords(words, 0, true);
				return _permissionedIndexer.GetItemsForWords(words, 0, true);
			}
		}

		private LiveMap<string, DataProvider> _dataProviders;
		private LiveMap<string, DataProvider> _permissionedProviders;
        Dictionary<SyncContextKey, DataProvidersIndexer> _clients = new Dictionary<SyncContextKey, DataProvidersIndexer>();
        /// <summary>
        /// FillIndex checks this flag, so a fill requested after Dispose does nothing.
        /// </summary>
        private bool _isDisposed;
		private Indexer<DataProvider> _indexer;
        private Indexer<DataProvider> _permissionedIndexer;
        private DataProvider[] _allDataProviders;
		private DataProvider[] _permissionedDataProviders;
		private Thread _worker;
		/// <summary>
		/// Assigned only when the constructor had to wait for synchronization; it stays null when
		/// the index was filled immediately.
		/// </summary>
		readonly CombinedSynchronizationStatus _status;
		object _lock = new object();

        public void Dispose()
        {
            (_dataProviders as IDisposable)?.Dispose();
            _isDisposed = true;
        }
    }
}
