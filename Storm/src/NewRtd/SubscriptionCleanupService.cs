/*
 * Maps topic ids to cleanup actions. When a topic is unregistered, its action runs on the shared
 * thread-pool context and is then removed.
 */
using System;
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Storm.NewRtd
{
    /// <summary>
    /// Storage for delayed intraday subscriptions => delayed clean-up operations when a client disconnects.
    /// </summary>
    internal class SubscriptionCleanupService : IDisposable
    {
        private readonly ThreadPoolSynchronizationContext _context;

        private readonly Dictionary<int, Action> _cleanUpActions;

        public SubscriptionCleanupService(ThreadPoolSynchronizationContext context)
        {
            ExceptionHelpers.ThrowIfNull(context, nameof(context));
            _context = context;
            _cleanUpActions = new Dictionary<int, Action>();
        }

        public void Add(int topicId, Action action)
        {
            _cleanUpActions.Add(topicId, action);
        }

        /// <summary>
        /// The indexer replaces any earlier action for the topic, while Add throws if the id is
        /// already present.
        /// </summary>
        public Action this[int topicId]
        {
            set => _cleanUpActions[topicId] = value;
        }

        public void Unregister(int topicId)
        {
            // Lookup, call and removal all run inside the queued callback, so whichever action is
            // set when the callback runs is the one executed.
            _context.Enqueue(() =>
            {
                if (_cleanUpActions.TryGetValue(topicId, out var action))
                {
                    action();
                    _cleanUpActions.Remove(topicId);
                }
            });
        }

        public void Dispose()
        {
            _cleanUpActions.Clear();
        }
    }
}
