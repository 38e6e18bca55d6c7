/*
 * Watches a set of symbols for newly added daily bars and republishes each one as a (symbol, bar
 * time) event. Subscription owns one live daily query per symbol. An added row raises its
 * BarAdded, and a server disconnect notifies RTD and refreshes that symbol's history tables and
 * charts in the active workbook. TradedDaysWatcher keeps at most one Subscription per symbol and
 * relays their events through its own BarAdded. Symbols requested before a connection exists are
 * queued and subscribed once DataSourceManager raises ConnectionCreated. InvalidateCache drops
 * every subscription and queued symbol and waits for the next connection, while keeping the
 * current _connections value.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;
using Storm.LiveCollectionQueryCaching;
using Storm.Rtd;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Storm.Ui
{
    class Subscription : IDisposable
    {
        private readonly string _symbol;
        private readonly ILiveCollectionQueryResult<FieldValues> _request;
        private readonly ConnectionSet _connections;
        public event Action<string, DateTime> BarAdded;

        public Subscription(ConnectionSet connections, string symbol)
        {
            _symbol = symbol;
            _connections = connections;
            _request = MakeQuery(connections, symbol);
            // Both handlers are detached in Dispose before the query itself is disposed.
            _request.ListChanged += OnTailChanged;
            _request.ServerDisconnected += OnServerDisconnected;
        }

        private void OnTailChanged(object sender, System.ComponentModel.ListChangedEventArgs args)
        {
            if (args.ListChangedType == System.ComponentModel.ListChangedType.ItemAdded)
            {
                // Reads the tail row rather than the event's index, because the query is ordered
                // by the time field and a new bar is expected last.
                var addedItem = _request.Last();
                // This check runs only in debug builds; in release builds a null Time fails at
                // .Value instead.
                Debug.Assert(addedItem.Time is not null);
                BarAdded?.Invoke(_symbol, addedItem.Time.Value);
            }
        }

        private void OnServerDisconnected(object sender)
        {
            RTD.AdviseStreamDisconnected(_symbol);
            var tableFinder = new RTDTableFinder();
            var refreshOptions = new RefreshOptions(RefreshType.AfterUpdate) { Symbol = _symbol };
            // Only the active workbook is searched, once for history tables and once for charts,
            // each refreshed after update for this symbol alone.
            foreach (var table in tableFinder.FindHistory(StormUi.Instance.Application.ActiveWorkbook))
            {
                TableRefresher.Refresh(table, refreshOptions, _connections);
            }
            foreach (var chart in tableFinder.FindCharts(StormUi.Instance.Application.ActiveWorkbook))
            {
                TableRefresher.Refresh(chart, refreshOptions, _connections);
            }
        }

        private static ILiveCollectionQueryResult<FieldValues> MakeQuery(ConnectionSet connectionSet, string symbol)
        {
            return new LiveCollectionQueryResultWithFieldSetResolution<FieldValues>(connectionSet.MarketConnection
                , symbol
                , fieldSet =>
            {
                fieldSet.GetFieldsFor(FieldQueryTypeSupport.Daily
                  , out var timeField);
                // Uses the trade date-time field whenever the daily time field does not validate
                // as a date-time field.
                var timeFidToUse = timeField.ValidateIsDateTimeField() ?? AsyncQueryHelpers.TradeDateTimeUtcFid;
                // The same empty custom-field array goes both to the ordering step and into the
                // returned pair.
                var sharedCustomFields = EmptyReadOnlyArray<CustomField>.Instance;
                return (CachedLiveCollectionQueryHelper.GetCached(connectionSet.IpcConnection.AdviseDaily()
                          .Where(row => row.PriceSymbol == symbol
                                        && row.DailyBarInterval == BarInterval.NotApplicable
                                        && row.DaysBack == 1 // The database really only contains a date field, and no time. This value must be one or zero.
                                        && row.QueryVersion == 3)) // Never defaults. Might as well set it right.
                          .SelectOrderedByKey(sharedCustomFields, timeFidToUse, normalizerFn: SymbolDataQueryHelper.DailyNormalizerFunc),
                    sharedCustomFields);
            });
        }

        public void Dispose()
        {
            // Unhooking before disposing the query stops late events from reaching a half-disposed
            // subscription.
            _request.ListChanged -= OnTailChanged;
            _request.ServerDisconnected -= OnServerDisconnected;
            _request.Dispose();
            // Clearing the event drops every outside listener, so the watcher's handler is
            // released as well.
            BarAdded = null;
            GC.SuppressFinalize(this);
        }
    }

    class TradedDaysWatcher : IDisposable
    {
        public event Action<string, DateTime> BarAdded;

        /// <summary>
        /// Keyed by symbol, so repeated subscribes for one symbol share a single live query.
        /// </summary>
        private readonly Dictionary<string, Subscription> _subscriptions = new Dictionary<string, Subscription>();
        /// <summary>
        /// May hold duplicates; SubscribeImpl ignores any symbol that already has a subscription.
        /// </summary>
        private readonly Queue<string> _waitingSymbols = new Queue<string>();
        /// <summary>
        /// Null until a connection is found in the constructor or arrives through
        /// OnConnectionCreated.
        /// </summary>
        private ConnectionSet _connections;

        public TradedDaysWatcher()
        {
            if (DataSourceManager.Instance.TryGetConnection(out var connections))
            {
                _connections = connections;
            }
            else
            {
                // The event is only listened to while no connection exists.
                DataSourceManager.Instance.ConnectionCreated += OnConnectionCreated;
            }
        }

        public void Subscribe(string symbol)
        {
            if (_connections != null)
            {
                SubscribeImpl(symbol);
            }
            else
            {
                _waitingSymbols.Enqueue(symbol);
            }
        }

        public void SubscribeImpl(string symbol)
        {
            if (_subscriptions.ContainsKey(symbol) is false)
            {
                var subscription = new Subscription(_connections, symbol);
                subscription.BarAdded += OnBarAdded;
                _subscriptions.Add(symbol, subscription);
            }
        }

        /// <summary>
        /// An unknown symbol is a no-op. A symbol still in the waiting queue stays there and is
        /// still subscribed when a connection arrives.
        /// </summary>
        public void Unsubscribe(string symbol)
        {
            if (_subscriptions.TryGetValue(symbol, out var subscription))
            {
                subscription.Dispose();
            }
            _subscriptions.Remove(symbol);
        }

        public void InvalidateCache()
        {
            DisposeManaged();
            // Removing first keeps the handler registered exactly once, even if it was still
            // attached.
            DataSourceManager.Instance.ConnectionCreated -= OnConnectionCreated;
            DataSourceManager.Instance.ConnectionCreated += OnConnectionCreated;
        }

        private void OnConnectionCreated(ConnectionSet connections)
        {
            // One-shot: the handler detaches itself, so later connections do not replace
            // _connections.
            DataSourceManager.Instance.ConnectionCreated -= OnConnectionCreated;
            _connections = connections;
            // Drains the queue in request order.
            while (_waitingSymbols.Count > 0)
            {
                var symbol = _waitingSymbols.Dequeue();
                SubscribeImpl(symbol);
            }
        }

        private void OnBarAdded(string symbol, DateTime date)
        {
            // Raised without a null check, so a listener must be attached before any subscription
            // reports a bar.
            BarAdded(symbol, date);
        }

        public void Dispose()
        {
            // Detaching first keeps a new connection from subscribing queued symbols during
            // teardown.
            DataSourceManager.Instance.ConnectionCreated -= OnConnectionCreated;
            DisposeManaged();
        }

        private void DisposeManaged()
        {
            _subscriptions.Values.Iter(subscription => subscription.Dispose());
            _subscriptions.Clear();
            // Pending symbols are dropped, so they are never subscribed after disposal.
            _waitingSymbols.Clear();
        }
    }
}
