using System;
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Storm.NewRtd
{
    /// <summary>
    /// Configuration of intraday series storage.
    /// </summary>
    internal sealed class IntradaySeriesStorage
    {
        public IntradaySeriesStorage(
            ThreadPoolSynchronizationContext synchronizationContext, SubscriptionCleanupService cleanUpRegistry, Action<RequestID, UpdateValue> updateHandler,
            Action<IReadOnlyList<SubscriberUpdate>> updatesHandler, TimeSpan gatheringInterval, int maxGatheringIterations)
        {
            ExceptionHelpers.ThrowIfNull(synchronizationContext, nameof(synchronizationContext));
            ExceptionHelpers.ThrowIfNull(cleanUpRegistry, nameof(cleanUpRegistry));
            ExceptionHelpers.ThrowIfNull(updateHandler, nameof(updateHandler));
            ExceptionHelpers.ThrowIfOutOfRange(maxGatheringIterations, nameof(maxGatheringIterations), 1, 20);
            SynchronizationContext = synchronizationContext;
            CleanUpRegistry = cleanUpRegistry;
            OnUpdate = updateHandler;
            OnUpdates = updatesHandler;
            GatheringInterval = gatheringInterval;
            MaxGatheringIterations = maxGatheringIterations;
        }

        /// <summary>
        /// Gets synchronization context with thread pool thread for timestamp processing.
        /// </summary>
        public ThreadPoolSynchronizationContext SynchronizationContext { get; }

        /// <summary>
        /// Gets cleanup registry of action to unsubscribe from subscription.
        /// </summary>
        public SubscriptionCleanupService CleanUpRegistry { get; }

        /// <summary>
        /// Gets handler which processes updates.
        /// </summary>
        public Action<RequestID, UpdateValue> OnUpdate { get; }

        /// <summary>
        /// Gets handler which processes updates in batches.
        /// </summary>
        public Action<IReadOnlyList<SubscriberUpdate>>? OnUpdates { get; }

        /// <summary>
        /// Gets interval for gathering of subscribers.
        /// </summary>
        public TimeSpan GatheringInterval { get; }

        /// <summary>
        /// Gets maximal number of iteration to gather multiple subscriptions.
        /// </summary>
        public int MaxGatheringIterations { get; }
    }
}
