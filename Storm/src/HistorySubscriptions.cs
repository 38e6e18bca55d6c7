/*
 * Tracks client topics that each watch one bar field of a history storage, and pushes each topic's
 * current value through the NewUpdate event when the storage reports a change. Subscribe resolves
 * a date-and-index key to a HistorySub that topics share. It links the topic to that key in
 * _subsData and records in _dateIndex which keys currently resolve to which bar date. BarChanged
 * uses that date index to repost only the affected subscriptions. StorageChanged refetches every
 * subscription's bar and moves its date-index entry when the resolved date shifts. SmallSet holds
 * the few keys that share one bar date.
 */
using Ellevo;
using Ellevo.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Storm
{
    class HistorySubscriptions<T> : IHistorySubscriptions where T : struct, IStandardDailyBar, WithFieldValue
    {
        HistoryStorage<T> _storage;
        internal HistoryStorage<T> Storage { get { return _storage; } }
        IDataHandlingFactory<T> _dataFactory;

        public event Action<RequestID, UpdateValue> NewUpdate;
        internal void OnNewUpdate(RequestID id, UpdateValue val)
        {
            if (NewUpdate != null)
                NewUpdate(id, val);
        }
        
        /// <summary>
        /// Subscriptions keyed by interned date-and-index. A specific date with a null index is the
        /// exception: it lives in _plainSubscriptions under the bare date. Topics asking for the
        /// same key share one HistorySub.
        /// </summary>
        Dictionary<DateAndIndex, HistorySub<T>> _subscriptions = new Dictionary<DateAndIndex, HistorySub<T>>();
        Dictionary<DateTime, HistorySub<T>> _plainSubscriptions = new Dictionary<DateTime, HistorySub<T>>();
        /// <summary>
        /// Maps the bar date each subscription last resolved to (its LastBarDate) to the keys
        /// resolving there, so a changed bar is matched to subscriptions without scanning them all.
        /// Plain subscriptions appear here under their null-index key.
        /// </summary>
        Dictionary<DateTime, SmallSet<DateAndIndex>> _dateIndex = new Dictionary<DateTime, SmallSet<DateAndIndex>>();
        /// <summary>
        /// Links each topic to its key so Unsubscribe and ForceRefresh can find the shared
        /// HistorySub again.
        /// </summary>
        Dictionary<RequestID, DateAndIndex> _subsData = new Dictionary<RequestID, DateAndIndex>();

        public HistorySubscriptions(IDataHandlingFactory<T> dataFactory, SymbolData symbol, MissingBarOptions missingDataOptions, ILogger log)
        {
            _dataFactory = dataFactory;
            _storage = dataFactory.MakeStorage(symbol, missingDataOptions, log);
            _storage.BarChanged += new Action<DateTime?>(OnBarChanged);
            _storage.StorageChanged += new Action<StorageChangeEventArgs<T>>(OnStorageChanged);
        }

        public HistorySubscriptions(IDataHandlingFactory<T> dataFactory, HistoryStorage<T> storage)
        {
            _dataFactory = dataFactory;
            _storage = storage;
            _storage.BarChanged += new Action<DateTime?>(OnBarChanged);
            _storage.StorageChanged += new Action<StorageChangeEventArgs<T>>(OnStorageChanged);
        }
        
        public void Dispose()
        {
            if (_storage != null)
            {
                // Removing a freshly built delegate works because delegates compare equal when
                // they wrap the same method on the same instance. Nulling the storage afterwards
                // is what Disposed reports.
                _storage.BarChanged -= new Action<DateTime?>(OnBarChanged);
                _storage.StorageChanged -= new Action<StorageChangeEventArgs<T>>(OnStorageChanged);
                _storage = null;
            }
            _subscriptions = null;
            _plainSubscriptions = null;
        }

        public bool Disposed { get { return _storage == null; } }

        public bool HasSubscribers { get { return _subscriptions.Values.Concat(_plainSubscriptions.Values).Any(t => t.HasSubscribers); } }

        /// <summary>
        /// Next update will be posted to the event
        /// </summary>
        public UpdateValue Subscribe(RequestID topicID, HistoryBarField field, DateInput dateTime, int? index)
        {
            // After Dispose the storage is gone, so the call answers with an error value instead
            // of subscribing.
            if (_storage == null) return UpdateValues.Error;

            HistorySub<T> sub = null;
            // Interning the key, as RecheckSubscriptions also does, lets equal keys share one
            // instance across the dictionaries and the date index.
            DateAndIndex da = ImmutableHelpers<DateAndIndex>.Intern(new DateAndIndex(dateTime, index));

            bool shouldNotify = false;

            if (dateTime.Option == DateInputOption.Date && index == null)
            {
                /*
                 * If specific date is used, NULL and 0 indexes are equivalent, 
                 * to allow calculation on a subset of all the data subscribing
                 * to a date without passing the specific index 
                 * 
                 * To make subscriptions work with these, we need to store them somewhere in "subscriptions" to resubscribe
                 * when necessary (e.g. when sample size is changed, or a new chunk for the storage is constructed),
                 * and to update the values on this subscription.
                 * 
                 * At the same time, for checking whether it is necessary to notify for an update, we need 
                 * to have each date indexed in form of Date + DateOption + Index.
                 */

                if (!_plainSubscriptions.TryGetValue(dateTime.Date.Value, out sub))
                {

                    sub = new HistorySub<T>(dateTime, index, _dataFactory.DateTimeFieldHandling);
                    _plainSubscriptions.Add(dateTime.Date.Value, sub);
                    // A new subscription fetches its bar at once. The key is filed under a bar
                    // date only when a bar was found, so a subscription with no bar yet is skipped
                    // by OnBarChanged until a recheck finds one.
                    sub.FetchBar(_storage, out shouldNotify);
                    if (sub.LastBarDate != null)
                        AddToDateIndex(sub.LastBarDate.Value, da);
                }
            }
            else
            {
                // Example: two topics asking for the same date option and index 3 build the same
                // key, so the second reuses the first one's HistorySub and skips the fetch.
                if (!_subscriptions.TryGetValue(da, out sub))
                {
                    sub = new HistorySub<T>(dateTime, index, _dataFactory.DateTimeFieldHandling);
                    _subscriptions.Add(da, sub);
                    sub.FetchBar(_storage, out shouldNotify);

                    if (sub.LastBarDate != null)
                        AddToDateIndex(sub.LastBarDate.Value, da);
                }
            }

            sub.AddSubscription(topicID, field);
            // Dictionary.Add throws on a topic ID already present, so each topic holds at most one
            // subscription at a time.
            _subsData.Add(topicID, da);
            // The current value is returned directly; later changes arrive through NewUpdate.
            return sub.GetFieldValue(field);
        }

        /// <summary>
        /// Reposts the current value of every topic whose subscription last resolved to the changed
        /// bar date. A null date, or a date no subscription resolved to, does nothing.
        /// </summary>
        void OnBarChanged(DateTime? date)
        {
            if (date == null) return;

            SmallSet<DateAndIndex> set;

            if (_dateIndex.TryGetValue(date.Value, out set))
            {
                foreach (var key in set)
                {
                    // Null-index date keys are stored in _plainSubscriptions under the bare date,
                    // so they are looked up there rather than by the full key.
                    if (key.Index == null && key.DateInput.Option == DateInputOption.Date)
                    {
                        HistorySub<T> sub;

                        if (!_plainSubscriptions.TryGetValue(key.DateInput.Date.Value, out sub))
                            continue;

                        foreach (var v in sub.Subscriptions)
                        {
                            OnNewUpdate(v.ID, v.Value);
                        }

                        continue;
                    }

                    {
                        HistorySub<T> sub;
                        if (_subscriptions.TryGetValue(key, out sub))
                        {
                            foreach (var v in sub.Subscriptions)
                            {
                                OnNewUpdate(v.ID, v.Value);
                            }
                        }
                    }
                }
            }
        }

        void AddToDateIndex(DateTime date, DateAndIndex sub)
        {
            SmallSet<DateAndIndex> set;
            if (!_dateIndex.TryGetValue(date, out set))
                set = new SmallSet<DateAndIndex>();
            set.Add(sub);
            // SmallSet is a struct, so the value from TryGetValue is a copy whose count change
            // would be lost unless written back. The same line stores a new set for a date seen
            // for the first time.
            _dateIndex[date] = set;
        }

        void RemoveFromDateIndex(DateTime date, DateAndIndex sub)
        {
            SmallSet<DateAndIndex> set;
            if (_dateIndex.TryGetValue(date, out set))
            {
                set.Remove(sub);
                // An emptied set drops the date entirely so the index keeps no dead dates;
                // otherwise the copy is written back for the same struct reason as in
                // AddToDateIndex.
                if (set.Count == 0)
                {
                    _dateIndex.Remove(date);
                }
                else
                {
                    _dateIndex[date] = set;
                }
            }
        }

        void OnStorageChanged(StorageChangeEventArgs<T> args)
        {
            // A Reset clears every subscription's state and the whole date index first, and the
            // recheck below then refetches bars and refiles them. Any other change type goes
            // straight to the recheck.
            if (args.ChangeType == StorageChangeType.Reset)
            {
                foreach (var sub in _subscriptions.Values)
                {
                    sub.Reset();
                }

                foreach (var sub in _plainSubscriptions.Values)
                {
                    sub.Reset();
                }

                _dateIndex.Clear();
            }

            // Only SizeChangedInitialUpdate makes the recheck tag its notifications as initial
            // updates.
            RecheckSubscriptions(args.ChangeType == StorageChangeType.SizeChangedInitialUpdate);
        }

        void RecheckSubscriptions(bool initialUpdate)
        {
            //we need to check if the bars fit into the new data

            if (_storage == null)
            {
                //we have been disposed
                return;
            }

            // Both dictionaries are walked as one sequence. Each subscription refetches its bar
            // and reports through notify whether its values must be reposted.
            foreach (var sPair in _subscriptions.Values.Concat<HistorySub<T>>(_plainSubscriptions.Values))
            {
                bool notify = false; var lastBarDate = sPair.LastBarDate;
                sPair.FetchBar(_storage, out notify);

                // When the resolved bar date moves, the key is refiled. Example: a subscription
                // that resolved to date X and now resolves to Y leaves X's set and joins Y's, so
                // later BarChanged events for Y reach it.
                if (lastBarDate != sPair.LastBarDate)
                {
                    // The key is rebuilt from the subscription's own date input and index. For a
                    // plain subscription this gives the null-index key it was filed under in
                    // Subscribe.
                    var key = ImmutableHelpers<DateAndIndex>.Intern(new DateAndIndex(sPair.DateInput, sPair.Index));

                    if (lastBarDate != null)
                        RemoveFromDateIndex(lastBarDate.Value, key);

                    if (sPair.LastBarDate != null)
                        AddToDateIndex(sPair.LastBarDate.Value, key);
                }

                if (notify)
                {
                    //we've got something for all the subs to check unfortunately...
                    foreach (var sub in sPair.Subscriptions)
                    {
                        var subscr = sub; //need to copy it because it's Value type...
                        if (initialUpdate)
                        {
                            // The stored value is reposted unchanged except for its return code,
                            // which becomes InitialUpdate.
                            OnNewUpdate(subscr.ID, new UpdateValue(subscr.Value.Value, ReturnCode.InitialUpdate));
                        }
                        else
                        {
                            OnNewUpdate(subscr.ID, subscr.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes the topic. 
        /// </summary>
        public bool Unsubscribe(RequestID topicID)
        {
            DateAndIndex da;
            if (_subsData.TryGetValue(topicID, out da))
            {
                HistorySub<T> sub = null;

                // Plain keys are looked up by bare date, matching where Subscribe stored them.
                if (da.DateInput.Option == DateInputOption.Date && da.Index == null)
                {
                    if (_plainSubscriptions.TryGetValue(da.DateInput.Date.Value, out sub))
                    {
                        sub.RemoveSubscription(topicID);

                        // The last topic leaving removes the shared HistorySub from its dictionary
                        // and from the date index, then disposes it. While other topics remain, it
                        // stays.
                        if (!sub.HasSubscribers)
                        {
                            _plainSubscriptions.Remove(da.DateInput.Date.Value);
                            if (sub.LastBarDate != null) RemoveFromDateIndex(sub.LastBarDate.Value, da);
                            sub.Dispose();
                        }
                    }
                }
                else if (_subscriptions.TryGetValue(da, out sub))
                {
                    sub.RemoveSubscription(topicID);

                    if (!sub.HasSubscribers)
                    {
                        _subscriptions.Remove(da);
                        if (sub.LastBarDate != null) RemoveFromDateIndex(sub.LastBarDate.Value, da);
                        sub.Dispose();
                    }
                }

                // The topic link is dropped even when no HistorySub was found; the return value
                // only says whether the topic was known.
                _subsData.Remove(topicID);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reposts last values to all connected clients
        /// </summary>
        public void ForceRefresh(RequestID id)
        {
            DateAndIndex da;
            if (_subsData.TryGetValue(id, out da))
            {
                HistorySub<T> sub = null;
                // Non-plain keys are tried first. A date-option key not found there falls back to
                // the plain dictionary, where null-index date keys live.
                if (!_subscriptions.TryGetValue(da, out sub))
                {
                    if (da.DateInput.Option == DateInputOption.Date)
                        _plainSubscriptions.TryGetValue(da.DateInput.Date.Value, out sub);
                }

                if (sub != null)
                {
                    // Every topic sharing the HistorySub is reposted, not only the requested one.
                    foreach (var value in sub.Subscriptions)
                    {
                        OnNewUpdate(value.ID, value.Value);
                    }
                }
            }
        }

        internal bool HasSubscriptionForRequestID(RequestID requestID)
        {
            return _subsData.ContainsKey(requestID);
        }
    }

    /// <summary>
    /// An analog of ISet for .NET 3.5, relatively small
    /// This is a very small implementation of a set (for ~under 4 elements, both in memory consumption and lookup time)
    /// </summary>
    struct SmallSet<T> : IEnumerable<T>
    {
        /// <summary>
        /// Only the first _count slots of _arr are in use. _arr stays null until the first Add, and
        /// copies of the struct share the array but not the count.
        /// </summary>
        int _count;
        
        T[] _arr;
        
        public void Add(T t)
        {
            // Duplicates are ignored, so each element appears once; the check is a linear scan.
            if (Contains(t))
                return;

            // An empty set, including one after Clear or after removing every element, starts with
            // a fresh two-slot array.
            if (_count == 0)
            {
                _arr = new T[2];
                _arr[0] = t;
                _count = 1;
            }
            else 
            {
                // Capacity doubles when full: the third element grows 2 slots to 4, and the fifth
                // grows 4 to 8.
                if (_count == _arr.Length)
                {
                    var newArr = new T[_arr.Length * 2];
                    Array.Copy(_arr, newArr, _arr.Length);
                    _arr = newArr;
                }

                _arr[_count] = t;
                _count++;
            }
        }

        int IndexOf(T t)
        {
            for (int i = 0; i < _count; i++)
            {
                // Equality uses the default comparer of T, so for DateAndIndex it follows that
                // type's own equality.
                if (EqualityComparer<T>.Default.Equals(_arr[i], t))
                    return i;
            }

            return -1;
        }

        public bool Contains(T t)
        {
            return IndexOf(t) >= 0;
        }


        public int Count { get { return _count; } }

        public bool Remove(T t)
        {
            int index = IndexOf(t);
            if (index >= 0)
            {
                RemoveAt(index);
                return true;
            }

            return false;
        }

        void RemoveAt(int index)
        {
            if (index >= _count)
                throw new ArgumentOutOfRangeException("index");

            // The last element moves into the freed slot, so removal needs no shifting but does
            // not keep insertion order. Clearing the old last slot drops its reference.
            _arr[index] = _arr[_count - 1];
            _arr[_count - 1] = default(T);

            _count--;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Yields only the used slots, so a default set with a null array enumerates nothing.
            if (_count > 0)
            {
                for (int i = 0; i < _count; i++)
                    yield return _arr[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Clear()
        {
            _count = 0;
            // Releasing the array means the next Add allocates a new one instead of reusing it.
            _arr = null;
        }




    }

}
