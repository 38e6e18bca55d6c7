/*
 * Merges the trade dates of several history storages into one sorted, duplicate-free timeline and
 * answers subscriptions by picking a date from it. Subscribe registers a request and computes its
 * first value. Storage change events then either rebuild the timeline, on a reset, or insert the
 * newest bar's date, and affected subscriptions are recomputed and pushed through NewUpdate. No
 * value is produced until every storage reports ready. Get resolves the option to a base position
 * and shifts it by the subscription's index, and three virtual hooks let subclasses choose how
 * dates are normalised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using Ellevo.Data;

namespace Storm
{
    public class CombinedDates<T> : IDisposable where T : struct, IStandardDailyBar
    {
        /// <summary>
        /// Each closed generic type has its own copy of this static, and the pre-increment makes
        /// the first ID 1.
        /// </summary>
        private static int __nextMainRequestID = 0;
        /// <summary>
        /// Shared immutable results returned from Get so no tuple is allocated for these cases.
        /// </summary>
        private static Tuple<DateTime?, ReturnCode> WaitingForDataResult = new Tuple<DateTime?, ReturnCode>(null, ReturnCode.WaitingForData);
        private static Tuple<DateTime?, ReturnCode> ErrorResult = new Tuple<DateTime?, ReturnCode>(null, ReturnCode.WaitingForData);
        private static Tuple<DateTime?, ReturnCode> EmptyResult = new Tuple<DateTime?, ReturnCode>(null, ReturnCode.WaitingForData);
        private RequestID _id;
        private List<HistoryStorage<T>> _storage;
        /// <summary>
        /// Null until built; ascending, without duplicates, holding dates already passed
        /// through ConvertToStorageTime.
        /// </summary>
        private List<DateTime> _timeline;
        /// <summary>
        /// For NotToday, when this returns true for the chosen date, Get steps back one entry.
        /// </summary>
        private Func<DateTime?, bool> _noTodayFilter;
        private Dictionary<RequestID, Subscription> _subscriptions;

        public event Action<RequestID, UpdateValue> NewUpdate;

        public RequestID ID { get { return _id; } }
        public bool HasSubscribers => _subscriptions.Count > 0;

        public CombinedDates(IEnumerable<HistoryStorage<T>> storages, Func<DateTime?, bool> noTodayFilter)
        {
            _id = new RequestID(++__nextMainRequestID, RequestID.KnownChannels.CombinedDates);
            _storage = new List<HistoryStorage<T>>(storages);
            _timeline = null;
            _noTodayFilter = noTodayFilter;
            _subscriptions = new Dictionary<RequestID, Subscription>();

            foreach (var s in _storage)
            {
                // Detached again in Dispose so the storages stop calling into this instance.
                s.StorageChanged += OnStorageChanged;
            }
        }

        internal UpdateValue Subscribe(RequestID requestID, DateInput date, int index)
        {
            Subscription newSub = new Subscription(date, index);
            // A fresh Subscription replaces any earlier one for the same request, so its cached
            // result restarts at WaitingForData.
            if (_subscriptions.ContainsKey(requestID))
            {
                _subscriptions[requestID] = newSub;
            }
            else
            {
                _subscriptions.Add(requestID, newSub);
            }

            var storagesReady = true;
            foreach (var s in _storage)
            {
                // If any storage is still waiting, the timeline is dropped for a later rebuild and
                // WaitingForData returned, but the subscription stays registered so a later
                // storage change recomputes it.
                if (s.Get(date, index).Status == BarFindResult.WaitingForData)
                {
                    _timeline = null;
                    storagesReady = false;
                }
            }
            if (!storagesReady)
            {
                return UpdateValues.WaitingForData;
            }

            // The timeline is built lazily, on the first subscription that finds all storages
            // ready.
            if (_timeline == null)
            {
                ResetTimeLine();
            }

            var res = Get(date, index, true);
            newSub.LastResult = res.Item2;
            newSub.LastValue = res.Item1;
            return new UpdateValue(newSub.LastValue, newSub.LastResult);
        }

        public void Dispose()
        {
            if (_storage != null)
            {
                foreach (var s in _storage)
                {
                    s.StorageChanged -= OnStorageChanged;
                }
                _storage.Clear();
                _storage = null;
            }
        }

        internal void ForceRefresh(RequestID id)
        {
            // Re-sends cached values without recomputing; only subscriptions that already have a
            // value are sent, and always as Ok.
            foreach (var sub in _subscriptions)
            {
                var p = sub.Value;
                if (p.LastResult == ReturnCode.Ok || p.LastResult == ReturnCode.InitialUpdate)
                {
                    NewUpdate?.Invoke(sub.Key, new UpdateValue(p.LastValue, ReturnCode.Ok));
                }
            }
        }

        internal bool Unsubscribe(RequestID topicID)
        {
            if (_subscriptions.ContainsKey(topicID))
            {
                _subscriptions.Remove(topicID);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A Reset, or any change after the timeline was dropped, rebuilds the whole timeline; any
        /// other change looks only at the last bar of the source storage's last chunk. Example:
        /// timeline [Mar 3, Mar 4]; a new Mar 5 bar is appended, a Mar 4 bar is found and ignored,
        /// a Mar 1 bar is inserted at ~0 = 0.
        /// </summary>
        private void OnStorageChanged(StorageChangeEventArgs<T> args)
        {
            if (!AreStoragesReady())
            {
                // Wait until all storages are completely ready before calculating timeline
                return;
            }

            if (args.ChangeType == StorageChangeType.Reset || _timeline == null)
            {
                if (ResetTimeLine())
                {
                    RecalculateAllSubscriptions(args.ChangeType == StorageChangeType.Reset || args.ChangeType == StorageChangeType.SizeChangedInitialUpdate, hardReset: true);
                }
            }
            else
            {
                // An empty timeline compares against MinValue, so any bar date gets appended.
                var newestTime = _timeline.Count > 0 ? _timeline[_timeline.Count - 1] : DateTime.MinValue;
                newestTime = ConvertToStorageTime(newestTime);
                var currentStorage = args.Source;
                // Needs the source storage to have at least one chunk whose last entry exists; the
                // newest bar is taken as the last one.
                var chunk = currentStorage.Chunks[currentStorage.Chunks.Count - 1];
                var newestBar = chunk[chunk.Count - 1];
                if (newestBar.TradeDate.HasValue)
                {
                    var date = ConvertToStorageTime(newestBar.TradeDate.Value);
                    var initial = args.ChangeType == StorageChangeType.SizeChangedInitialUpdate;
                    if (date > newestTime)
                    {
                        _timeline.Add(date);
                        RecalculateAllSubscriptions(initial);
                    }
                    else
                    {
                        var index = _timeline.BinarySearch(date);
                        if (index < 0)
                        {
                            _timeline.Insert(~index, date);
                            RecalculateAllSubscriptions(initial);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects every dated bar of every chunk into a SortedSet, which sorts and removes dates
        /// shared between storages. Returns false at the first chunk that isn't ready, leaving the
        /// timeline empty, and callers then skip recalculation.
        /// </summary>
        private bool ResetTimeLine()
        {
            if (_timeline == null)
            {
                _timeline = new List<DateTime>();
            }
            else
            {
                _timeline.Clear();
            }

            var dates = new SortedSet<DateTime>();
            foreach (var storage in _storage)
            {
                foreach (var chunk in storage.Chunks)
                {
                    if (!chunk.IsReady)
                    {
                        return false;
                    }
                    for (int i = 0; i < chunk.Count; i++)
                    {
                        var data = chunk[i];
                        if (data.TradeDate.HasValue)
                        {
                            dates.Add(ConvertToStorageTime(data.TradeDate.Value));
                        }
                    }
                }
            }
            _timeline.AddRange(dates);
            return true;
        }

        private void RecalculateAllSubscriptions(bool initialUpdate, bool hardReset = false)
        {
            if (!AreStoragesReady())
            {
                // Wait until all are completely ready before recalculating subscriptions
                return;
            }

            foreach (var sub in _subscriptions)
            {
                var p = sub.Value;
                // Without hardReset, fixed-date subscriptions that already hold a value are left
                // as they are; a Reset forces them through again.
                if (!hardReset && p.Date.Option == DateInputOption.Date && p.LastResult != ReturnCode.WaitingForData)
                {
                    // No need to update if the date is fixed
                    continue;
                }
                var res = Get(p.Date, p.Index, initialUpdate);
                p.LastValue = res.Item1;
                p.LastResult = res.Item2;
                NewUpdate?.Invoke(sub.Key, new UpdateValue(p.LastValue, p.LastResult));
            }
        }

        private bool AreStoragesReady()
        {
            // Wait until all the storages are completely ready
            foreach (var s in _storage)
            {
                if (!s.IsReady)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// LastBar and NotToday start from the last entry; Date takes the last entry on or before
        /// the requested day. Example with [Mar 3, Mar 5, Mar 6]: Mar 4 gives ~1 → 1, and Mar 4
        /// &lt; Mar 5 so 0 (Mar 3); Mar 9 gives ~3 → 3, which is past the end so 2; Mar 1 gives 0
        /// then -1. An index of -1 from position 2 yields Mar 5.
        /// </summary>
        private Tuple<DateTime?, ReturnCode> Get(DateInput date, int index, bool initialUpdate)
        {
            if (!AreStoragesReady())
            {
                return WaitingForDataResult;
            }

            if (_timeline == null || _timeline.Count == 0)
            {
                return EmptyResult;
            }

            var location = -1;
            switch (date.Option)
            {
                case DateInputOption.LastBar:
                case DateInputOption.NotToday:
                    location = _timeline.Count - 1;
                    break;

                case DateInputOption.Date:
                    // A DateInput without a date behaves like LastBar.
                    var searchDate = date.Date.HasValue ? ConvertToUniversalTime(date.Date.Value) : (DateTime?)null;
                    if (searchDate.HasValue)
                    {
                        location = _timeline.BinarySearch(searchDate.Value);
                        if (location < 0)
                        {
                            location = ~location;
                            if (location >= _timeline.Count || searchDate.Value < _timeline[location])
                            {
                                --location;
                            }
                        }
                    }
                    else
                    {
                        location = _timeline.Count - 1;
                    }
                    break;

                default:
                    return ErrorResult;
            }

            if (location >= 0 && date.Option == DateInputOption.NotToday && _noTodayFilter(_timeline[location]))
            {
                --location;
            }

            // The index is an offset in timeline entries, not in calendar days.
            var wantedLocation = location + index;

            // A negative position means the wanted date lies before the loaded history, so every
            // storage is asked for more, and the resulting storage change triggers recalculation.
            if (location < 0 || wantedLocation < 0)
            {
                foreach (var storage in _storage)
                {
                    storage.FetchMoreData();
                }
                return WaitingForDataResult;
            }

            if (wantedLocation >= _timeline.Count)
            {
                return WaitingForDataResult;
            }

            var result = initialUpdate ? ReturnCode.InitialUpdate : ReturnCode.Ok;
            return new Tuple<DateTime?, ReturnCode>(FormatDate(_timeline[wantedLocation]), result);
        }

        /// <summary>
        /// By default all three hooks truncate to the calendar day, so several bars on one day
        /// share a single timeline entry.
        /// </summary>
        protected virtual DateTime ConvertToUniversalTime(DateTime date)
        {
            return date.Date;
        }

        protected virtual DateTime ConvertToStorageTime(DateTime date)
        {
            return date.Date;
        }

        protected virtual DateTime? FormatDate(DateTime? date)
        {
            return date?.Date;
        }

        /// <summary>
        /// A class rather than a struct, so RecalculateAllSubscriptions can update LastValue and
        /// LastResult in place while enumerating the dictionary; assigning dictionary entries
        /// during that foreach would throw.
        /// </summary>
        private class Subscription
        {
            public DateInput Date;
            public int Index;
            public DateTime? LastValue;
            public ReturnCode LastResult;
            public Subscription(DateInput date, int index)
            {
                Date = date;
                Index = index;
                // Starting at WaitingForData makes even a fixed-date subscription get computed on
                // its first recalculation.
                LastResult = ReturnCode.WaitingForData;
                LastValue = null;
            }
        }
    }
}
