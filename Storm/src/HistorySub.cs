/*
 * Tracks one historical-bar request, a date plus an optional index, for all the clients subscribed
 * to it. FetchBar asks a HistoryStorage for the bar that matches the request, remembers the chunk
 * and position where it was found, and reports whether subscribers need notifying. GetFieldValue
 * then reads a field from that remembered bar, or maps the current Status to an UpdateValue.
 * Subscriptions lists every subscriber with its field value computed at that moment. Nullable
 * values are kept as plain fields plus presence bits in one flags byte, which also encodes how
 * trade dates are returned.
 */
using System;
using System.Collections.Generic;
using Ellevo;
using Ellevo.Data;

namespace Storm
{
    /// <summary>
    /// The class manages the storage and updates for the same subscription
    /// usually for multiple clients.
    /// </summary>
    class HistorySub<T>: IDisposable
        where T : struct, IStandardDailyBar, WithFieldValue
    {
        /// <summary>
        /// Bits 1 to 8 mark which of the nullable-backed fields hold a value. Bits 16, 32 and 64
        /// encode the DateTimeFieldHandling, and none of them set means DateString.
        /// </summary>
        [Flags]
        enum NullableFlags: byte
        {
            Date = 1,
            Index = 2,
            LastBarDate = 4,
            _barIndex = 8,
            DateTimeStringField = 16,
            DateTimeField = 32,
            DateField = 64
        }

        /// <summary>
        /// Set touches only the one bit it is given, and the _dateTimeHandling setter touches only
        /// bits 16, 32 and 64, so updating one value never clears another's presence bit.
        /// </summary>
        private NullableFlags _flags;

        /// <summary>
        /// Ticks of the requested date, meaningful only while the Date bit is set.
        /// </summary>
        private long _date;

        /// <summary>
        /// Kept outside the flags, so the option is stored even when the date is null.
        /// </summary>
        private DateInputOption _dateOption;
        private int _index;
        private long _lastBarDate;
        /// <summary>
        /// Position of the found bar within _chunk, read only through _barIndex.
        /// </summary>
        private int _barIndexInternal;
        /// <summary>
        /// Chunk that held the last found bar, compared by reference in FetchBar to detect that the
        /// bar moved.
        /// </summary>
        private IHistoryChunk<T> _chunk;

        public DateInput DateInput
        {
            get
            {
                var date = Get(_date, NullableFlags.Date);
                return new DateInput(date.HasValue ? new DateTime(date.Value) : (DateTime?)null, _dateOption);
            }
            set
            {
                Set(ref _date, NullableFlags.Date, value.Date.HasValue ? value.Date.Value.Ticks : (long?)null);
                _dateOption = value.Option;
            }
        }
        public int? Index
        {
            get { return Get(_index, NullableFlags.Index); }
            private set { Set(ref _index, NullableFlags.Index, value); }
        }

        public DateTime? LastBarDate
        {
            get
            {
                var date = Get(_lastBarDate, NullableFlags.LastBarDate);
                return date.HasValue ? new DateTime(date.Value) : (DateTime?)null;
            }
            private set
            {
                Set(ref _lastBarDate, NullableFlags.LastBarDate, value.HasValue ? value.Value.Ticks : (long?)null);
            }
        }

        public int? _barIndex
        {
            get { return Get(_barIndexInternal, NullableFlags._barIndex); }
            set { Set(ref _barIndexInternal, NullableFlags._barIndex, value); }
        }

        DateTimeFieldHandling _dateTimeHandling
        {
            get
            {
                // The setter leaves at most one of these bits set. If none is set, the result
                // falls through to DateString.
                if ((_flags & NullableFlags.DateTimeField) != 0)
                    return DateTimeFieldHandling.DateTime;

                if ((_flags & NullableFlags.DateField) != 0)
                    return DateTimeFieldHandling.Date;

                if ((_flags & NullableFlags.DateTimeStringField) != 0)
                    return DateTimeFieldHandling.DateTimeString;

                return DateTimeFieldHandling.DateString;
            }
            set
            {
                // Clears only bits 16, 32 and 64 (0xff ^ 112 = 0x8F), keeping the presence bits
                // for Date, Index, LastBarDate and _barIndex.
                _flags &= (NullableFlags)0xff ^ (NullableFlags)(32 | 64 | 16);

                // DateString, and any value not listed, sets no bit, which the getter reads back
                // as DateString.
                switch (value)
                {
                    case DateTimeFieldHandling.Date:
                        _flags |= NullableFlags.DateField;
                        break;

                    case DateTimeFieldHandling.DateTime:
                        _flags |= NullableFlags.DateTimeField;
                        break;

                    case DateTimeFieldHandling.DateTimeString:
                        _flags |= NullableFlags.DateTimeStringField;
                        break;
                }
            }
        }

        public HistorySub(DateInput date, int? index, DateTimeFieldHandling dateTimeHandling)
        {
            _dateTimeHandling = dateTimeHandling;

            DateInput = date;
            Index = index;
            // A new sub starts out waiting, so the first FetchBar that finds a bar reports a
            // status change.
            Status = BarFindResult.WaitingForData;
        }

        /// <summary>
        /// required to reset the "status"
        /// </summary>
        public void Reset()
        {
            // Keeps DateInput, Index, the date handling and the subscribers, and drops only the
            // record of the found bar. After this, LastBarDate is null, so the next FetchBar
            // notifies as soon as a bar is found.
            _barIndex = null;
            _chunk = null;
            LastBarDate = null;
            Status = BarFindResult.WaitingForData;
        }

        Nullable<Bar> Get<Bar>(Bar t, NullableFlags flag) where Bar : struct
        {
            // Returns the stored value only when its presence bit is set.
            return (_flags & flag) != 0 ? t : default(Nullable<Bar>);
        }

        void Set<Bar>(ref Bar dest, NullableFlags flag, Nullable<Bar> val)
            where Bar: struct
        {
            if (val.HasValue)
            {
                dest = val.Value;
                _flags |= flag;
            }
            else
            {
                // dest keeps its old value; the cleared bit alone marks it as absent, and Get
                // hides it.
                _flags &= ~flag;
            }
        }

        /// <summary>
        /// BarFindResult:
        ///
        /// - WaitingForData if this sub is waiting for a chunk
        /// - Ok if bar was found
        /// - EmptyDate if there's no bar
        /// - OutOfBounds if date was requested with the offset and it is out of bounds
        /// </summary>
        public BarFindResult Status
        {
            get; private set;
        }

        public BarFindResult FetchBar(HistoryStorage<T> storage, out bool shouldNotify)
        {
            shouldNotify = false;

            // The storage resolves the date and optional index to a chunk, a bar position and a
            // status.
            var holder = storage.Get(DateInput, Index);

            // Any status change, for example from WaitingForData to Found, means subscribers must
            // be told.
            shouldNotify = holder.Status != Status;

            if (holder.Status == BarFindResult.Found)
            {
                var chunk = holder.Chunk;
                // A Found status is taken to come with a BarIndex value.
                var bar = chunk[holder.BarIndex.Value];

                // Even when the status stays Found, a different trade date, a different chunk
                // object or a different position counts as a change.
                if (LastBarDate != bar.TradeDate || (_chunk != holder.Chunk || _barIndex != holder.BarIndex))
                {
                    shouldNotify = true;
                }

                LastBarDate = bar.TradeDate;
                _chunk = holder.Chunk;
                _barIndex = holder.BarIndex;
            }

            // When the status is not Found, LastBarDate, _chunk and _barIndex keep their previous
            // values, and GetFieldValue ignores them in that case.
            Status = holder.Status;

            return holder.Status;
        }

        public UpdateValue GetFieldValue(HistoryBarField field)
        {
            if (Status == BarFindResult.Found)
            {
                // A Found status without a remembered position or chunk cannot be read, so it is
                // reported as an error.
                if (!_barIndex.HasValue || _chunk == null)
                    return UpdateValues.Error;

                Object res = null;

                var bar = _chunk[_barIndex.Value];
                res = bar.GetFieldValue(field);

                // Only TradeDate is reshaped, as chosen at construction. DateString and
                // DateTimeString use the standard "d" and "G" formats of the current culture, Date
                // drops the time of day, and DateTime keeps the value as it is.
                if (res != null && field == HistoryBarField.TradeDate)
                {
                    switch (_dateTimeHandling)
                    {
                        case DateTimeFieldHandling.DateTime:
                            res = (DateTime)res;
                            break;

                        case DateTimeFieldHandling.DateString:
                            res = ((DateTime)res).ToString("d");
                            break;

                        case DateTimeFieldHandling.DateTimeString:
                            res = ((DateTime)res).ToString("G");
                            break;

                        case DateTimeFieldHandling.Date:
                            res = ((DateTime)res).Date;
                            break;
                    }
                }

                // A null field value falls through to the Empty result at the end.
                if (res != null)
                    return new UpdateValue(res);
            }
            else
            {
                // Each non-Found status maps to its matching UpdateValues entry, and any other
                // status is an Error.
                if (Status == BarFindResult.OutOfBounds)
                    return UpdateValues.OutOfBounds;

                if (Status == BarFindResult.EmptyDate)
                    return UpdateValues.Empty;

                if (Status == BarFindResult.WaitingForData)
                    return UpdateValues.WaitingForData;

                return UpdateValues.Error;
            }

            return UpdateValues.Empty;
        }

        

        /// <summary>
        /// Pairs a subscriber's request id with the bar field it wants.
        /// </summary>
        struct Subscription
        {
            public readonly RequestID ReqID;
            public readonly HistoryBarField Field;

            public Subscription(RequestID rq, HistoryBarField f)
            {
                ReqID = rq;
                Field = f;
            }
        }

        /// <summary>
        /// Up to this many subscribers are kept in an exact-size array; beyond it a List is used.
        /// </summary>
        const int MaxSubscriptionArrayLength = 4;
        /// <summary>
        /// Holds null, a Subscription[] of 1 to 4 entries, or a List of more than 4. HasSubscribers
        /// relies on an empty set always being null.
        /// </summary>
        IEnumerable<Subscription> _subscriptions;

        public void AddSubscription(RequestID topicID, HistoryBarField field)
        {
            var subscription = new Subscription(topicID, field);

            if (_subscriptions == null)
            {
                _subscriptions = new Subscription[] { subscription };
            }
            else if (_subscriptions is Subscription[])
            {
                var oldSubs = _subscriptions as Subscription[];
                var newCount = oldSubs.Length + 1;
                // With 2 stored, newCount is 3 and a new 3-element array replaces the old one.
                // With 4 stored, newCount is 5 and the entries move into a List. Ids are not
                // checked, so the same id can be added twice.
                if (newCount <= MaxSubscriptionArrayLength)
                {
                    var subs = new Subscription[newCount];
                    Array.Copy(oldSubs, subs, oldSubs.Length);
                    subs[oldSubs.Length] = subscription;
                    _subscriptions = subs;
                }
                else
                {
                    var subs = new List<Subscription>(_subscriptions);
                    subs.Add(subscription);
                    _subscriptions = subs;
                }
            }
            else
            {
                // A List here already holds more than 4 entries, so it just grows.
                var subs = _subscriptions as List<Subscription>;
                subs.Add(new Subscription(topicID, field));
            }
        }

        public void RemoveSubscription(RequestID topicID)
        {
            if (_subscriptions == null)
                return;

            int index = -1;
            int c = 0;
            // Finds the first entry with this id; any later duplicates stay.
            foreach (var sub in _subscriptions)
            {
                if (sub.ReqID == topicID)
                {
                    index = c;
                    break;
                }
                c++;
            }

            if (index == -1)
                return;

            if (_subscriptions is Subscription[])
            {
                var subs = _subscriptions as Subscription[];

                // Removing the last entry sets null rather than an empty array, so HasSubscribers
                // turns false.
                if (subs.Length == 1)
                {
                    _subscriptions = null;
                }
                else
                {
                    // Copies every entry except the one at index into an array one element
                    // shorter.
                    var oldSubs = new Subscription[subs.Length - 1];

                    c = 0;
                    for (int i = 0; i < subs.Length; i++)
                    {
                        if (i != index)
                            oldSubs[c++] = subs[i];
                    }

                    _subscriptions = oldSubs;
                }
            }
            else
            {
                var subs = _subscriptions as List<Subscription>;
                subs.RemoveAt(index);
                // A List of 5 drops to 4 and is turned back into an array, which keeps Lists for
                // more than 4 entries only.
                if (subs.Count <= MaxSubscriptionArrayLength)
                {
                    _subscriptions = subs.ToArray();
                }
            }
        }

        public void Dispose()
        {
            // With subscriptions dropped, HasSubscribers is false and Subscriptions yields
            // nothing.
            _chunk = null;
            _subscriptions = null;
        }

        public bool HasSubscribers
        {
            get { return _subscriptions != null; }
        }

        public IEnumerable<SubscriptionValue> Subscriptions
        {
            get
            {
                // This is a lazy iterator: each value is computed by GetFieldValue when the caller
                // reaches that subscriber, so it reflects the Status and bar at that moment.
                if (_subscriptions != null)
                {
                    foreach (var sub in _subscriptions)
                    {
                        yield return new SubscriptionValue(sub.ReqID, GetFieldValue(sub.Field));
                    }
                }
            }
        }
    }
}
