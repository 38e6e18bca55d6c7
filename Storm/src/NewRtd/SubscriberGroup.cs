/*
 * Collects subscribers per field during a gathering window that starts in the constructor.
 * GatherAsync ends the window once a delay passes with no Add or Remove, or after the maximum
 * number of delays. Fields are matched case-insensitively, and each field keeps a sorted set, so a
 * duplicate subscriber is ignored and the smallest and largest are easy to read. Callers add and
 * remove while Gathering is not completed, then read PerFieldSubs and call Clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Storm.NewRtd
{
    /// <summary>
    /// Group of subscribers with the same start/end of the range which is required to satisfy the subscription request.
    /// </summary>
    internal sealed class SubscriberGroup<T> where T : struct
    {
        private readonly TimeSpan _interval;
        private readonly int _maxIterations;
        /// <summary>
        /// Set by every successful Add or Remove and reset at the start of each delay; GatherAsync
        /// reads it to decide whether to wait again.
        /// </summary>
        private bool _hasRecentChanges;

        public SubscriberGroup(TimeSpan interval, int maxIterations = 10)
        {
            _interval = interval;
            _maxIterations = maxIterations;
            PerFieldSubs = new();
            Gathering = GatherAsync();
        }

        /// <summary>
        /// Gets task which completes when the collection of subscribers is complete.
        /// </summary>
        public Task Gathering { get; }

        /// <summary>
        /// Gets subscriptions grouped per field.
        /// </summary>
        public List<(string field, SortedSet<T> subscriptions)> PerFieldSubs { get; }

        /// <summary>
        /// This is a linear search; the index is returned so Remove can drop an emptied field
        /// entry.
        /// </summary>
        private bool TryGet(string field, out SortedSet<T>? subs, out int index)
        {
            for (int i = 0; i < PerFieldSubs.Count; i++)
            {
                var elem = PerFieldSubs[i];
                if (elem.field.Equals(field, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    subs = elem.subscriptions;
                    return true;
                }
            }

            subs = default;
            index = -1;
            return false;
        }

        public bool Add(string field, in T sub)
        {
            if (!TryGet(field, out var subs, out _))
            {
                // The first subscriber for a field creates its entry, and the field keeps the
                // spelling it was first given.
                subs = new SortedSet<T>();
                PerFieldSubs.Add((field, subs));
            }

            if (subs!.Add(sub))
            {
                _hasRecentChanges = true;
                return true;
            }

            return false;
        }

        public bool Remove(string field, in T sub)
        {
            if (TryGet(field, out var subs, out int index) && subs!.Remove(sub))
            {
                // Emptied fields are dropped, so PerFieldSubs only holds fields that have
                // subscribers.
                if (subs!.Count <= 0)
                    PerFieldSubs.RemoveAt(index);
                _hasRecentChanges = true;
                return true;
            }

            return false;
        }

        private async Task GatherAsync()
        {
            int iter = 0;
            do
            {
                // With an interval of 100 ms and a maximum of 10, an Add during the first delay
                // makes the loop wait again. Gathering ends after the first quiet delay or after
                // 10 delays (about 1 s), whichever comes first.
                _hasRecentChanges = false;
                // Use intermittent delay to allow subscribers to appear while the subscription is inactive.
                await Task.Delay(_interval);
                ++iter;
            } while (_hasRecentChanges && iter < _maxIterations);
        }

        public string ToDebugString()
        {
            if (!Gathering.IsCompleted)
                return $"Gathering ... hasSecentChanges={_hasRecentChanges}";
            var writer = new StringWriter();
            writer.Write("Gathered: ");
            foreach (var subs in PerFieldSubs)
            {
                writer.Write(subs.field);
                writer.Write(": (");
                writer.Write(subs.subscriptions.Count);
                writer.Write("), ");
            }

            return writer.ToString();
        }

        public void Clear()
        {
            foreach (var subs in PerFieldSubs)
                subs.subscriptions.Clear();
            PerFieldSubs.Clear();
        }
    }
}
