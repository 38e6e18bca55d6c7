/*
 * Holds one process-wide instance of each subscription manager in static fields and routes their
 * update events to callbacks supplied by callers. The first InitManagers call builds every manager
 * from the given connections, log and synchronization context, then subscribes the three
 * callbacks. Any later call only attaches more callbacks to the existing managers, so several
 * callers share one set. RemoveUpdatesCallback detaches one caller's callbacks. DisposeManagers
 * disposes the managers, clears their fields and resets the created flag, so the next InitManagers
 * builds a fresh set; the cleared managers' properties read null until then.
 */
using System.Threading;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;
using Storm.NewRtd;
using Storm.SubscriptionManagers;

namespace Storm
{
    internal class SubscriptionManagerHolder
    {
        /// <summary>
        /// Static fields give one shared instance per manager type for the whole process; they are
        /// assigned only in InitManagers and cleared in DisposeManagers.
        /// </summary>
        private static QuoteSubscriptionManager _quoteManager;
        private static HistoryManager _historyManager;
        private static IntradayManager _intradayManager;
        private static MetadataSubscriptionManager _metadataManager;
        private static OptionChainSubscriptionManager _optionChainManager;
        private static OptionAnalyticsSubscriptionManager _optionAnalyticsManager;
        private static NewRtd.ForwardCurveSubscriptionManager _forwardCurveManager;
        private static NewRtd.CurveSeriesSubscriptionManager _curveSeriesManager;
        private static PublisherSubscriptionManager _publisherManager;
        private static MoneynessSubscriptionManager _moneynessManager;
        private static UpdatableQuoteSubscriptionManager _updatableQuoteSubscriptionManager;
        private static TableSubscriptionManager _tableSubscriptionManager;
        private static DataTableSubscriptionManager _dataTableManager;
        private static SubscriptionManagers.CurveTableSubscriptionManager _curveTableManager;
        private static ManualTriggersSubscriptionManager _manualTriggerManager;
        /// <summary>
        /// True from a full build in InitManagers until the next DisposeManagers; it decides
        /// whether InitManagers builds managers or only adds callbacks.
        /// </summary>
        private static bool _isCreated;

        public static void InitManagers(
            ConnectionSet connections, 
            SynchronizationContext synchronizationContext, 
            LogBuffer eventsLog, 
            RequestUpdateHandler newUpdateCallback, 
            SingleValueMultipleRequestsUpdateHandler singleValueUpdatesCallback, 
            MultipleRequestsUpdateHandler newUpdatesCallback)
        {
            // Construction happens only on the first call; later calls ignore their connections,
            // log and context and use only their callbacks.
            if (!_isCreated)
            {
                // Each manager gets only the parts it uses: some take the whole connection set,
                // others only the IPC or market connection, and a few take nothing.
                _quoteManager = new QuoteSubscriptionManager(connections, eventsLog, synchronizationContext);
                _historyManager = new HistoryManager(connections.IpcConnection, connections.MarketConnection, eventsLog);
                _intradayManager = new IntradayManager(connections.IpcConnection, eventsLog);
                _metadataManager = new MetadataSubscriptionManager(connections, eventsLog);
                _optionChainManager = new OptionChainSubscriptionManager(connections, eventsLog);
                _optionAnalyticsManager = new OptionAnalyticsSubscriptionManager(connections, eventsLog);
                _forwardCurveManager = new NewRtd.ForwardCurveSubscriptionManager(connections, eventsLog);
                _curveSeriesManager = new NewRtd.CurveSeriesSubscriptionManager(connections, eventsLog);
                // Only the market connection is passed; if it is null, this manager's Subscribe
                // records nothing and answers with a waiting value.
                _publisherManager = new PublisherSubscriptionManager(connections.MarketConnection);
                _moneynessManager = new MoneynessSubscriptionManager(connections.IpcConnection, eventsLog);
                _updatableQuoteSubscriptionManager = new UpdatableQuoteSubscriptionManager();
                _tableSubscriptionManager = new TableSubscriptionManager();
                _dataTableManager = new DataTableSubscriptionManager(connections.MarketConnection);
                _curveTableManager = new SubscriptionManagers.CurveTableSubscriptionManager(connections.MarketConnection);
                _manualTriggerManager = new ManualTriggersSubscriptionManager();

                // newUpdateCallback carries single-request updates and goes to eleven managers
                // here. The same event-to-callback mapping is repeated in AddUpdatesCallback and
                // RemoveUpdatesCallback, and all three must stay in step or callbacks will be
                // missed or left attached.
                _quoteManager.NewUpdate += newUpdateCallback;
                _historyManager.NewUpdate += newUpdateCallback;
                _intradayManager.NewUpdate += newUpdateCallback;
                _metadataManager.NewUpdate += newUpdateCallback;
                _optionChainManager.NewUpdate += newUpdateCallback;
                _optionAnalyticsManager.NewUpdate += newUpdateCallback;
                _forwardCurveManager.NewUpdate += newUpdateCallback;
                _curveSeriesManager.NewUpdate += newUpdateCallback;
                // The curve series manager raises both single-request updates and batches that
                // share one value, so it takes two callbacks.
                _curveSeriesManager.NewUpdates += singleValueUpdatesCallback;
                _publisherManager.NewUpdate += newUpdateCallback;
                _moneynessManager.NewUpdate += newUpdateCallback;
                _dataTableManager.NewUpdate += newUpdateCallback;
                // The curve table manager takes the two batch callbacks, and it is the only
                // subscriber of newUpdatesCallback; it gets no single-request callback.
                _curveTableManager.NewUpdates += singleValueUpdatesCallback;
                _curveTableManager.NewMultipleUpdates += newUpdatesCallback;
                _manualTriggerManager.NewUpdates += singleValueUpdatesCallback;
                // Set only after all wiring, so a later call takes the callback-only branch
                // instead of rebuilding.
                _isCreated = true;
            }
            else
            {
                // Events hold multicast delegates, so each call adds another invocation; passing
                // the same callbacks twice makes them fire twice per update.
                AddUpdatesCallback(newUpdateCallback, singleValueUpdatesCallback, newUpdatesCallback);
            }
        }

        /// <summary>
        /// Each property returns the current instance, or null before InitManagers or after
        /// DisposeManagers clears that field.
        /// </summary>
        public static MoneynessSubscriptionManager MoneynessManager => _moneynessManager;

        public static QuoteSubscriptionManager QuoteManager => _quoteManager;

        public static HistoryManager HistoryManager => _historyManager;

        public static IntradayManager IntradayManager => _intradayManager;

        /// <summary>
        /// Returns the same metadata manager as MetadataManager.
        /// </summary>
        public static MetadataSubscriptionManager MetadataManage => _metadataManager;

        public static OptionChainSubscriptionManager OptionChainManager => _optionChainManager;

        public static OptionAnalyticsSubscriptionManager OptionAnalyticsManager => _optionAnalyticsManager;

        public static NewRtd.ForwardCurveSubscriptionManager ForwardCurveManager => _forwardCurveManager;

        public static NewRtd.CurveSeriesSubscriptionManager CurveSeriesManager => _curveSeriesManager;

        public static PublisherSubscriptionManager PublisherManager => _publisherManager;

        public static SubscriptionManagers.CurveTableSubscriptionManager CurveTableManager => _curveTableManager;

        public static UpdatableQuoteSubscriptionManager UpdatableQuoteManager => _updatableQuoteSubscriptionManager;

        public static TableSubscriptionManager TableManager => _tableSubscriptionManager;

        public static DataTableSubscriptionManager DataTableManager => _dataTableManager;

        public static MetadataSubscriptionManager MetadataManager => _metadataManager;

        public static ManualTriggersSubscriptionManager ManualTriggerManager => _manualTriggerManager;

        /// <summary>
        /// Each manager is disposed before its field is cleared. The null checks let this run more
        /// than once, or before InitManagers, without touching a missing instance.
        /// </summary>
        public static void DisposeManagers()
        {
            if (_quoteManager != null)
            {
                _quoteManager.Dispose();
                _quoteManager = null;
            }

            if (_historyManager != null)
            {
                _historyManager.Dispose();
                _historyManager = null;
            }

            if (_intradayManager != null)
            {
                _intradayManager.Dispose();
                _intradayManager = null;
            }

            if (_metadataManager != null)
            {
                _metadataManager.Dispose();
                _metadataManager = null;
            }

            if (_optionChainManager != null)
            {
                _optionChainManager.Dispose();
                _optionChainManager = null;
            }

            if (_optionAnalyticsManager != null)
            {
                _optionAnalyticsManager.Dispose();
                _optionAnalyticsManager = null;
            }

            if (_forwardCurveManager != null)
            {
                _forwardCurveManager.Dispose();
                _forwardCurveManager = null;
            }

            if (_curveSeriesManager != null)
            {
                _curveSeriesManager.Dispose();
                _curveSeriesManager = null;
            }

            if (_publisherManager != null)
            {
                _publisherManager.Dispose();
                _publisherManager = null;
            }

            if (_moneynessManager != null)
            {
                _moneynessManager.Dispose();
                _moneynessManager = null;
            }

            if (_tableSubscriptionManager != null)
            {
                _tableSubscriptionManager = null;
            }

            if (_dataTableManager != null)
            {
                _dataTableManager.Dispose();
                _dataTableManager = null;
            }

            if (_curveTableManager != null)
            {
                _curveTableManager.Dispose();
                _curveTableManager = null;
            }

            // Resetting the flag makes the next InitManagers construct new managers and wire its
            // callbacks into them, instead of only adding callbacks to cleared fields.
            _isCreated = false;
        }

        /// <summary>
        /// Detaches one caller's callbacks from whichever managers currently exist, mirroring the
        /// wiring in InitManagers. Removing a delegate that was never added leaves an event
        /// unchanged, and removing one added twice drops only one occurrence.
        /// </summary>
        public static void RemoveUpdatesCallback(
            RequestUpdateHandler newUpdateCallback,
            SingleValueMultipleRequestsUpdateHandler singleValueUpdatesCallback,
            MultipleRequestsUpdateHandler newUpdatesCallback)
        {
            // The null checks make this callable after DisposeManagers, when most fields are
            // already cleared.
            if (_quoteManager != null)
            {
                _quoteManager.NewUpdate -= newUpdateCallback;
            }

            if (_historyManager != null)
            {
                _historyManager.NewUpdate -= newUpdateCallback;
            }

            if (_intradayManager != null)
            {
                _intradayManager.NewUpdate -= newUpdateCallback;
            }

            if (_metadataManager != null)
            {
                _metadataManager.NewUpdate -= newUpdateCallback;
            }

            if (_optionChainManager != null)
            {
                _optionChainManager.NewUpdate -= newUpdateCallback;
            }

            if (_optionAnalyticsManager != null)
            {
                _optionAnalyticsManager.NewUpdate -= newUpdateCallback;
            }

            if (_forwardCurveManager != null)
            {
                _forwardCurveManager.NewUpdate -= newUpdateCallback;
            }

            // Both events on the curve series manager are detached, matching the two attached at
            // build time.
            if (_curveSeriesManager != null)
            {
                _curveSeriesManager.NewUpdate -= newUpdateCallback;
                _curveSeriesManager.NewUpdates -= singleValueUpdatesCallback;
            }

            if (_publisherManager != null)
            {
                _publisherManager.NewUpdate -= newUpdateCallback;
            }

            if (_moneynessManager != null)
            {
                _moneynessManager.NewUpdate -= newUpdateCallback;
            }

            if (_dataTableManager != null)
            {
                _dataTableManager.NewUpdate -= newUpdateCallback;
            }

            // Both batch callbacks come off the curve table manager, the only holder of
            // newUpdatesCallback.
            if (_curveTableManager != null)
            {
                _curveTableManager.NewUpdates -= singleValueUpdatesCallback;
                _curveTableManager.NewMultipleUpdates -= newUpdatesCallback;
            }

            // DisposeManagers does not clear the manual trigger field, so this detach still
            // reaches that instance afterwards.
            if (_manualTriggerManager != null)
            {
                _manualTriggerManager.NewUpdates -= singleValueUpdatesCallback;
            }
        }

        /// <summary>
        /// Attaches another caller's callbacks to the managers built by the first InitManagers,
        /// using the same event-to-callback mapping. It is reached only while _isCreated is true,
        /// so the fields are normally set; the null checks still skip any that are not.
        /// </summary>
        private static void AddUpdatesCallback(
            RequestUpdateHandler newUpdateCallback,
            SingleValueMultipleRequestsUpdateHandler singleValueUpdatesCallback,
            MultipleRequestsUpdateHandler newUpdatesCallback)
        {
            if (_quoteManager != null)
            {
                _quoteManager.NewUpdate += newUpdateCallback;
            }

            if (_historyManager != null)
            {
                _historyManager.NewUpdate += newUpdateCallback;
            }

            if (_intradayManager != null)
            {
                _intradayManager.NewUpdate += newUpdateCallback;
            }

            if (_metadataManager != null)
            {
                _metadataManager.NewUpdate += newUpdateCallback;
            }

            if (_optionChainManager != null)
            {
                _optionChainManager.NewUpdate += newUpdateCallback;
            }

            if (_optionAnalyticsManager != null)
            {
                _optionAnalyticsManager.NewUpdate += newUpdateCallback;
            }

            if (_forwardCurveManager != null)
            {
                _forwardCurveManager.NewUpdate += newUpdateCallback;
            }

            // As at build time, the curve series manager gets both the single-request and the
            // shared-value batch callback.
            if (_curveSeriesManager != null)
            {
                _curveSeriesManager.NewUpdate += newUpdateCallback;
                _curveSeriesManager.NewUpdates += singleValueUpdatesCallback;
            }

            if (_publisherManager != null)
            {
                _publisherManager.NewUpdate += newUpdateCallback;
            }

            if (_moneynessManager != null)
            {
                _moneynessManager.NewUpdate += newUpdateCallback;
            }

            if (_dataTableManager != null)
            {
                _dataTableManager.NewUpdate += newUpdateCallback;
            }

            // Only the curve table manager receives the multiple-requests callback.
            if (_curveTableManager != null)
            {
                _curveTableManager.NewUpdates += singleValueUpdatesCallback;
                _curveTableManager.NewMultipleUpdates += newUpdatesCallback;
            }

            // The manual trigger manager takes only the shared-value batch callback.
            if (_manualTriggerManager != null)
            {
                _manualTriggerManager.NewUpdates += singleValueUpdatesCallback;
            }
        }
    }
}
