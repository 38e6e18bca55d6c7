/*
 * Tracks subscriptions to historical bar fields for one symbol's HistoryStorage and pushes changed
 * values to listeners through NewUpdate. Requests that ask for the same date/index share one
 * HistorySub, which resolves its bar via HistoryStorage.Get and turns bar fields into
 * UpdateValues. HistorySubscriptions files date-only requests by date and all others by interned
 * DateAndIndex. It also maps each request ID back to its key and keeps a date index from resolved
 * trade dates to keys. Storage events drive updates: BarChanged notifies the subs filed under that
 * date, and StorageChanged refetches every sub, re-filing and notifying as FetchBar reports. After
 * Dispose, Subscribe returns Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using QuadeRex;

namespace Storm
{
	using OnUpdateDelegate = Action<RequestID, UpdateValue>;
	/// <summary>
	/// One resolved bar position shared by every request with the same date input and index, plus
	/// the list of (request, field) pairs reading from it.
	/// </summary>
	class HistorySub: IDisposable
	{
		/// <summary>
		/// One byte holds a presence bit per nullable field below and three bits for the date-time
		/// handling mode, so the nullable properties cost no Nullable&lt;T&gt; wrappers.
		/// </summary>
		[Flags]
		enum NullableFlags: byte
		{
			Date = 0x1,
			Index = 0x2,
			LastBarDate = 0x4,
			_barIndex = 0x8,
			DateTimeStringField = 0x10,
			DateTimeField = 0x20,
			DateField = 0x40,
		}

		NullableFlags _flags;

		long _date;
		DateInputOption _dateOption;
		int _index;
		long _lastBarDate;
		int _barIndexInternal;

		IHistoryChunk _chunk;

		/// <summary>
		/// Reads a packed nullable: the stored value counts only while its flag bit is set.
		/// </summary>
		Nullable<T> Get<T>(T t, NullableFlags flag)
			where T: struct
		{
			if((_flags & flag) != 0)
				return t;
			else
				return null;
		}

		/// <summary>
		/// Clearing leaves the old value in dest, which is harmless because Get ignores it once the
		/// flag is off.
		/// </summary>
		void Set<T>(ref T dest, NullableFlags flag, Nullable<T> val)
			where T: struct
		{
			if(val.HasValue)
			{
				dest = val.Value;
				_flags |= flag;
			}
			else
				_flags &= ~flag;
		}

		/// <summary>
		/// The date is kept as ticks. For example, 2 Jan 0001 is stored as 864000000000 and rebuilt
		/// with new DateTime(ticks); a null date just clears the Date bit.
		/// </summary>
		public DateInput DateInput
		{
			get
			{
				return new DateInput( Get(_date, NullableFlags.Date).CopyNonNullableToNullable( (x) => new DateTime(x) ),
														_dateOption );
			}
			set
			{
				Set(ref _date, NullableFlags.Date, value.Date.CopyNullableToNullable( (d) => d.Ticks ) );
				_dateOption = value.Option;
			}
		}
		public Nullable<int> Index
		{
			get
			{
				return Get(_index, NullableFlags.Index);
			}
			private set
			{
				Set(ref _index, NullableFlags.Index, value);
			}
		}
		public Nullable<DateTime> LastBarDate
		{
			get
			{
				var val = Get(_lastBarDate, NullableFlags.LastBarDate);
				if(!val.HasValue)
					return null;

				return new DateTime(val.Value);
			}
			private set
			{
				Set(ref _lastBarDate, NullableFlags.LastBarDate, value.CopyNullableToNullable( (d) => d.Ticks ) );
			}
		}

		public Nullable<int> _barIndex
		{
			get
			{
				return Get(_barIndexInternal, NullableFlags._barIndex);
			}
			set
			{
				Set(ref _barIndexInternal, NullableFlags._barIndex, value);
			}
		}

		/// <summary>
		/// Three bits encode four modes. No bit set means DateString, so the setter's DateString
		/// case only clears the bits and adds none.
		/// </summary>
		DateTimeFieldHandling _dateTimeHandling
		{
			get
			{
				if((_flags & NullableFlags.DateTimeField) != 0)
					return DateTimeFieldHandling.DateTime;
				else if((_flags & NullableFlags.DateField) != 0)
					return DateTimeFieldHandling.Date;
				else if((_flags & NullableFlags.DateTimeStringField) != 0)
					return DateTimeFieldHandling.DateTimeString;
				else
					return DateTimeFieldHandling.DateString;
			}
			set
			{
				_flags &= ~(NullableFlags.DateTimeField | NullableFlags.DateField | NullableFlags.DateTimeStringField);
				switch(value)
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

		/// <summary>
		/// The object starts as WaitingForData with no bar; FetchBar must run before GetFieldValue
		/// can return real data.
		/// </summary>
		public HistorySub( DateInput date, Nullable<int> index, DateTimeFieldHandling dateTimeHandling )
		{
			_dateTimeHandling = dateTimeHandling;
			DateInput = date;
			Index = index;
			Status = BarFindResult.WaitingForData;
		}

		/// <summary>
		/// Drops the resolved bar and status so the next FetchBar treats the sub as new; the date
		/// input, index and subscribers are kept.
		/// </summary>
		public void Reset()
		{
			_barIndex = null;
			_chunk = null;
			LastBarDate = null;
			Status = BarFindResult.WaitingForData;
		}

		public BarFindResult Status
		{
			get;
			private set;
		}

		/// <summary>
		/// Notification is needed when the status changes, or on Success when the trade date, chunk
		/// or bar index differs from last time. For example, WaitingForData then Success notifies,
		/// and Success then Success on the same bar does not.
		/// </summary>
		public BarFindResult FetchBar(HistoryStorage storage, out bool shouldNotify)
		{
			shouldNotify = false;
			var found = storage.Get(DateInput, Index);

			shouldNotify = (found.Status != Status);

			if(found.Status == BarFindResult.Success)
			{
				// On Success the storage result is expected to carry a bar index; the bar is read
				// only to capture its trade date.
				var bar = found.Chunk[found.BarIndex.Value];
				if(LastBarDate != bar.TradeDate || _chunk != found.Chunk || _barIndex != found.BarIndex)
					shouldNotify = true;
				LastBarDate = bar.TradeDate;
				_chunk = found.Chunk;
				_barIndex = found.BarIndex;
			}

			Status = found.Status;

			return found.Status;
		}

		/// <summary>
		/// Non-success statuses map to fixed sentinel values, so subscribers see why no data is
		/// available rather than a stale bar.
		/// </summary>
		public UpdateValue GetFieldValue( HistoryBarField field )
		{
			if(Status != BarFindResult.Success)
			{
				if(Status == BarFindResult.OutOfBounds)
					return UpdateValues.OutOfBounds;
				else if(Status == BarFindResult.EmptyDate)
					return UpdateValues.Empty;
				else if(Status == BarFindResult.WaitingForData)
					return UpdateValues.WaitingForData;
				else
					return UpdateValues.Error;
			}

			if(!_barIndex.HasValue || _chunk == null)
				return UpdateValues.Error;

			object val = null;

			var bar = _chunk[_barIndex.Value];

			val = bar.GetFieldValue(field);

			// Only TradeDate is reshaped by the handling mode: a DateTime, a short-date string
			// ("d"), a general date-time string ("G"), or in Date mode the DateTime with its time
			// cut off. The strings use the current culture.
			if(val != null && field == HistoryBarField.TradeDate)
			{
				switch(_dateTimeHandling)
				{
				case DateTimeFieldHandling.DateTime:
					val = (DateTime)val;
					break;
				case DateTimeFieldHandling.DateString:
					val = ((DateTime)val).ToString("d");
					break;
				case DateTimeFieldHandling.DateTimeString:
					val = ((DateTime)val).ToString("G");
					break;
				default:
					val = ((DateTime)val).Date;
					break;
				}
			}

			if(val != null)
				return new UpdateValue(val);
			else
				return UpdateValues.Empty;
		}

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
		/// Up to four subscribers are kept in an exactly sized array; a fifth switches storage to a
		/// List, and removal drops back to an array at four or fewer.
		/// </summary>
		const int MaxSubscriptionArrayLength = 4;
		IEnumerable<Subscription> _subscriptions;

		public void AddSubscription( RequestID topicID, HistoryBarField field )
		{
			var sub = new Subscription(topicID, field);

			if(_subscriptions == null)
				_subscriptions = new[]{sub};
			else
			{
				if(_subscriptions is Subscription[])
				{
					Subscription[] subs = _subscriptions as Subscription[];
					int newLength = subs.Length+1;
					if(newLength <= MaxSubscriptionArrayLength)
					{
						Subscription[] newSubs = new Subscription[newLength];
						Array.Copy(subs, newSubs, subs.Length);
						newSubs[subs.Length] = sub;
						_subscriptions = newSubs;
					}
					else
					{
						// The collection initializer copies the existing four entries and then
						// adds the new one.
						_subscriptions = new List<Subscription>(_subscriptions){sub};
					}
				}
				else
				{
					(_subscriptions as List<Subscription>).Add(new Subscription(topicID, field));
				}
			}
		}

		/// <summary>
		/// Only the first entry with this request ID is removed. When no entry matches, the
		/// collection is left untouched.
		/// </summary>
		public void RemoveSubscription( RequestID topicID )
		{
			if(_subscriptions == null)
				return;

			int index = -1;
			int i = 0;
			foreach(var x in _subscriptions)
			{
				if(x.ReqID == topicID)
				{
					index = i;
					break;
				}
				++i;
			}

			if(index == -1)
				return;

			if(_subscriptions is Subscription[])
			{
				var subs = _subscriptions as Subscription[];
				// Removing the last array entry sets the field to null, which is what
				// HasSubscribers tests.
				if(subs.Length == 1)
					_subscriptions = null;
				else
				{
					var arr = new Subscription[subs.Length-1];
					i = 0;
					for(int y = 0; y < subs.Length; ++y)
					{
						if(y != index)
							arr[i++] = subs[y];
					}
					_subscriptions = arr;
				}
			}
			else
			{
				var subs = _subscriptions as List<Subscription>;
				subs.RemoveAt(index);
				// The List never empties here, since it is converted back to an array at a count
				// of four or fewer.
				if(subs.Count <= MaxSubscriptionArrayLength)
					_subscriptions = subs.ToArray();
			}
		}

		public bool HasSubscribers
		{
			get
			{
				return _subscriptions != null;
			}
		}

		public void Dispose()
		{
			_chunk = null;
			_subscriptions = null;
		}

		/// <summary>
		/// Lazily yields each subscriber's current value, computed with GetFieldValue at
		/// enumeration time, so it reflects the latest FetchBar.
		/// </summary>
		public IEnumerable<SubscriptionValue> Subscriptions
		{
			get
			{
				if(_subscriptions == null)
					yield break;

				foreach(var sub in _subscriptions)
				{
					yield return new SubscriptionValue(sub.ReqID, GetFieldValue(sub.Field));
				}
			}
		}
	}

	class HistorySubscriptions
	{
		/// <summary>
		/// Keyed subs for requests with an index or a non-Date date option; date-only requests live
		/// in _plainSubscriptions keyed by the date alone.
		/// </summary>
		Dictionary<DateAndIndex, HistorySub> _subscriptions = new Dictionary<DateAndIndex, HistorySub>();
		Dictionary<DateTime, HistorySub> _plainSubscriptions = new Dictionary<DateTime, HistorySub>();
		/// <summary>
		/// Resolved trade date to the keys of subs whose bar has that date, used by OnBarChanged to
		/// find who to notify.
		/// </summary>
		Dictionary<DateTime,SmallSet<DateAndIndex>> _dateIndex = new Dictionary<DateTime,SmallSet<DateAndIndex>>();
		/// <summary>
		/// Request ID to its interned key, letting Unsubscribe and ForceRefresh find the sub again.
		/// </summary>
		Dictionary<RequestID, DateAndIndex> _subsData = new Dictionary<RequestID,DateAndIndex>();
		HistoryStorage _storage;
		IDataHandlingFactory _dataFactory;

		internal HistoryStorage Storage { get { return _storage; } }

		public event OnUpdateDelegate NewUpdate;

		internal void OnNewUpdate( RequestID id, UpdateValue val )
		{
			EventHelper.Fire(NewUpdate, id, val);
		}

		public HistorySubscriptions(IDataHandlingFactory dataFactory, SymbolData symbol, MissingBarOptions missingDataOptions, ILogger log)
		{
			_dataFactory = dataFactory;
			_storage = dataFactory.MakeStorage(symbol, missingDataOptions, log);
			_storage.BarChanged += OnBarChanged;
			_storage.StorageChanged += OnStorageChanged;
		}

		public void Dispose()
		{
			if(_storage != null)
			{
				_storage.BarChanged -= OnBarChanged;
				_storage.StorageChanged -= OnStorageChanged;
				_storage.Dispose();
				_storage = null;
			}
			_subscriptions = null;
			_plainSubscriptions = null;
		}

		public bool Disposed { get { return _storage == null; } }

		public bool HasSubscribers { get { return _subscriptions.Values.Concat(_plainSubscriptions.Values).Any( t => t.HasSubscribers ); } }

		/// <summary>
		/// A new sub is fetched once on creation and filed in the date index if it resolved a bar.
		/// The caller gets the current value directly, so the notify flag from this first fetch is
		/// unused.
		/// </summary>
		public UpdateValue Subscribe( RequestID topicID, HistoryBarField field, DateInput dateTime, Nullable<int> index )
		{
			if(_storage == null)
				return UpdateValues.Error;

			var sub = (HistorySub)null;
			var intern = new DateAndIndex(dateTime, index).Intern();
			bool shouldNotify = false;
			if(dateTime.Option == DateInputOption.Date && !index.HasValue)
			{
				if(!_plainSubscriptions.TryGetValue(dateTime.Date.Value, out sub))
				{
					sub = new HistorySub(dateTime, index, _dataFactory.DateTimeFieldHandling);
					_plainSubscriptions.Add( dateTime.Date.Value, sub );
					sub.FetchBar(_storage, out shouldNotify);
					if(sub.LastBarDate.HasValue)
						AddToDateIndex(sub.LastBarDate.Value, intern);
				}
			}
			else
			{
				if(!_subscriptions.TryGetValue(intern, out sub))
				{
					sub = new HistorySub( dateTime, index, _dataFactory.DateTimeFieldHandling );
					_subscriptions.Add( intern, sub );
					sub.FetchBar(_storage, out shouldNotify);
					if(sub.LastBarDate.HasValue)
						AddToDateIndex(sub.LastBarDate.Value, intern);
				}
			}

			sub.AddSubscription(topicID, field);
			// Dictionary.Add throws if this request ID is already registered.
			_subsData.Add( topicID, intern );
			return sub.GetFieldValue(field);
		}

		/// <summary>
		/// A null date carries no bar to match, so nothing is notified. Otherwise every subscriber
		/// of every sub filed under that trade date gets its freshly computed value.
		/// </summary>
		void OnBarChanged( DateTime? date )
		{
			if(!date.HasValue)
				return;

			SmallSet<DateAndIndex> subs;
			if(_dateIndex.TryGetValue(date.Value, out subs))
			{
				foreach(var sub in subs)
				{
					if(!sub.Index.HasValue && sub.DateInput.Option == DateInputOption.Date)
					{
						HistorySub plain;
						if( _plainSubscriptions.TryGetValue( sub.DateInput.Date.Value, out plain ) )
						{
							foreach(var val in plain.Subscriptions)
							{
								OnNewUpdate(val.ID, val.Value);
							}
						}
					}
					else
					{
						HistorySub rg;
						if( _subscriptions.TryGetValue( sub, out rg ))
						{
							foreach(var val in rg.Subscriptions)
							{
								OnNewUpdate(val.ID, val.Value);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The set is written back to the dictionary so that a newly created set is registered
		/// under the date.
		/// </summary>
		void AddToDateIndex( DateTime date, DateAndIndex sub )
		{
			SmallSet<DateAndIndex> subs;
			if( !_dateIndex.TryGetValue( date, out subs ) )
				subs = new SmallSet<DateAndIndex>();
			subs.Add(sub);
			_dateIndex[date] = subs;
		}

		/// <summary>
		/// The date entry is removed once its last key goes, so lookups for that date find nothing.
		/// </summary>
		void RemoveFromDateIndex( DateTime date, DateAndIndex sub )
		{
			SmallSet<DateAndIndex> subs;
			if(_dateIndex.TryGetValue( date, out subs ))
			{
				subs.Remove(sub);
				if(subs.Count == 0)
					_dateIndex.Remove(date);
				else
					_dateIndex[date] = subs;
			}
		}

		/// <summary>
		/// On Reset every sub loses its bar and the date index is emptied. The recheck then
		/// refetches all subs, and because their earlier dates are now null, each resolved sub is
		/// filed again.
		/// </summary>
		void OnStorageChanged( StorageChangeEventArgs args )
		{
			if(args.ChangeType == StorageChangeType.Reset)
			{
				foreach(var sub in _subscriptions.Values)
					sub.Reset();
				foreach(var sub in _plainSubscriptions.Values)
					sub.Reset();
				_dateIndex.Clear();
			}

			RecheckSubscriptions(args.ChangeType == StorageChangeType.SizeChangedInitialUpdate);
		}

		void RecheckSubscriptions( bool initialUpdate )
		{
			if(_storage == null)
				return;

			foreach(var sub in _subscriptions.Values.Concat(_plainSubscriptions.Values))
			{
				bool needNotify = false;
				// The date index is only rekeyed when the resolved trade date moves; notification
				// follows FetchBar (a new status, chunk or bar).
				var before = sub.LastBarDate;
				// FetchBar updates LastBarDate, so the date must be read before and after to see
				// whether the sub moved in the date index.
				sub.FetchBar(_storage, out needNotify);
				var after = sub.LastBarDate;
				if(before != after)
				{
					var intern = new DateAndIndex(sub.DateInput, sub.Index).Intern();
					if(before.HasValue)
						RemoveFromDateIndex(before.Value, intern);
					if(after.HasValue)
						AddToDateIndex(after.Value, intern);
				}
				if(needNotify)
				{
					foreach(var val in sub.Subscriptions)
					{
						var save = val;
						// During the initial size update each value is re-wrapped with
						// ReturnCode.InitialUpdate so listeners can tell it apart from a live
						// change.
						if(initialUpdate)
							OnNewUpdate( save.ID, new UpdateValue(save.Value.Value, ReturnCode.InitialUpdate) );
						else
							OnNewUpdate( save.ID, save.Value );
					}
				}
			}
		}

		/// <summary>
		/// Returns false for an unknown ID. Otherwise it removes the request, and when its sub has
		/// no subscribers left, removes the sub from its dictionary and the date index and disposes
		/// it.
		/// </summary>
		public bool Unsubscribe( RequestID topicID )
		{
			DateAndIndex val;
			if(_subsData.TryGetValue( topicID, out val ))
			{
				HistorySub sub = null;
				if(val.DateInput.Option == DateInputOption.Date && !val.Index.HasValue)
				{
					if(_plainSubscriptions.TryGetValue(val.DateInput.Date.Value, out sub))
					{
						sub.RemoveSubscription(topicID);
						if(!sub.HasSubscribers)
						{
							_plainSubscriptions.Remove(val.DateInput.Date.Value);
							if(sub.LastBarDate.HasValue)
								RemoveFromDateIndex(sub.LastBarDate.Value, val);
							sub.Dispose();
						}
					}
				}
				else
				{
					if(_subscriptions.TryGetValue(val, out sub))
					{
						sub.RemoveSubscription(topicID);
						if(!sub.HasSubscribers)
						{
							_subscriptions.Remove(val);
							if(sub.LastBarDate.HasValue)
								RemoveFromDateIndex(sub.LastBarDate.Value, val);
							sub.Dispose();
						}
					}
				}
				_subsData.Remove(topicID);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Re-sends the values of every request sharing this ID's sub, not only this one. The keyed
		/// dictionary is tried first, then the plain one by date.
		/// </summary>
		public void ForceRefresh( RequestID id )
		{
			DateAndIndex val;
			if(_subsData.TryGetValue( id, out val ))
			{
				HistorySub sub = null;
				if(!_subscriptions.TryGetValue(val, out sub))
				{
					if(val.DateInput.Option == DateInputOption.Date)
						_plainSubscriptions.TryGetValue(val.DateInput.Date.Value, out sub);
				}
				if(sub != null)
				{
					foreach(var subval in sub.Subscriptions)
					{
						OnNewUpdate(subval.ID, subval.Value);
					}
				}
			}
		}

		internal bool HasSubscriptionForRequestID(RequestID requestID)
		{
			return _subsData.ContainsKey(requestID);
		}
	}
}
