/*
 * Builds word-searchable indexes over two live maps of exchanges, one for all exchanges and one
 * for permissioned exchanges, and serves them through one EIndexer per synchronization context.
 * Indexing waits until both maps are synchronized, either at construction or through a one-shot
 * handler on their combined status. FillIndex snapshots the maps, builds new indexers on a
 * background thread, swaps them and the arrays in under _lock, and then calls Reset on each
 * client. Reset posts OnReady with the current Ready state to that client's context. Dispose sets
 * the disposed flag, detaches the status handler and disposes both maps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Functional;

namespace Ellevo.Data.TorriRix
{
    internal class ExchangesIndexerHost : IDisposable
    {
        private LiveMap<string, Exchange> _exchanges;
        private LiveMap<string, Exchange> _permissionedExchanges;
        private Thread _worker;
        private Indexer<Exchange> _indexer;
        private Indexer<Exchange> _permissionedIndexer;
        /// <summary>
        /// Both arrays stay null until the first fill; EIndexer.Ready treats that as not ready.
        /// </summary>
        private Exchange[] _allExchanges;
        private Exchange[] _permissionedOnlyExchanges;
        private bool _isDisposed;
        /// <summary>
        /// Null when both maps were already synchronized at construction, hence the
        /// null-conditional call in Dispose.
        /// </summary>
        readonly CombinedSynchronizationStatus _status;
        Dictionary<SyncContextKey, EIndexer> _clients = new Dictionary<SyncContextKey, EIndexer>();
        /// <summary>
        /// Guards the indexer and array swap, the word queries, the status handler and Dispose;
        /// _clients is locked separately.
        /// </summary>
        object _lock = new object();

        internal ExchangesIndexerHost(LiveMap<string, Exchange> exchanges,
            LiveMap<string, Exchange> permissionedExchanges)
        {
            // An exchange's key is its Code followed by its Description; for example, Code "XA"
            // and Description "Alpha" give "XAAlpha". A null or empty Code is used as the key
            // unchanged.
            _indexer = new Indexer<Exchange>(TokenizeMarketName,
                id => string.IsNullOrEmpty(id.Code) ? id.Code : id.Code + id.Description);

            _permissionedIndexer = new Indexer<Exchange>(TokenizeMarketName,
                id => string.IsNullOrEmpty(id.Code) ? id.Code : id.Code + id.Description);

            _exchanges = exchanges;
            _permissionedExchanges = permissionedExchanges;

            // Indexing waits until both maps are synchronized, so that neither index is built from
            // a partial map.
            if (_exchanges.Status == SynchronizationStatus.Synchronized &&
                _permissionedExchanges.Status == SynchronizationStatus.Synchronized)
            {
                FillIndex();
            }
            else
            {
                _status = new CombinedSynchronizationStatus(_exchanges,
                    _permissionedExchanges);
                _status.AddPropertyChangedHandler(OnExchangesPropertyChanged);
            }
        }

        /// <summary>
        /// Holds no data: every member reads the parent's current fields, so results follow each
        /// swap made by FillIndex.
        /// </summary>
        class EIndexer : ExchangesIndexer
        {
            ExchangesIndexerHost _parent;
            SyncContextKey _context;
            public EIndexer(ExchangesIndexerHost parent, SyncContextKey context)
            {
                _parent = parent;
                _context = context;
            }

            public Exchange[] AllExchanges
            {
                get { return _parent._allExchanges; }
            }

            public Exchange[] PermissionedExchanges
            {
                get
                {
                    return _parent._permissionedOnlyExchanges;
                }
            }

            public bool Ready
            {
                get
                {
                    return _parent._allExchanges != null &&
                           _parent._permissionedOnlyExchanges != null;
                }
            }

            public IEnumerable<Exchange> GetExchangesForWords(IEnumerable<string> words, bool showUnpermissioned)
            {
                return _parent.GetExchangesForWords(words, showUnpermissioned);
            }

            public event Action<bool> OnReady;

            /// <summary>
            /// Runs OnReady on the captured context, passing Ready as evaluated when the posted
            /// callback executes.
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
        internal ExchangesIndexer GetIndexer()
        {
            // Each SyncContextKey gets one cached client, created on first request from that
            // context.
            lock (_clients)
            {
                var client = SyncContextKey.Current;

                if (_clients.TryGetValue(client, out var indexer)) return indexer;

                var res = new EIndexer(this, client);

                _clients[client] = res;

                return res;
            }
        }

        private IEnumerable<Exchange> GetExchangesForWords(IEnumerable<string> words,
            bool showUnpermissioned)
        {
            lock (_lock)
            {
                // True searches every exchange; false searches only permissioned ones.
                if (showUnpermissioned)
                    return _indexer.GetItemsForWords(words, 0, true);
                return _permissionedIndexer.GetItemsForWords(words, 0, true);
            }
        }

        private void RemoveClient(SyncContextKey client)
        {
            lock (_clients)
            {
                _clients.Remove(client);
            }
        }

        private void OnExchangesPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (_lock)
            {
                if (e.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs) &&
                    _status.Status == SynchronizationStatus.Synchronized)
                {
                    // The handler unsubscribes before filling, so later status events do not start
                    // another fill.
                    _status.RemovePropertyChangedHandler(OnExchangesPropertyChanged);
                    FillIndex();
                }
            }
        }

        /// <summary>
        /// At level 0 the Code is yielded first, even when it is null or empty, followed by the
        /// words SplitString produces from a non-empty Description; other levels yield nothing.
        /// </summary>
        private IEnumerable<string> TokenizeMarketName(Exchange item, int level)
        {
            if (level == 0)
            {
                yield return item.Code;
                if (!string.IsNullOrEmpty(item.Description))
                {
                    foreach (var c in IndexerHelper.SplitString(item.Description))
                    {
                        yield return c;
                    }
                }
            }
        }

        private void FillIndex()
        {
            // The maps are read on the calling thread, so the worker indexes stable arrays while
            // the live maps go on changing.
            if (_isDisposed) return;
            var allExchanges = _exchanges.Items.ToArray();
            var permissionedExchanges = _permissionedExchanges.Items.ToArray();
            _worker = new Thread(() =>
            {
                var newIndex = new
                    Indexer<Exchange>(TokenizeMarketName,
                        id => string.IsNullOrEmpty(id.Code) ? id.Code : id.Code + id.Description);
                var newPIndex = new
                    Indexer<Exchange>(TokenizeMarketName,
                        id => string.IsNullOrEmpty(id.Code) ? id.Code : id.Code + id.Description);

                // Building happens outside _lock, so concurrent queries keep hitting the previous
                // indexers until the swap.
                newIndex.AddRange(allExchanges);
                newPIndex.AddRange(permissionedExchanges);

                // All four fields change together, so readers never mix the arrays and indexers of
                // different fills.
                lock (_lock)
                {
                    _allExchanges = allExchanges;
                    _permissionedOnlyExchanges = permissionedExchanges;
                    _indexer = newIndex;
                    _permissionedIndexer = newPIndex;
                }

                // Notification happens after _lock is released; Reset only posts callbacks to each
                // client's context.
                lock (_clients)
                {
                    foreach (var client in _clients)
                    {
                        client.Value.Reset();
                    }
                }
            });

            _worker.Start();
        }

        public void Dispose()
        {
            // Setting the flag and removing the handler under _lock means a status change racing
            // with Dispose either completes its fill request first or sees the handler gone, and
            // FillIndex itself returns once the flag is set.
            lock (_lock)
            {
                _isDisposed = true;
                _status?.RemovePropertyChangedHandler(OnExchangesPropertyChanged);
            }
            (_exchanges as IDisposable)?.Dispose();
            (_permissionedExchanges as IDisposable)?.Dispose();
        }
    }
}
