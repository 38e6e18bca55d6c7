/*
 * Batches subscription requests for bar series. Requests with the same series key, reference date
 * and static flag join one SubscriberGroup while it gathers. The request that created the group
 * then subscribes the whole group on its series at once and pushes initial values. Public methods
 * post their work to the shared thread-pool context, where the group dictionary, the series
 * storage and the cleanup registry are used. Each topic's cleanup action first removes it from its
 * pending group. It is later replaced by one that unsubscribes it from the series and drops the
 * series once it has no users.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;

namespace Storm.NewRtd
{
    /// <summary>
    /// Service for subscription on bar series.
    /// </summary>
    internal sealed class SubscriptionService<TSymbol, TArgs, TSub, TSeries, TSeriesKey, TSeriesStorage, TSubHelper, TFieldResolver>
        : IDisposable
        where TSub : struct, IEquatable<TSub>, IComparable<TSub>
        where TSeries : class, IIntradaySubscriberHost<TSub>
        where TSeriesStorage : IIntradayStorage<TSymbol, TSeriesKey, TSeries>
        where TSubHelper : ISubHelper<TSub, TArgs>
        where TFieldResolver : IFieldResolver<TSymbol>
    {
        private readonly ThreadPoolSynchronizationContext _context;
        private readonly IntradaySeriesStorage _settings;
        private readonly TSeriesStorage _series;
        private readonly Dictionary<GroupKey, SubscriberGroup<TSub>> _subscriberGroups;
        private readonly TFieldResolver _fieldResolver;
        private readonly Action<RequestID, UpdateValue> _onUpdate;
        private readonly Action<IReadOnlyList<SubscriberUpdate>>? _onUpdates;
        private readonly TSubHelper _subHelper;

        public SubscriptionService(IntradaySeriesStorage settings, TSeriesStorage seriesStorage, TFieldResolver fieldResolver, TSubHelper helper)
        {
            ExceptionHelpers.ThrowIfNull(settings, nameof(settings));
            if (seriesStorage is null) ExceptionHelpers.ThrowArgumentNull(nameof(seriesStorage));
            if (fieldResolver is null) ExceptionHelpers.ThrowArgumentNull(nameof(fieldResolver));
            if (helper is null) ExceptionHelpers.ThrowArgumentNull(nameof(helper));

            _context = settings.SynchronizationContext;
            _series = seriesStorage!;
            _settings = settings;
            _fieldResolver = fieldResolver!;
            _subHelper = helper!;
            _onUpdate = settings.OnUpdate;
            _onUpdates = settings.OnUpdates;

            _subscriberGroups = new();
        }

        /// <summary>
        /// Subscribes for data in specific symbol, field, time range and also sets symbol based parameters (compression, missing bar options).
        /// </summary>
        /// <param name="topicId">Unique topic id.</param>
        /// <param name="symbol">Symbol which belongs to data series.</param>
        /// <param name="compression">Compression of data in the series.</param>
        /// <param name="fieldName">Name of the field which has to be returned.</param>
        /// <param name="args">Specifies time range of subscription.</param>
        /// <param name="options">Specifies symbol-based parameters of data series.</param>
        /// <param name="isStatic"><b>True</b> if the range needs to stay up-to-date with the last value.</param>
        public void Subscribe(int topicId, TSymbol symbol, int compression, string fieldName, TArgs args, MissingBarOptions options, bool isStatic)
        {
            // Subscribe returns at once; the subscription is completed later by the callback
            // posted to the context.
            _context.Post(async _ => await SubscribeAsync(topicId, symbol, compression, fieldName, args, options, isStatic), null);
        }

        private async ValueTask SubscribeAsync(int topicId, TSymbol symbol, int compression, string fieldName, TArgs args, MissingBarOptions missingBarOptions, bool isStatic)
        {
            var subscriber = _subHelper.MakeSub(topicId, args);
            var seriesKey = _series.MakeSeriesKey(symbol, compression, missingBarOptions);
            var referenceDate = _subHelper.GetReferenceDate(args);
            var groupKey = new GroupKey(seriesKey, referenceDate, isStatic);
            // If resolving the field fails with a synchronization status error, the topic gets
            // that message as an error update and joins no group.
            string? resolvedField = null;
            try
            {
                resolvedField = await _fieldResolver.ResolveFieldAsync(symbol, fieldName);
            }
            catch (SynchronizationStatusErrorException err)
            {
                _onUpdate(RequestID.Make(topicId), new UpdateValue(err.Message, ReturnCode.Error));
                return;
            }

            var cleanupActions = _settings.CleanUpRegistry;

            // A request joins an existing group only while that group still gathers; a group whose
            // gathering has completed is replaced below by a new one.
            if (_subscriberGroups.TryGetValue(groupKey, out var group) && !group.Gathering.IsCompleted)
            {
                group.Add(resolvedField, subscriber);
                // Until the group is subscribed, unregistering the topic only takes it out of the
                // pending group.
                cleanupActions[topicId] = () => group.Remove(resolvedField, subscriber);
                return;
            }

            group = new SubscriberGroup<TSub>(_settings.GatheringInterval, _settings.MaxGatheringIterations);
            _subscriberGroups[groupKey] = group;
            group.Add(resolvedField, subscriber);
            cleanupActions[topicId] = () => group.Remove(resolvedField, subscriber);

            // Only the request that created the group gets past this point; later joiners returned
            // above.
            await group.Gathering;

            Trace.TraceInformation($"intr: {seriesKey} static={isStatic} {group.ToDebugString()}");

            // The key is removed only if it still maps to this group, because a newer group for
            // the same key may already have replaced it.
            if (_subscriberGroups.TryGetValue(groupKey, out var group2) && group2 == group)
                _subscriberGroups.Remove(groupKey);

            // Every subscriber may have been removed during gathering, which leaves nothing to
            // subscribe.
            if (group.PerFieldSubs.Count <= 0)
                return;

            var series = _series.GetOrAdd(seriesKey);
            // The reference date returned by the series is the one used afterwards for
            // unsubscribing and for the initial notifications.
            referenceDate = series.Subscribe(referenceDate, group.PerFieldSubs, isStatic);
            foreach (var (field, subs) in group.PerFieldSubs)
            {
                foreach (var sub in subs)
                {
                    var id = _subHelper.GetId(sub);
                    // This replaces the pending-group cleanup for each gathered subscriber, keyed
                    // by the id the helper reads from it. If unsubscribing succeeds and the series
                    // has no users left, the series is removed from storage.
                    cleanupActions[id] = () =>
                    {
                        if (series.Unsubscribe(sub, referenceDate!, field))
                        {
                            if (!series.HasUsers)
                                _series.Remove(seriesKey);
                        }
                    };
                }
            }

            // Bounds are captured before Clear empties the sets. Min and Max of each sorted set
            // give the range of subscribers to notify for that field.
            var fieldBoundaries = group.PerFieldSubs.Select(x => (x.field, min: x.subscriptions.Min, max: x.subscriptions.Max)).ToArray();
            group.Clear();

            // Fields are notified one after another, each awaited before the next starts.
            foreach (var (field, min, max) in fieldBoundaries)
            {
                await NotifyUpdates(series, referenceDate, field, min, max, isStatic);
            }
        }

        /// <summary>
        /// Notifies static subscribers about changed values.
        /// </summary>
        public void NotifyStaticSubscribersChanges()
        {
            // Each stored series is treated as a subscriber host, and the transformed values of
            // its static subscribers are sent through the single-update handler.
            _context.Post(async _ =>
            {
                foreach (var series in _series.AllSeries)
                {
                    await foreach (var (id, update) in ((IIntradaySubscriberHost<TSub>)series).TransformStaticSubscribersAsync(_subHelper.ValueTransformer, _subHelper.ErrorTransformer))
                    {
                        _onUpdate(id, update);
                    }
                }
            }, null);
        }

        /// <summary>
        /// notifies all subscribers about changes in specific fields.
        /// </summary>
        /// <param name="series">Data series.</param>
        /// <param name="refDate">Reference date of the series.</param>
        /// <param name="changedFields">Changed fields.</param>
        public void NotifyChanges(IIntradaySubscriberHost<TSub> series, RefDateTime refDate, int offsetFrom, int offsetTo, DateTime dateFrom, DateTime dateTo, IEnumerable<string> changedFields)
        {
            _context.Post(async _ =>
            {
                foreach (var field in changedFields)
                {
                    // Boundary subscribers built from the changed offsets and dates select which
                    // subscribers of each field are refreshed; the refresh is requested as
                    // non-static.
                    var (from, to) = _subHelper.MakeBoundarySubs(offsetFrom, offsetTo, dateFrom, dateTo);
                    await NotifyUpdates(series, refDate, field, from, to, false);
                }
            }, null);
        }

        public void Dispose()
        {
            // Only pending groups are dropped here; the series storage and the cleanup registry
            // are left untouched.
            _subscriberGroups.Clear();
        }

        private async ValueTask NotifyUpdates(IIntradaySubscriberHost<TSub> series, RefDateTime refDate, string field, TSub from, TSub to, bool isStatic)
        {
            // Every transformed value or error is sent through the single-update handler; the
            // batch handler is not used on this path.
            await foreach (var (id, update) in series.TransformSubscribersAsync(refDate, field, from, to, _subHelper.ValueTransformer, _subHelper.ErrorTransformer, isStatic))
            {
                _onUpdate(id, update);
            }
        }

        /// <summary>
        /// Requests share one group only when the series key, the reference date and the static
        /// flag are all equal.
        /// </summary>
        private readonly struct GroupKey : IEquatable<GroupKey>
        {
            public readonly TSeriesKey Key;
            public readonly RefDateTime ReferenceDate;
            public readonly bool IsStatic;

            public GroupKey(TSeriesKey key, RefDateTime referenceDate, bool isStatic)
            {
                Key = key;
                ReferenceDate = referenceDate;
                IsStatic = isStatic;
            }

            public override int GetHashCode()
            {
                return HashCodeUtils.Combine(Key.GetHashCode(), ReferenceDate.GetHashCode(), IsStatic.GetHashCode());
            }

            public bool Equals(GroupKey other)
            {
                return Key.Equals(other.Key) && Equals(ReferenceDate, other.ReferenceDate) && IsStatic == other.IsStatic;
            }
        }
    }
}
