/*
 * Tracks history subscriptions for symbols and the requests made against them, and passes their
 * updates to NewUpdate rounded to each request's precision. Subscribe groups requests by symbol
 * and missing-bar option into one HistorySubscriptions, whose storage is shared through
 * reference-counted entries in _storageMap. SubscribeToCombinedDates builds one CombinedDates per
 * symbol list over those groups' storages, subscribing each group under the combined ID.
 * Unsubscribe and ReleaseCombinedSubscription tear down groups and storages once nothing
 * subscribes. The Probe methods give text diagnostics over the live groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using Ellevo.Data;

namespace Storm
{
	internal class HistorySubscriptionManager<T> : IDisposable, ICanBeProbed where T : struct, IStandardDailyBar, WithFieldValue
	{
		private ILogger _log;
		private IDataHandlingFactory<T> _dataFactory;

		/// <summary>
		/// Key of a subscription group; the hash XORs the symbol hash, or 0 for a null symbol, with
		/// the option's hash.
		/// </summary>
		private class SymbolAndFillData
		{
			public SymbolData Symbol { get; private set; }
			public MissingBarOptions MissingBarOptions { get; private set; }

			public SymbolAndFillData(SymbolData symbol, MissingBarOptions options)
			{
				Symbol = symbol;
				MissingBarOptions = options;
			}

			public override bool Equals(object obj)
			{
				if (obj is SymbolAndFillData)
				{
					var other = obj as SymbolAndFillData;

					return (Symbol.Equals(other.Symbol)
						&& MissingBarOptions == other.MissingBarOptions);
				}

				return false;
			}

			public override int GetHashCode()
			{
				return (Symbol != null ? Symbol.GetHashCode() : 0) ^ (MissingBarOptions.GetHashCode());
			}
		}

		/// <summary>
		/// Used only by _storageMap, so keys that match under EqualsNoField and have the same
		/// option share one storage.
		/// </summary>
		private class SymbolAndFillDataComparerNoField : IEqualityComparer<SymbolAndFillData>
		{
			public bool Equals(SymbolAndFillData x, SymbolAndFillData y)
			{
				return x.Symbol.EqualsNoField(y.Symbol)
					   && x.MissingBarOptions == y.MissingBarOptions;
			}

			public int GetHashCode(SymbolAndFillData obj)
			{
				return (obj.Symbol != null ? obj.Symbol.GetHashCodeNoField() : 0) ^ (obj.MissingBarOptions.GetHashCode());
			}
		}

		/// <summary>
		/// One subscription group per symbol and option; groups made by SubscribeToCombinedDates
		/// also live here.
		/// </summary>
		private Dictionary<SymbolAndFillData, HistorySubscriptions<T>> _historySubscriptionsMap
		= new Dictionary<SymbolAndFillData, HistorySubscriptions<T>>();

		/// <summary>
		/// Lets Unsubscribe and ForceRefresh find the group a request belongs to.
		/// </summary>
		private Dictionary<RequestID, SymbolAndFillData> _subs
			= new Dictionary<RequestID, SymbolAndFillData>();
		private Dictionary<RequestID, Ellevo.Data.SymbolPrecision> _precisions
			= new Dictionary<RequestID, SymbolPrecision>();

		private class CombinedDatesSubsData<BarType> where BarType : struct, IStandardDailyBar
		{
			public CombinedDates<BarType> CombinedDates;
			public SymbolDataList SymbolDataList;
		}
		/// <summary>
		/// Per combined request, the CombinedDates it uses and the list key it was stored under, so
		/// the list entry can be removed when the last request leaves.
		/// </summary>
		private Dictionary<RequestID, CombinedDatesSubsData<T>> _combinedDatesRequests = new Dictionary<RequestID, CombinedDatesSubsData<T>>();
		private Dictionary<SymbolDataList, CombinedDates<T>> _combinedDates = new Dictionary<SymbolDataList, CombinedDates<T>>();

		// Storage
		private class HistoryStorageReference
		{
			public HistoryStorage<T> HistoryStorage { get; set; }
			public int ReferenceCount { get; set; }

			public void IncrementCount()
			{
				ReferenceCount += 1;
			}
		}
		/// <summary>
		/// ReferenceCount counts the subscription groups in _historySubscriptionsMap built on this
		/// storage; at 0 the storage is disposed and removed.
		/// </summary>
		private Dictionary<SymbolAndFillData, HistoryStorageReference> _storageMap
			= new Dictionary<SymbolAndFillData, HistoryStorageReference>(new SymbolAndFillDataComparerNoField());

		public event Action<RequestID, UpdateValue> NewUpdate;

		public HistorySubscriptionManager(IDataHandlingFactory<T> dataFactory, ILogger log)
		{
			_log = log;
			_dataFactory = dataFactory;
		}

		private void Log(string line)
		{
			if(_log != null)
			_log.Log(line);
		}

		/// <summary>
		/// The field name has spaces removed and is lowercased before the alias lookup, so "Close
		/// Price" is looked up as "closeprice"; an unknown field returns UpdateValues.Error before
		/// any group is created.
		/// </summary>
		public UpdateValue Subscribe(RequestID topicID, SymbolData symbol, string field, BarDate barDate)
		{
			if (!_precisions.ContainsKey(topicID))
			{
				// Only the first precision seen for a request ID is kept.
				_precisions[topicID] = symbol.Conversions.Precision;
			}

			HistoryBarField historyField;
			if (!(HistoryBar.Aliases.TryGetValue(field.Replace(" ", "").ToLowerInvariant(), out historyField)))
			{
				Log(String.Format("ERROR: Undefined field {0} for symbol {1} id {2}",
					field, symbol.Symbol, topicID));
				return UpdateValues.Error;
			}

			HistorySubscriptions<T> hist;

			var symbolNoField = new SymbolAndFillData(symbol, barDate.MissingDaysOptions);

			UpdateValue retValue;

			if (!_historySubscriptionsMap.TryGetValue(symbolNoField, out hist))
			{
				HistoryStorageReference historyReference;
				// A storage is made only when no entry matches under the no-field comparer;
				// otherwise the existing one is reused and its count raised.
				if (!_storageMap.TryGetValue(symbolNoField, out historyReference))
				{
					var storage = _dataFactory.MakeStorage(symbol, barDate.MissingDaysOptions, _log);
					historyReference = new HistoryStorageReference
					{
						HistoryStorage = storage,
						ReferenceCount = 0
					};
					_storageMap.Add(symbolNoField, historyReference);
				}

				hist = new HistorySubscriptions<T>(_dataFactory, historyReference.HistoryStorage);
				historyReference.ReferenceCount += 1;


				_historySubscriptionsMap.Add(symbolNoField, hist);

				hist.NewUpdate += OnNewUpdate;
			}

			retValue = hist.Subscribe(topicID, historyField, barDate.Date, barDate.Index);


			// Re-subscribing an ID moves it to the latest key.
			_subs[topicID] = symbolNoField;

			retValue = FormatPrecision(topicID, retValue);

			return retValue;
		}

		/// <summary>
		/// Rounds only Ok or InitialUpdate values that are doubles and whose request has a stored
		/// precision; the result holds a decimal. For example, with a precision that casts to 2,
		/// 2.345 becomes 2.35 because midpoints round away from zero.
		/// </summary>
		private UpdateValue FormatPrecision(RequestID requestId, UpdateValue updateValue)
		{
			if (updateValue.RetCode == ReturnCode.Ok || updateValue.RetCode == ReturnCode.InitialUpdate)
			{
				
				if (updateValue.Value is double)
				{
					var val = (double)updateValue.Value;
					SymbolPrecision precision;
					if (_precisions.TryGetValue(requestId, out precision))
					{
						var i = (int)precision;
						return new UpdateValue(Math.Round((decimal)val, i, MidpointRounding.AwayFromZero), updateValue.RetCode);
					}
				}
			}
			return updateValue;
		}

		/// <summary>
		/// The precision is dropped first. A request found in _subs counts as unsubscribed even if
		/// its group reports otherwise, so only IDs that are not in _subs, or whose group is gone,
		/// fall through to the combined-date path.
		/// </summary>
		public bool Unsubscribe(RequestID topicID)
		{
			if (_precisions.ContainsKey(topicID))
			{
				_precisions.Remove(topicID);
			}

			bool unsubscribed = false;

			SymbolAndFillData symbolNoField;
			if (_subs.TryGetValue(topicID, out symbolNoField))
			{
				HistorySubscriptions<T> historySubscriptions;
				if (_historySubscriptionsMap.TryGetValue(symbolNoField, out historySubscriptions))
				{
					unsubscribed = historySubscriptions.Unsubscribe(topicID);
					if (unsubscribed && !historySubscriptions.HasSubscribers)
					{
						// Last subscriber left: the group is disposed, and its storage is disposed
						// only when no other group still references it.
						Log(String.Format("Unsubscribing from symbol " + symbolNoField.Symbol.Symbol));
						historySubscriptions.Dispose();
						_historySubscriptionsMap.Remove(symbolNoField);

						var reference = _storageMap[symbolNoField];
						reference.ReferenceCount -= 1;
						if (reference.ReferenceCount <= 0)
						{
							reference.HistoryStorage.Dispose();
							_storageMap.Remove(symbolNoField);
						}
					}

					unsubscribed = true;
				}
				_subs.Remove(topicID);
			}

			if (!unsubscribed)
			{
				unsubscribed = UnsubscribeFromCombinedDates(topicID);
			}

			return unsubscribed;
		}

		/// <summary>
		/// The handler is copied to a local so it cannot become null between the check and the
		/// call; rounding is done only when someone listens.
		/// </summary>
		private void OnNewUpdate(RequestID id, UpdateValue val)
		{
			var newUpdate = NewUpdate;
			if (newUpdate != null)
			{
				val = FormatPrecision(id, val);
				newUpdate(id, val);
			}
		}

		/// <summary>
		/// Combined dates are unhooked before disposal so they raise no more updates into this
		/// manager.
		/// </summary>
		public void Dispose()
		{
			if (_historySubscriptionsMap != null)
			{
				foreach (var sub in _historySubscriptionsMap.Values)
				{
					sub.Dispose();
				}
				_historySubscriptionsMap = null;
			}

			if (_combinedDates != null)
			{
				foreach (var sub in _combinedDates.Values)
				{
					sub.NewUpdate -= OnNewUpdate;
					sub.Dispose();
				}
				_combinedDates.Clear();
			}

			if (_storageMap != null)
			{
				foreach (var reference in _storageMap.Values)
				{
					reference.HistoryStorage.Dispose();
				}
				_storageMap.Clear();
			}
		}

		/// <summary>
		/// IDs in _subs go to their symbol group; any other ID is tried as a combined-date request,
		/// and unknown IDs are ignored.
		/// </summary>
		public void ForceRefresh(IEnumerable<RequestID> topicIDs)
		{
			foreach (var id in topicIDs)
			{
				SymbolAndFillData dataForId;
				if (_subs.TryGetValue(id, out dataForId))
				{
					HistorySubscriptions<T> hist;
					if (_historySubscriptionsMap.TryGetValue(dataForId, out hist))
					{
						hist.ForceRefresh(id);
					}
				}
				else
				{
					CombinedDatesSubsData<T> combinedDatesData;
					if (_combinedDatesRequests.TryGetValue(id, out combinedDatesData))
					{
						combinedDatesData.CombinedDates.ForceRefresh(id);
					}
				}
			}
		}

		/// <summary>
		/// One CombinedDates is shared per symbol list. A symbol whose serialized form matches an
		/// existing key reuses that group whatever its fill option; otherwise a FillPrevious group
		/// with its own storage is created, and no _storageMap entry is made for it.
		/// </summary>
		public UpdateValue SubscribeToCombinedDates(RequestID requestID, IEnumerable<SymbolData> symbolsList, DateInput date, int index)
		{
			CombinedDates<T> combinedDates;
			var listIdentifier = new SymbolDataList(symbolsList);
			if (!_combinedDates.TryGetValue(listIdentifier, out combinedDates))
			{
				var subscriptionsList = new List<HistorySubscriptions<T>>();
				foreach (var symbol in symbolsList)
				{
					var symbolData = FindSymbolDataFromString(symbol.SerializeIntoString());
					HistorySubscriptions<T> histSubs;
					if (symbolData == null)
					{
						symbolData = new SymbolAndFillData(symbol, MissingBarOptions.FillPrevious); //hack
						histSubs = new HistorySubscriptions<T>(_dataFactory, symbol, MissingBarOptions.FillPrevious, _log);
						histSubs.NewUpdate += OnNewUpdate;
						_historySubscriptionsMap.Add(symbolData, histSubs);
					}
					else
					{
						histSubs = _historySubscriptionsMap[symbolData];
					}
					subscriptionsList.Add(histSubs);
				}

				combinedDates = _dataFactory.MakeCombinedDates(subscriptionsList.Select(s => s.Storage));

				foreach (var histSubs in subscriptionsList)
				{
					// Each group is subscribed under the combined ID to the Close field so its
					// storage keeps being fed while the combined dates exist.
					if (!histSubs.HasSubscriptionForRequestID(combinedDates.ID))
					{
						histSubs.Subscribe(combinedDates.ID, HistoryBarField.Close, date, index);
					}
				}

				combinedDates.NewUpdate += OnNewUpdate;
				_combinedDates.Add(listIdentifier, combinedDates);
			}

			// A request ID is recorded only the first time; a repeated ID keeps its first
			// CombinedDates entry.
			if (!_combinedDatesRequests.ContainsKey(requestID))
			{
				_combinedDatesRequests.Add(requestID, new CombinedDatesSubsData<T>
				{
					CombinedDates = combinedDates,
					SymbolDataList = listIdentifier
				});
			}
			return combinedDates.Subscribe(requestID, date, index);
		}

		/// <summary>
		/// When the last request leaves, the combined dates are disposed and its per-symbol
		/// subscriptions are released.
		/// </summary>
		protected bool UnsubscribeFromCombinedDates(RequestID topicID)
		{
			bool res = false;

			CombinedDatesSubsData<T> req;
			if (_combinedDatesRequests.TryGetValue(topicID, out req))
			{
				if (req.CombinedDates.Unsubscribe(topicID))
				{
					res = true;
					_combinedDatesRequests.Remove(topicID);
					if (!req.CombinedDates.HasSubscribers)
					{
						req.CombinedDates.NewUpdate -= OnNewUpdate;
						req.CombinedDates.Dispose();
						_combinedDates.Remove(req.SymbolDataList);
						ReleaseCombinedSubscription(req.CombinedDates.ID);
					}
				}
			}

			return res;
		}

		private void ReleaseCombinedSubscription(RequestID combinedID)
		{
			// Iterates a snapshot because entries are removed inside the loop; a group is kept
			// unless it held the combined ID and has no subscribers left.
			foreach (var pair in _historySubscriptionsMap.ToList())
			{
				var hist = pair.Value;
				if (!hist.Unsubscribe(combinedID) || hist.HasSubscribers)
					continue;
				var storage = hist.Storage;
				hist.Dispose();
				_historySubscriptionsMap.Remove(pair.Key);
				HistoryStorageReference reference;
				// If the storage came from a shared _storageMap entry, it is released through the
				// count; otherwise the group owned it and it is disposed directly.
				if (_storageMap.TryGetValue(pair.Key, out reference) && reference.HistoryStorage == storage)
				{
					reference.ReferenceCount -= 1;
					if (reference.ReferenceCount <= 0)
					{
						reference.HistoryStorage.Dispose();
						_storageMap.Remove(pair.Key);
					}
				}
				else
				{
					storage.Dispose();
				}
			}
		}

	/// <summary>
	/// Empty hook that subclasses may override.
	/// </summary>
	public virtual void Register()
		{
		}


		/// <summary>
		/// Splits on single spaces and reads the third token: "list" lists all symbols, anything
		/// else is probed as a symbol, and fewer than three tokens gives a fixed line.
		/// </summary>
		public virtual IEnumerable<string> Probe(string param)
		{
			string[] paramsArray = param.Split(" ".ToCharArray());
			if (paramsArray.Length >= 3)
			{
				var symbol = paramsArray[2];
				switch (symbol)
				{
					case "list":
						return ListAllSymbols();
					default:
						return ProbeForSymbol(symbol, param);
				}
			}
			return new[] { "this is where history is made" };
		}

		/// <summary>
		/// Linear scan returning the first key whose serialized symbol matches, ignoring the fill
		/// option; null if none matches.
		/// </summary>
		private SymbolAndFillData FindSymbolDataFromString(string symbolstring)
		{
			foreach (var h in _historySubscriptionsMap.Keys)
			{
				if (h.Symbol.SerializeIntoString() == symbolstring)
				{
					return h;
				}
			}
			return null;
		}


		/// <summary>
		/// For each group, "dumpall" in the parameter string is replaced by "&lt;serialized
		/// symbol&gt; chunks dump" and passed to that group's storage probe.
		/// </summary>
		protected IEnumerable<string> DumpAll(string symbol, string paramstring)
		{
			var temp = new List<string>();

			foreach (var k in _historySubscriptionsMap.Keys)
			{
				var repstr = paramstring.Replace("dumpall", k.Symbol.SerializeIntoString() + " chunks dump");
				HistorySubscriptions<T> hist;
				if (_historySubscriptionsMap.TryGetValue(k, out hist))
				{
					temp.AddRange(hist.Storage.Probe(repstr));
				}
				else
				{
					temp.Add("no history for " + symbol);
				}
			}
			return temp;
		}

		/// <summary>
		/// The full parameter string, not only the symbol, goes to the storage probe.
		/// </summary>
		protected IEnumerable<string> ProbeForSymbol(string symbol, string paramstring)
		{
			if (symbol == "dumpall")
			{
				return DumpAll(symbol, paramstring);
			}
			var sref = FindSymbolDataFromString(symbol.Trim());
			if (sref != null)
			{
				HistorySubscriptions<T> hist;
				if (_historySubscriptionsMap.TryGetValue(sref, out hist))
				{
					return hist.Storage.Probe(paramstring);
				}
				return new[] { "no history for: " + symbol };
			}
			return new[] { "no data for " + symbol };
		}

		/// <summary>
		/// Lines look like "(0) &lt;serialized symbol&gt;     &lt;n&gt; chunks", numbered from 0 in
		/// dictionary order.
		/// </summary>
		protected IEnumerable<string> ListAllSymbols()
		{
			var temp = new List<string>();
			int i=0;
			foreach (var fill in _historySubscriptionsMap.Keys)
			{
				var str = string.Format("({0}) {1}     {2} chunks",i++, fill.Symbol.SerializeIntoString(), _historySubscriptionsMap[fill].Storage.Chunks.Count);
				temp.Add(str);
			}
			return temp;
		}


		/// <summary>
		/// Fixed name under which this manager is probed.
		/// </summary>
		public string ProbeName
		{
			get { return "historysubmanager"; }
		}
	}
}
