using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;

namespace Storm
{
    /// <summary>
    /// The timeline holds sorted, distinct day dates from every storage, and subscribers pick a
    /// date by position within it, counted back from a chosen anchor.
    /// </summary>
    public class CombinedDates : IDisposable
    {
        #region Static

        /// <summary>
        /// A shared counter gives each instance its own combined-dates ID; the increment is not
        /// atomic, so instances should be created on one thread.
        /// </summary>
        static int __nextMainRequestID = 0;

        static readonly Tuple<DateTime?, ReturnCode> WaitingForDataResult = new Tuple<DateTime?, ReturnCode>(null, ReturnCode.WaitingForData);
        static readonly Tuple<DateTime?, ReturnCode> ErrorResult = new Tuple<DateTime?, ReturnCode>(null, ReturnCode.WaitingForData);
        static readonly Tuple<DateTime?, ReturnCode> EmptyResult = new Tuple<DateTime?, ReturnCode>(null, ReturnCode.WaitingForData);

        #endregion

        #region Inbstance Variables

        RequestID _id;
        List<HistoryStorage> _storage;
        Func<DateTime?, bool> _noTodayFilter;

        // When new storages are added (or life returns to stale storages), we calculate a timeline
        // that is the union of all the dates in all the storages (plus a separately SortedSet to make sure
        // no duplicates). We have to check lots of dates for subscribers, e.g. if a subscriber asks for NotToday
        // when the list of dates is
        //    2013/05/01
        //    2013/05/02
        //    2013/05/03
        // Then we'll search from the end of the list, realize 2013/05/03 is today, and return 2013/05/02. This
        // means that each subscriber interrogates the list of dates in a slightly different way.
        List<DateTime> _timeline;

        Dictionary<RequestID, Subscription> _subscriptions;

        public event Action<RequestID, UpdateValue> NewUpdate;

        #endregion

        #region Properties

        /// <summary>
        /// The Topic ID to update when there is new data
        /// </summary>
        public RequestID ID
        {
            get
            {
                return _id;
            }
        }

        /// <summary>
        /// Returns true if anyone is subscribing to this instance of CombinedDates
        /// </summary>
        public bool HasSubscribers
        {
            get
            {
                return _subscriptions.Count > 0;
            }
        }
        #endregion

        /// <summary>
        /// Construct a new Combined Dates trie. This clas s combines HistoryStorages to provide dates in a unified timeline.
        /// For example, to provide a set of dates including Saturday, carrying the Friday close into the weekend, one would
        /// use a HistoryStorage for Fridays, and one for the rest of the week (with big parts missing).
        /// </summary>
        /// <param name="storages">The storages to include in this instance of CombinedDates</param>
        public CombinedDates(IEnumerable<HistoryStorage> storages, Func<DateTime?, bool> noTodayFilter)
        {
            // Pre-increment makes the first ID 1.
            _id = new RequestID(++__nextMainRequestID, RequestID.KnownChannels.CombinedDates);
            _storage = new List<HistoryStorage>(storages);
            _timeline = null;
            _noTodayFilter = noTodayFilter;
            _subscriptions = new Dictionary<RequestID, Subscription>();

            // Subscribe to all the storages for structural changes in the data
            foreach (var storage in _storage)
                storage.StorageChanged += OnStorageChanged;
        }

        /// <summary>
        /// Subscribe to a value and return the result
        /// </summary>
        /// <param name="requestID">The RtdTopic's ID</param>
        /// <param name="date">The date being returned</param>
        /// <param name="index">The index relative to that date</param>
        /// <returns>The actual data requested</returns>
        internal UpdateValue Subscribe(RequestID requestID, DateInput date, int index)
        {
            // Remember this subscription for later if it changes.
            if (!_subscriptions.ContainsKey(requestID))
                _subscriptions.Add(requestID, new Subscription(date, index));
            else
                _subscriptions[requestID] = new Subscription(date, index);

            // Determine whether all the sources are ready and the timeline is prepared. If either of
            // these conditions are not met, return as waiting for data.
            bool storagesReady = true;
            foreach (var hs in _storage)
            {
				// Every storage is asked for the same date and index. Any storage that is still
				// waiting clears an existing timeline, so the next ready pass has to rebuild it.
				if (hs.Get(date, index).Status == BarFindResult.WaitingForData)
                {
                    _timeline = null;
                    storagesReady = false;
                }
            }
            if (!storagesReady)
                return UpdateValues.WaitingForData;

            // If one is ready and the timeline isn't calculated, do so now. We don't have to do the same
            // process on the storages themselves, because getting the data from them (e.g. via Get()) will do
            // that task for us.
            if (_timeline == null)
                ResetTimeLine();

            // We now have a timeline (which may be empty). Find the appropriate value and store the subscription.
            var tup = Get(date, index, true);

            Subscription sub = _subscriptions[requestID];
            sub.LastValue = tup.Item1;
            sub.LastResult = tup.Item2;

            // If the storages are not ready (for instance, a plugin) then return a waiting for data, otherwise
            // return what was returned from Get (whether that was Ok or InitialUpdate)
            return new UpdateValue(sub.LastValue, sub.LastResult);
        }

        public void Dispose()
        {
            if (_storage != null)
            {
                foreach (var storage in _storage)
                    storage.StorageChanged -= OnStorageChanged;
                _storage.Clear();
                _storage = null;
            }
        }

        /// <summary>
        /// This is used by a HistoricalManager caching a CombinedDates instance.
        /// If the manager creates a new CombinedDates it can just call
        /// Subscribe for everyone interested but a cached one
        /// needs to refresh, yet that can't happen without
        /// a subscription request creating the CombinedDates instance
        /// in the first place.
        /// </summary>
        /// <param name="id"></param>
        internal void ForceRefresh(RequestID id)
        {
            foreach (var kvp in _subscriptions)
            {
                var sub = kvp.Value;
                // Only subscribers whose last answer carried data get an update, and that update
                // is always sent as Ok, even if the last answer was an initial update.
                if (sub.LastResult == ReturnCode.Ok || sub.LastResult == ReturnCode.InitialUpdate)
                    NewUpdate.Fire(kvp.Key, new UpdateValue(sub.LastValue, ReturnCode.Ok));
            }
        }

        /// <summary>
        /// Remove a subscription.
        /// </summary>
        /// <param name="topicID"></param>
        /// <returns>True iff the subscription existed and was removed</returns>
        internal bool Unsubscribe(RequestID topicID)
        {
            if (_subscriptions.ContainsKey(topicID))
            {
                _subscriptions.Remove(topicID);
                return true;
            }
            return false;
        }

        #region Timeline creation and upkeep

        /// <summary>
        /// If one storage has an update, make sure the timeline is properly updated and all subscribers are
        /// given an OK update.
        /// 
        /// It's important for all subscribers to get an update every time, in case they are requesting dates
        /// in a pattern that has changed. For instance, a subscriber to last bar (index 0) may not move off
        /// of a date of 2013/05/03, because the most recent number hasn't changed, but the contents of those
        /// dates may have, meaning a new "OK" message needs to go out.
        /// </summary>
        /// <param name="args"></param>
        private void OnStorageChanged(StorageChangeEventArgs args)
        {
            // Storage change events are ignored until every storage is ready, because both the
            // rebuild and the comparison with the last timeline date need complete data.
            if (!AreStoragesReady())
                return;

            if (args.ChangeType == StorageChangeType.Reset || _timeline == null)
            {
                // A refresh, or a change after the timeline was dropped, rebuilds the whole timeline
                // and forces every subscriber to be recalculated, including those asking for a fixed date.
                if (ResetTimeLine())
                    RecalculateAllSubscriptions(initialUpdate: args.ChangeType == StorageChangeType.Reset || args.ChangeType == StorageChangeType.SizeChangedInitialUpdate, hardReset: true);
                return;
            }

            // Only if the last entry on the timeline is less than the first new bar recorded is the
            // timeline changed, so determine whether that is the case.
            DateTime latestDate = _timeline.Count > 0 ? _timeline[_timeline.Count - 1] : DateTime.MinValue;
            latestDate = ConvertToStorageTime(latestDate);

            // Find the most recent bar from the storage that fired and compare
            var storage = args.Source;
            // Assumes the storage that fired has at least one chunk and that its last chunk holds
            // at least one bar.
            var chunk = storage.Chunks[storage.Chunks.Count - 1];
            DateTime? lastBardate = chunk[chunk.Count - 1].TradeDate;

            if (lastBardate.HasValue)
            {
                DateTime date = ConvertToStorageTime(lastBardate.Value);

                // Only a date later than the current last entry is appended, which keeps the
                // timeline sorted with no repeats. A late bar with an earlier date is not added
                // until the next full rebuild.
                if (date > latestDate)
                {
                    _timeline.Add(date);
                    bool initialUpdate = args.ChangeType == StorageChangeType.SizeChangedInitialUpdate;
                    RecalculateAllSubscriptions(initialUpdate);
                }
            }
        }

        /// <summary>
        /// Refresh the internal timeline of the CombinedDates by creating a union of all the underlying storages.
        /// </summary>
        /// <returns></returns>
        private bool ResetTimeLine()
        {
            if (_timeline == null)
                _timeline = new List<DateTime>();
            else
                _timeline.Clear();

            // Keep a hash of all the unique dates in all the sources as we combine them. They need
            // not be sorted from each ource, but must be in the end.
            var uniqueDates = new SortedSet<DateTime>();
            foreach (var storage in _storage)
            {
                foreach (var chunk in storage.Chunks)
                {
                    // One chunk that is not ready stops the rebuild and returns false, leaving the
                    // timeline partly filled; callers check the result before they notify anyone.
                    if (!chunk.IsReady)
                        return false;

                    for (int i = 0; i < chunk.Count; i++)
                    {
                        var bar = chunk[i];
                        if (bar.TradeDate.HasValue)
                            uniqueDates.Add(ConvertToStorageTime(bar.TradeDate.Value));
                    }
                }
            }

            _timeline.AddRange(uniqueDates);

            return true;
        }

        /// <summary>
        /// Update all subscribers to be aware of the current state of the timeline.
        /// </summary>
        /// <param name="initialUpdate">If this was the result of historical data being loaded, send InitialUpdate masks along with the data</param>
        private void RecalculateAllSubscriptions (bool initialUpdate, bool hardReset = false)
        {
            if (!AreStoragesReady())
                return;

            foreach (var kvp in _subscriptions)
            {
                var sub = kvp.Value;

                // If the subscriber is the LastBar index, NotToday, or waiting for Data, 
                // it needs an update. Do for these cases and ignore in all other cases.
                if (hardReset || sub.Date.Option != DateInputOption.Date || sub.LastResult == ReturnCode.WaitingForData)
                {
                    var tup = Get(sub.Date, sub.Index, initialUpdate);
                    sub.LastValue = tup.Item1;
                    sub.LastResult = tup.Item2;
                    NewUpdate.Fire(kvp.Key, new UpdateValue(sub.LastValue, sub.LastResult));
                }
            }
        }

        bool AreStoragesReady ()
        {
            foreach (var storage in _storage)
                if (!storage.IsReady)
                    return false;
            return true;
        }
        class Subscription
        {
            public DateInput Date;
            public int Index;
            public DateTime? LastValue;
            public ReturnCode LastResult;
            public Subscription(DateInput date, int index)
            {
                Date = date;
                Index = index;
                LastResult = ReturnCode.WaitingForData;
                LastValue = null;
            }
        }
        #endregion

		/// <summary>
		/// Returns the date at the anchor's position plus the index. A negative index moves back in
		/// time; an index that passes the last entry gives WaitingForData.
		/// </summary>
		private Tuple<DateTime?, ReturnCode> Get(DateInput date, int index, bool initialUpdate)
        {
			if (!AreStoragesReady())
				return WaitingForDataResult;

			if (_timeline == null || _timeline.Count == 0)
				return EmptyResult;

            int dateIndex = -1;
			switch (date.Option)
			{
			case DateInputOption.LastBar:
			case DateInputOption.NotToday:
				dateIndex = _timeline.Count - 1;
				break;
			case DateInputOption.Date:
				{
					// The requested date is mapped with ConvertToUniversalTime, while the timeline
					// is built with ConvertToStorageTime. The two only line up while both still
					// drop the time of day.
					DateTime? aoStorageDate = (
						date.Date.HasValue
						? (DateTime?)ConvertToUniversalTime(date.Date.Value)
						: (DateTime?)null
					);
					if (aoStorageDate.HasValue)
					{
						dateIndex = _timeline.BinarySearch(aoStorageDate.Value);
						if (dateIndex < 0)
						{
							// Get next larger element.  This depends on the total ordering property of the
							// default Comparer to handle DateTime, and on the BinarySearch implementation
							// to to the default Comparer when it wants to distinguish less-than from
							// greater-than.
							dateIndex = ~dateIndex;

							// Handle case where requested time is after last element in the timeline.
							if (dateIndex >= _timeline.Count || aoStorageDate.Value < _timeline[dateIndex])
								--dateIndex;
						}
					}
					else
						dateIndex = _timeline.Count - 1;
				}
				break;

			case DateInputOption.Error:
			default:
				return ErrorResult;
			}

			// NotToday moves back only one entry when the filter says the last date is today; with
			// 05/01, 05/02, 05/03 and today being 05/03, it lands on 05/02.
			if (dateIndex >= 0 && date.Option == DateInputOption.NotToday && _noTodayFilter(_timeline[dateIndex]))
				--dateIndex;

			int realIndex = dateIndex + index;

			// If there are no bars for this timeline, return nothing.
			// If there are no bars for this date, return nothing.
			if (dateIndex < 0 || realIndex < 0)
			{
				// The storages should hold all of the historical data
				// for as many days as there are available bars,
				// so waiting for data should be appropriate here.
				foreach (var storage in _storage)
					storage.FetchMoreData();
				return WaitingForDataResult;
			}

			if (realIndex >= _timeline.Count)
				return WaitingForDataResult;

			// If at least one bar was stored then return the requested bar
			ReturnCode resultCode = initialUpdate ? ReturnCode.InitialUpdate : ReturnCode.Ok;
			return new Tuple<DateTime?, ReturnCode>(FormatDate(_timeline[realIndex]), resultCode);
        }

        protected virtual DateTime ConvertToUniversalTime(DateTime date)
        {
            return date.Date;
        }

        protected virtual DateTime ConvertToStorageTime(DateTime date)
        {
            return date.Date;
        }

        /// <summary>
        /// Each date is cut to midnight, so callers get a day date with no time.
        /// </summary>
        protected virtual DateTime? FormatDate (DateTime? date)
        {
            if (!date.HasValue)
                return date;
            return date.Value.Date;
        }
    }
}
