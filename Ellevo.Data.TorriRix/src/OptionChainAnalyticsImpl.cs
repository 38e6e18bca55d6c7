/*
 * Keeps a live option chain: it subscribes to a server query of option analytics rows for one
 * underlier, optionally narrowed by option group and pricing parameters, and pairs each call row
 * and put row that share an ATM index into one chain row. Change events from the query result go
 * through QueryResultListChanged into a sorted list keyed by ATM index. A second map records, for
 * each source position, which ATM index and side that row filled, so a deletion knows which side
 * to clear. Each chain-level change is raised as both a ListChanged and a CollectionChanged event,
 * and the query's download status and error are exposed as Status and ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	internal class OptionChainAnalyticsImpl : OptionChainAnalytics, OptionChainAnalyticsResult, INotifyCollectionChanged, NotifyListChanged, IList<OptionChainAnalyticsRow>, WithSynchronizationStatus, INotifyPropertyChanged, IDisposable
	{
		public OptionChainAnalyticsImpl(AsyncServerConnection connection, OptionGroupKey optionGroupKey, int? atmCount, OptionChainAnalyticsParameters parameters)
		{
			_connection = connection;
			_underlier = optionGroupKey.Underlier;
			_expirationDate = optionGroupKey.ExpirationDate;
			// Without an expiration date, both the key and the display name stay null, so
			// Subscribe adds no option-group filter.
			_optionGroupKey = _expirationDate.HasValue ? _expirationDate.Value.ToString("yyyyMMdd") : null;
			_optionGroupName = _expirationDate.HasValue ? _expirationDate.Value.ToShortDateString() : null;

			{
				// A group name from OptionGroupInfo replaces only the date-based display name; the
				// group key stays the formatted date.
				var optionGroupInfo = optionGroupKey as OptionGroupInfo;
				if (optionGroupInfo?.GroupName != null){
					_optionGroupName = optionGroupInfo.GroupName;
				}
			}

			Parameters = parameters;
			_atmCount = atmCount;
			// Subscribe must run last because it reads Parameters and _atmCount, which are
			// assigned just above.
			Subscribe();
		}

		public object Cookie { get; set; }

		private void Subscribe()
		{
			// The underlier filter is always applied. Each AddConditionIfNotNull or
			// AddConditionIfHasValue adds its equality test only when the value is present, so an
			// unset parameter leaves that field unconstrained.
			var query = QueryGenerators
				.AdviseOptionAnalytics(_connection)
				.Where(row => row.Underlier == _underlier)
				.AddConditionIfNotNull(_optionGroupKey, (row, value) => row.OptionsGroup == value)
				.AddConditionIfNotNull(Parameters.OptionModel, (row, value) => row.OptionModel == value)
				.AddConditionIfHasValue(Parameters.Volatility, (row, value) => row.Volatility == value)
				.AddConditionIfHasValue(Parameters.InterestRate, (row, value) => row.InterestRate == value)
				.AddConditionIfHasValue(_atmCount, (row, value) => row.StrikeCount == value)
				.AddConditionIfHasValue(OptionAnalyticsHelpers.Translate(Parameters.UnderlierPriceSelection), (row, value) => row.UnderlierPriceSelection == value)
				.AddConditionIfHasValue(OptionAnalyticsHelpers.Translate(Parameters.ContractPriceSelection), (row, value) => row.ContractPriceSelection == value)
				.AddConditionIfHasValue(Parameters.YearDayCount, (row, value) => row.YearDayCount == value);

			// Rows are ordered by ATM index, then by call/put, and the ordering key reads both
			// values with .Value. Assigning through the QueryResult setter attaches the list and
			// property handlers.
			QueryResult = query.OrderBy(row => new RowKey { AtmIndex = row.AtmIndex.Value, CallPut = (CallPut)row.CallPut.Value })
				.Select(row => new Row
				{
					PriceSymbol = row.PriceSymbol,
					AtmIndex = row.AtmIndex,
					CallPut = (CallPut?)row.CallPut,
					Strike = row.Strike,
					Delta = row.Delta,
					Gamma = row.Gamma,
					Rho = row.Rho,
					Theta = row.Theta,
					Vega = row.Vega,
					ImpVol = row.ImpVol,
					TheoVal = row.TheoVal,

					Last = row.Last,
					Bid = row.Bid,
					Ask = row.Ask,
					Settle = row.Close,
					Close = row.HistoricClose,
					MostRecent = row.MostRecentValue,
					Volume = row.Volume,
					OpenInterest = row.OpenInterest,

					MrvPriceBaseCode = PriceFormatCode.Get(row.MostRecentValue),
					ClosePriceBaseCode = PriceFormatCode.Get(row.Close),
					LastPriceBaseCode = PriceFormatCode.Get(row.Last),
				});
		}

		/// <summary>
		/// Assigning null through the setter also detaches both event handlers from the old result.
		/// </summary>
		private void Unsubscribe()
		{
			if (QueryResult != null)
			{
				QueryResult.Dispose();
				QueryResult = null;
			}
		}

		/// <summary>
		/// The order of steps keeps map keys equal to source positions. On add, entries at or after
		/// the new position move up before the new row is recorded. On delete, the row is handled
		/// while its key still matches, and only later entries then move down. Example: with
		/// entries 0, 1 and 2, deleting 1 removes entry 1 and rekeys 2 as 1.
		/// </summary>
		private void QueryResultListChanged(object sender, ListChangedEventArgs e)
		{
			switch (e.ListChangedType)
			{
				case ListChangedType.ItemAdded: ShiftSourceIndexes(e.NewIndex, 1); OnCollectionItemAddedOrChanged(e.NewIndex); break;
				case ListChangedType.ItemChanged: OnCollectionItemAddedOrChanged(e.NewIndex); break;
				case ListChangedType.ItemDeleted: OnCollectionItemDeleted(e.NewIndex); ShiftSourceIndexes(e.NewIndex + 1, -1); break;
				case ListChangedType.ItemMoved: throw new NotImplementedException();
				case ListChangedType.Reset: OnCollectionReset(); break;
			}
		}

		/// <summary>
		/// Builds a new dictionary instead of rekeying in place, so a moved key cannot overwrite
		/// one not yet visited. Example: fromIndex 3, delta +1 turns keys 3 and 4 into 4 and 5 and
		/// leaves keys 0 to 2 unchanged.
		/// </summary>
		private void ShiftSourceIndexes(int fromIndex, int delta)
		{
			var shifted = new Dictionary<int, Tuple<int, bool>>();
			foreach (var pair in _sourceIndexMap)
				shifted[pair.Key >= fromIndex ? pair.Key + delta : pair.Key] = pair.Value;
			_sourceIndexMap = shifted;
		}

		/// <summary>
		/// Item1 is the ATM index and Item2 is true for a call. Only that side of the chain row is
		/// cleared. The row leaves the collection only when the other side is already empty.
		/// </summary>
		private void OnCollectionItemDeleted(int sourceIndex)
		{
			Tuple<int, bool> indexInfo;
			if (_sourceIndexMap.TryGetValue(sourceIndex, out indexInfo))
			{
				OptionChainAnalyticsRowImpl row;
				if (_resultCollection.TryGetValue(indexInfo.Item1, out row))
				{
					var shouldRemove = false;
					if (indexInfo.Item2)
					{
						row.CallSide = null;
						shouldRemove = row.PutSide == null;
					}
					else
					{
						row.PutSide = null;
						shouldRemove = row.CallSide == null;
					}

					if (shouldRemove)
					{
						// The position is read before Remove, because afterwards the key is gone
						// and the events need the old position.
						var index = _resultCollection.IndexOfKey(indexInfo.Item1);
						_resultCollection.Remove(indexInfo.Item1);
						RaiseListChanged(ListChangeType.ItemDeleted, index);
						RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, row, index));
					}
				}
				_sourceIndexMap.Remove(sourceIndex);
			}
		}

		/// <summary>
		/// Records the source position, then either fills one side of the existing chain row or
		/// creates a new row. Filling an existing row raises no list or collection event; only its
		/// side and, if it differs, its strike are updated.
		/// </summary>
		private void OnCollectionItemAddedOrChanged(int sourceIndex)
		{
			var sourceRow = QueryResult[sourceIndex];
			_sourceIndexMap[sourceIndex] = Tuple.Create(sourceRow.AtmIndex.Value, sourceRow.CallPut == CallPut.Call);

			OptionChainAnalyticsRowImpl destinationRow;
			if (_resultCollection.TryGetValue(sourceRow.AtmIndex.Value, out destinationRow))
			{
				if (sourceRow.CallPut == CallPut.Call)
				{
					destinationRow.CallSide = sourceRow;
				}
				else
				{
					destinationRow.PutSide = sourceRow;
				}
				if (destinationRow.Strike != sourceRow.Strike.Value)
					destinationRow.Strike = sourceRow.Strike.Value;
			}
			else
			{
				var newRow = sourceRow.CallPut == CallPut.Call
					? new OptionChainAnalyticsRowImpl { AtmIndex = sourceRow.AtmIndex.Value, Strike = sourceRow.Strike.Value, CallSide = sourceRow }
					: new OptionChainAnalyticsRowImpl { AtmIndex = sourceRow.AtmIndex.Value, Strike = sourceRow.Strike.Value, PutSide = sourceRow };
				_resultCollection.Add(sourceRow.AtmIndex.Value, newRow);
				var index = _resultCollection.IndexOfKey(sourceRow.AtmIndex.Value);
				RaiseListChanged(ListChangeType.ItemAdded, index);
				RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newRow, index));
			}
		}

		/// <summary>
		/// Rebuilds both maps from the whole query result through AddRow, which fills rows like
		/// OnCollectionItemAddedOrChanged but raises no per-row events. One reset notification
		/// follows.
		/// </summary>
		private void OnCollectionReset()
		{
			_sourceIndexMap.Clear();
			_resultCollection.Clear();
			for (int i = 0; i < QueryResult.Count; i++)
			{
				AddRow(i);
			}
			RaiseListChanged(ListChangeType.Reset, -1);
			RaiseCollectionReset();
		}

		private void AddRow(int sourceIndex)
		{
			var sourceRow = QueryResult[sourceIndex];
			_sourceIndexMap[sourceIndex] = Tuple.Create(sourceRow.AtmIndex.Value, sourceRow.CallPut == CallPut.Call);

			OptionChainAnalyticsRowImpl destinationRow;
			if (_resultCollection.TryGetValue(sourceRow.AtmIndex.Value, out destinationRow))
			{
				if (sourceRow.CallPut == CallPut.Call)
				{
					destinationRow.CallSide = sourceRow;
				}
				else
				{
					destinationRow.PutSide = sourceRow;
				}
				if (destinationRow.Strike != sourceRow.Strike.Value)
					destinationRow.Strike = sourceRow.Strike.Value;
			}
			else
			{
				var newRow = sourceRow.CallPut == CallPut.Call
					? new OptionChainAnalyticsRowImpl { AtmIndex = sourceRow.AtmIndex.Value, Strike = sourceRow.Strike.Value, CallSide = sourceRow }
					: new OptionChainAnalyticsRowImpl { AtmIndex = sourceRow.AtmIndex.Value, Strike = sourceRow.Strike.Value, PutSide = sourceRow };
				_resultCollection.Add(sourceRow.AtmIndex.Value, newRow);
			}
		}

		/// <summary>
		/// Replacing the result detaches the handlers from the old instance and disposes it before
		/// attaching to the new one. Assigning the same instance does nothing.
		/// </summary>
		private LiveCollectionQueryResult<KnownFields, RowKey, Row> QueryResult
		{
			get { return _queryResult; }
			set
			{
				if (value != _queryResult)
				{
					if (_queryResult != null)
					{
						_queryResult.ListChanged -= QueryResultListChanged;
						_queryResult.PropertyChanged -= OnQueryResultPropertyChanged;
						_queryResult.Dispose();
					}
					_queryResult = value;
					if (_queryResult != null)
					{
						_queryResult.ListChanged += QueryResultListChanged;
						_queryResult.PropertyChanged += OnQueryResultPropertyChanged;
					}
				}
			}
		}

		/// <summary>
		/// Renames two query properties to this type's names: DownloadStatus becomes Status and
		/// ErrorDescription becomes ErrorMessage. Any other property change is forwarded with the
		/// query's own event args. Nothing is raised when no handler is attached.
		/// </summary>
		private void OnQueryResultPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null)
			{
				if (e.PropertyName == "DownloadStatus")
				{
					RaisePropertyChanged("Status");
				}
				else if (e.PropertyName == "ErrorDescription")
				{
					RaisePropertyChanged("ErrorMessage");
				}
				else
				{
					PropertyChanged(this, e);
				}
			}
		}

		public int? AtmCount { get { return _atmCount; } }
		public DateTime? ExpirationDate { get { return _expirationDate; } }
		public string OptionGroupKey { get { return _optionGroupKey; } }
		public string OptionGroupName { get { return _optionGroupName; } }

		public OptionChainAnalyticsParameters Parameters { get; set; }

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		private void RaiseCollectionReset()
		{
			RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		private void RaiseCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			if (CollectionChanged != null)
				CollectionChanged(this, args);
		}

		public SynchronizationStatus Status
		{
			get
			{
				if (QueryResult == null)
					return SynchronizationStatus.Unsubscribed;
				return ToSynchronizationStatus(QueryResult.DownloadStatus);
			}
		}

		/// <summary>
		/// Queued and Downloading both map to Synchronizing, Complete to Stable and Live to
		/// Synchronized. Any other value throws.
		/// </summary>
		private SynchronizationStatus ToSynchronizationStatus(DownloadStatus downloadStatus)
		{
			switch (downloadStatus)
			{
				case DownloadStatus.Queued: return SynchronizationStatus.Synchronizing;
				case DownloadStatus.Downloading: return SynchronizationStatus.Synchronizing;
				case DownloadStatus.Complete: return SynchronizationStatus.Stable;
				case DownloadStatus.Live: return SynchronizationStatus.Synchronized;
				case DownloadStatus.Unsubscribed: return SynchronizationStatus.Unsubscribed;
				case DownloadStatus.Error: return SynchronizationStatus.Error;
			}
			throw new NotImplementedException();
		}

		/// <summary>
		/// Returns null when there is no subscription or the query reports no error.
		/// </summary>
		public string ErrorMessage { get { return QueryResult != null ? QueryResult.ErrorDescription?.ToString() : null; } }

		private void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		#region IDisposable

		public void Dispose()
		{
			Unsubscribe();
		}

		#endregion

		#region IList<OptionChainAnalyticsRow>

		/// <summary>
		/// The value search uses reference equality on the sorted values. A row of another
		/// implementation type is looked up as null.
		/// </summary>
		public int IndexOf(OptionChainAnalyticsRow item)
		{
			return _resultCollection.IndexOfValue(item as OptionChainAnalyticsRowImpl);
		}

		public void Insert(int index, OptionChainAnalyticsRow item)
		{
			throw new NotImplementedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Positions follow ascending ATM index, because SortedList keeps its keys in order. The
		/// setter throws, as do all other mutators.
		/// </summary>
		public OptionChainAnalyticsRow this[int index]
		{
			get { return _resultCollection.Values[index]; }
			set { throw new NotImplementedException(); }
		}

		public void Add(OptionChainAnalyticsRow item)
		{
			throw new NotImplementedException();
		}

		public void Clear()
		{
			throw new NotImplementedException();
		}

		public bool Contains(OptionChainAnalyticsRow item)
		{
			return _resultCollection.Values.Contains(item as OptionChainAnalyticsRowImpl);
		}

		/// <summary>
		/// Writes the chain rows in ATM order starting at arrayIndex. The array indexer throws if
		/// there is too little room.
		/// </summary>
		public void CopyTo(OptionChainAnalyticsRow[] array, int arrayIndex)
		{
			int i = arrayIndex;
			foreach (var item in _resultCollection.Values)
				array[i++] = item;
		}

		public int Count
		{
			get { return _resultCollection.Count; }
		}

		/// <summary>
		/// Reports read-only because Insert, RemoveAt, Add, Clear, Remove and the indexer setter
		/// all throw.
		/// </summary>
		public bool IsReadOnly
		{
			get { return true; }
		}

		public bool Remove(OptionChainAnalyticsRow item)
		{
			throw new NotImplementedException();
		}

		public IEnumerator<OptionChainAnalyticsRow> GetEnumerator()
		{
			return _resultCollection.Values.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		#region NotifyListChanged

		/// <summary>
		/// The index passed is the row's position in the sorted result, or -1 for a reset.
		/// </summary>
		private void RaiseListChanged(ListChangeType type, int index)
		{
			if (ListChanged != null)
				ListChanged(this, type, index);
		}

		#endregion

		public event Action<NotifyListChanged, ListChangeType, int> ListChanged;

		private LiveCollectionQueryResult<KnownFields, RowKey, Row> _queryResult;
		private AsyncServerConnection _connection;
		private readonly string _underlier;
		private readonly DateTime? _expirationDate;
		private readonly string _optionGroupKey;
		private readonly string _optionGroupName;
		private readonly int? _atmCount;
		/// <summary>
		/// One chain row per ATM index, holding the call side and the put side.
		/// </summary>
		private SortedList<int, OptionChainAnalyticsRowImpl> _resultCollection = new SortedList<int, OptionChainAnalyticsRowImpl>();
		/// <summary>
		/// Keyed by position in QueryResult. The value is the ATM index that row filled and true if
		/// it is a call.
		/// </summary>
		private Dictionary<int, Tuple<int, bool>> _sourceIndexMap = new Dictionary<int, Tuple<int, bool>>();
	}
}
