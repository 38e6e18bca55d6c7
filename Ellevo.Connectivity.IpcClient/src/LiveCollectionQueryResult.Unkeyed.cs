using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Collections.Specialized;
using QuadeRex;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using System.Threading;
using QuadeRex.Authentication;
using System.Text;

namespace Ellevo.Connectivity.IpcClient
{
	/// <summary>
	/// This class implements a live IPC-based query that performs processing in a background thread.
	/// </summary>
	[DebuggerDisplay("{ToDebugString()}")]
	public class LiveCollectionQueryResult<T, R> : AsyncServerConnectionListener, ILiveCollectionQueryResult<R>
	{
		internal LiveCollectionQueryResult(IAsyncServerConnection connection,
										    string serviceName,
											string adviseRequest, string unadviseRequest,
											string condition,
											Expression<Func<T, R>> selector,
											int? maxItems, string fieldsOverride,
											LiveQueryUpdateStrategy updateStrategy,
											string dateTimeFieldKey = null,
											bool ensureUniqueDateKeys = false)
		{
			_connection = connection ?? throw new ArgumentNullException("connection");
			_serviceName = serviceName;
			_adviseRequest = adviseRequest;
			_unadviseRequest = unadviseRequest;
			_fieldsOverride = fieldsOverride;
			_conditionString = condition ?? string.Empty;
			_selector = selector;
			_results = new List<R>();
			_maxItems = maxItems;
			_updateStrategy = updateStrategy;

			try
			{
				var usedFields = QueryUtilities.GetUsedFields(selector);

				_fieldsString = _fieldsOverride ?? QueryUtilities.CreateFieldsQueryString(usedFields);
				_selectorFunc = selector.CompileCached();
				_selectorDeserializer = TableDataDeserializer.CreateRowDeserializer(selector, usedFields);
				var fieldToPropertyMap = TableDataDeserializer.MapFieldsToProperties(selector);
				_selectorUpdater = TableDataDeserializer.CreateRowUpdater<R>
					(
						from item in usedFields.Select((fld, index) =>
							fieldToPropertyMap[fld].Select(member => new KeyValuePair<MemberInfo, int>(member, index)))
						from member in item
						select member
					);

				if (dateTimeFieldKey != null)
				{
					_dateFieldIndex = usedFields.IndexOf(dateTimeFieldKey);
					_shouldResolveDates = ensureUniqueDateKeys;
				}

				_context = SynchronizationContext.Current;
				_connection.AddListener(this, _context);
			}
			catch (QueryException ex)
			{
				_status = DownloadStatus.Error;
				_errorDescription = new QueryErrorMessage(ex.Message);
			}
		}

		internal LiveCollectionQueryResult(IAsyncServerConnection connection,
										    string serviceName,
											string adviseRequest, string unadviseRequest,
											string condition,
											RowDeserializerType<R> selectorDeserializer,
											RowUpdaterType<R> selectorUpdater,
											IList<string> fields,
											int? maxItems, string fieldsOverride,
											LiveQueryUpdateStrategy updateStrategy,
											string dateTimeFieldKey = null,
											bool ensureUniqueDateKeys = false)
		{
			_connection = connection ?? throw new ArgumentNullException("connection");
			_serviceName = serviceName;
			_adviseRequest = adviseRequest;
			_unadviseRequest = unadviseRequest;
			_fieldsOverride = fieldsOverride;
			_conditionString = condition ?? string.Empty;
			_selectorDeserializer = selectorDeserializer;
			_selectorUpdater = selectorUpdater;
			_results = new List<R>();
			_maxItems = maxItems;
			_updateStrategy = updateStrategy;

			try
			{
				_fieldsString = _fieldsOverride ?? QueryUtilities.CreateFieldsQueryString(fields);

				if (dateTimeFieldKey != null)
				{
					_dateFieldIndex = fields.IndexOf(dateTimeFieldKey);
					_shouldResolveDates = ensureUniqueDateKeys;
				}

				_context = SynchronizationContext.Current;
				_connection.AddListener(this, _context);
			}
			catch (QueryException ex)
			{
				_status = DownloadStatus.Error;
				_errorDescription = new QueryErrorMessage(ex.Message);
			}
		}

		void AsyncServerConnectionListener.OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
		{
			Execute(() =>
			{
				_connectionInstance = connectionInstance;
				SendRequest();
			});
		}

		private void SendRequest()
		{
			_nonsensicalMessageReceived = false;
			_nextMessageIsInitial = true;
			_currentConnectionInstanceStreamId = IdGenerator.Generate();
			_connectionInstance.Send(_currentConnectionInstanceStreamId, _serviceName, _adviseRequest, _fieldsString, _conditionString, OnMessage, null);

			DownloadStatus = DownloadStatus.Synchronizing;
		}

		void AsyncServerConnectionListener.OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
		{
		}

		void AsyncServerConnectionListener.OnDisconnected(ReconnectReason reason)
		{
			Execute(() =>
			{
				_connectionInstance = null;
				DownloadStatus = DownloadStatus.Waiting;
			});
		}

		private void Execute(Action action)
		{
			if (_processingInitialUpdate)
			{
				_unprocessedActions.Add(action);
				return;
			}
			action();
		}

		private void OnMessage(in ResponseMessage msg)
		{
			if (_processingInitialUpdate)
			{
				var captureMsg = msg;
				_unprocessedActions.Add(() => OnMessageImpl(in captureMsg));
			}
			else
				OnMessageImpl(in msg);
		}

		private void OnMessageImpl(in ResponseMessage msg)
		{
			// Abort if the result set is disposed.
			if (IsDisposed || _nonsensicalMessageReceived)
				return;
			var isInitial = _nextMessageIsInitial;

			if (TraceSwitches.DecodedResponses.TraceInfo)
			{
				TraceHelpers.TraceDecodedResponse
					(
						msg,
						$"Received {(isInitial ? "response" : "update")} for stream {msg.StreamId}: " +
						$"{_serviceName}/{_adviseRequest}/{_fieldsString}/{_conditionString}"
					);
			}

			if (msg.StreamId != _currentConnectionInstanceStreamId)
			{
				Trace.TraceError($"Stray response message in {nameof(LiveCollectionQueryResult<T, R>)}: expected {_currentConnectionInstanceStreamId} but got {msg.StreamId}");
				return;
			}
			_nextMessageIsInitial = false;

			// We abort the results if the update is incorrectly parsed.
			if (msg.ResponseCode.IsInternalParsingError)
			{
				Trace.TraceWarning($"Disconnecting stream {msg.StreamId} due to update parsing error ({_serviceName}/{_adviseRequest}/{_fieldsString}/{_conditionString})");

				// Disconnect from server to avoid getting more updates for this subscription.
				Disconnect();
				UpdateStatus(DownloadStatus.Error, ErrorMessageHelper.FromResponse(msg));
				return;
			}

			// Start the subscription again when the server terminates it without an error.
			if (!isInitial && msg.ResponseCode.IsStreamTermination && !msg.ResponseCode.IsError && _connectionInstance != null)
			{
				SendRequest();
				ServerDisconnected?.Invoke(this);
				return;
			}

			try
			{
				if (isInitial)
					OnInitialMessage(msg);
				else
					OnUpdateMessage(msg);
			}
			catch (Exception ex)
			{
				OnException(ex);
			}
		}

		private List<R> ProcessInitialUpdate(Object obj)
		{
			ResponseMessage msg = (ResponseMessage)obj;

			List<R> results = new List<R>();
			var items = DeserializeMessage(msg);
			foreach (var item in items)
			{
				results.Add(item);
			}

			if (_maxItems != null)
			{
				var toRemove = results.Count - Math.Abs(_maxItems.Value);
				if (toRemove > 0)
				{
					results.RemoveRange(_maxItems.Value > 0 ? 0 : results.Count - toRemove, toRemove);
				}
			}
			return results;
		}

		private void OnInitialMessage(ResponseMessage msg)
		{
			// Clear the previous result data.
			_results.Clear();
			_lastDateTimeSet = false;

			if (msg.ResponseCode.IsError)
			{
				ErrorDescription = ErrorMessageHelper.FromResponse(msg);
				DownloadStatus = DownloadStatus.Error;
				FireReset();
				return;
			}
			_processingInitialUpdate = true;
			{

				var task = Task.Factory.StartNew(ProcessInitialUpdate, msg); // Background thread
				task.ContinueWith(result =>
				{
					// Post to synchronization context.
					_context.SafePost(state =>
					{
						if (IsDisposed)
							return; // Abort if disposed.

						using (new SuppressChangeEventsToken(this))
						{
							try
							{
								_results = result.Result;
								ErrorDescription = null;
								DownloadStatus = DownloadStatus.OK;
							}
							catch (AggregateException ae)
							{
								ae.Handle(ex =>
								{
									OnException(ex);
									return true;
								});
							}
							finally
							{
								// Server termination means the cached data has more columns and client
								// needs to re-do the query to get a subscription for that data.
								if (msg.ResponseCode.IsStreamTermination && _connectionInstance != null)
									SendRequest();
							}

							_processingInitialUpdate = false;
							var actions = _unprocessedActions;
							_unprocessedActions = new List<Action>();

							foreach (var action in actions)
							{
								Execute(action);
							}
						}
					}, null);
				});
			}
		}

		private void OnUpdateMessage(ResponseMessage msg)
		{
			void RaiseCollectionEvents(NotifyCollectionChangedAction collectionAction, ListChangedType listChangedType, Object changedItem, int index)
			{
				RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(collectionAction, changedItem, index));
				RaiseListChanged(new ListChangedEventArgs(listChangedType, index));
				RaisePropertyChanged(new PropertyChangedEventArgs("Count"));
			}
			if (msg.ResponseCode.IsError)
			{
				ErrorDescription = ErrorMessageHelper.FromResponse(msg);
				DownloadStatus = DownloadStatus.Error;
				return;
			}

			if (_updateStrategy == LiveQueryUpdateStrategy.KeyFrame)
			{
				if (_results.Count > 0)    // Have we received the snapshot yet?
				{
					var newRows = ExtractRows(msg.AsBinary()).ToList();
					using (var enumerator = newRows.GetEnumerator())
					{
						if (!enumerator.MoveNext())
							return; // New "records" is empty, nothing to do.

						// Calculate number of rows to insert and remove from {this._results) for MaxItems approach.
						int toAdd = 0;
						int replaceIndex = 0;
						if (_maxItems != null)
						{
							var maxItemsIntVal = _maxItems.Value;
							var maxItems = Math.Abs(maxItemsIntVal);

							var newCount = newRows.Count();
							var toRemove1 = newCount - maxItems;
							if (toRemove1 > 0)
							{
								newCount = maxItems;
								do
								{
									// We move the enumerator forward so that the "first" item is actually the "last" item here.
									enumerator.MoveNext();
									toRemove1--;
								} while (toRemove1 > 0);
							}

							toAdd = _results.Count +    // Current list
									newCount -          // New list
									maxItems;           // Max limit

							if (toAdd > 0)
							{
								replaceIndex = (maxItemsIntVal > 0) ? 0 : (maxItems - newCount);
							}
						}

						var firstNew = enumerator.Current;
						if (!enumerator.MoveNext())
						{
							// A single new row arrived.
							if (toAdd == 1)
							{
								// If an action is still required, then replace the item.
								// (If the last item and its update counterpart are identical, replacement is not necessary)
								var oldItem = _results[replaceIndex];
								if (replaceIndex == _results.Count - 1)
								{
									// Can be replaced in-place.
									_results[replaceIndex] = firstNew;
									RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, firstNew, oldItem, replaceIndex));
									RaiseListChanged(new ListChangedEventArgs(ListChangedType.ItemChanged, replaceIndex));
									return;
								}
								_results.RemoveAt(replaceIndex);

								RaiseCollectionEvents(NotifyCollectionChangedAction.Remove, ListChangedType.ItemDeleted, oldItem, replaceIndex);
							}

							_results.Add(firstNew);

							RaiseCollectionEvents(NotifyCollectionChangedAction.Add, ListChangedType.ItemAdded, firstNew, _results.Count - 1);
							return;
						}

						// We have more results than a single row; We need to recreate the collection:

						if (toAdd > 0)
						{
							_results.RemoveRange(replaceIndex, Math.Min(toAdd, _results.Count - replaceIndex));
						}

						do
						{
							_results.Add(enumerator.Current);
						} while (enumerator.MoveNext());

						FireReset();
					}
				}
			}
			else
			{
				List<R> results = new List<R>();

				var rows = DeserializeMessage(msg);
				foreach (var item in rows)
				{
					results.Add(item);
				}
				if (_maxItems != null)
				{
					var toRemove = results.Count - Math.Abs(_maxItems.Value);
					if (toRemove > 0)
					{
						results.RemoveRange(_maxItems.Value > 0 ? 0 : results.Count - toRemove, toRemove);
					}
				}

				_results.Clear();
				_results.AddRange(results);
				FireReset();
			}
		}

		private IEnumerable<R> ExtractRows(BinaryPayload payload)
		{
			var rawValues = new FieldValue[payload.Columns];

			FieldValue ProcessFieldValue(ref FieldValue value, int index)
			{
				if (value.IsEmpty)
					return value;
				value = TransformDates(value, index);
				return value;
			}

			if (_dateFieldIndex >= 0)
			{
				// There's a DateTime field, and we need to preprocess and transform dates.
				// Therefore, we output an arbitrary number of items for each input row (depending on the number of included date/time instances and their values)

				for (int row = 0; row < payload.Rows; row++)
				{
					Array.Copy(payload.Data, row * rawValues.Length, rawValues, 0, rawValues.Length);

					bool hasAnyData = true;

					for (int i = 0; i < payload.Columns; i++)
						hasAnyData &= ProcessFieldValue(ref rawValues[i], i).IsEmpty;

					bool hasMore = !hasAnyData;
					int index = 0;

					while (hasMore)
					{
						hasMore = false;
						bool hasMoreDates = false;

						if (rawValues[_dateFieldIndex].ToDateTime(index, ref hasMoreDates) == null)
						{
							if (!hasMoreDates)
								break;
						}
						else
						{
							var r = _selectorDeserializer(rawValues, index, ref hasMore);
							if (TraceSwitches.DecodedResponses.TraceInfo)
								Trace.TraceInformation("Val = " + QuadeRex.Diagnostics.DebuggingHelper.ToStructuralString(r, ", "));
							yield return r;
						}
						index++;
					}
				}
			}
			else
			{
				// This is equal to the above, but without spurious DateTime processing.
				// It's provided as a computing optimization.
				for (int row = 0; row < payload.Rows; row++)
				{
					// Load values for one row.
					Array.Copy(payload.Data, row * rawValues.Length, rawValues, 0, rawValues.Length);

					bool hasAnyData = true;

					for (int i = 0; i < payload.Columns; i++)
						hasAnyData &= ProcessFieldValue(ref rawValues[i], i).IsEmpty;

					bool hasMore = !hasAnyData;
					int index = 0;

					while (hasMore)
					{
						hasMore = false;
						var r = _selectorDeserializer(rawValues, index, ref hasMore);
						if (TraceSwitches.DecodedResponses.TraceInfo)
							Trace.TraceInformation("Val = " + QuadeRex.Diagnostics.DebuggingHelper.ToStructuralString(r, ", "));
						yield return r;
						index++;
					}
				}
			}
		}

		private void FireReset()
		{
			if (_suppressDepthCounter > 0)
				return;

			RaiseCollectionChanged(null);
			RaisePropertyChanged(new PropertyChangedEventArgs("Count"));
			RaiseListChanged(null);
		}

		private void OnException(Exception ex)
		{
			_nonsensicalMessageReceived = true;
			ErrorDescription = new InternalErrorMessage(ex);
			DownloadStatus = DownloadStatus.Error;
			_results.Clear();
			_lastDateTimeSet = false;
			FireReset();
		}

		private R SingleSelectorDeserializer(FieldValue[] values)
		{
			bool hasMoreValues = false; // Throwaway for the deserializer to set.
			return _selectorDeserializer(values, 0, ref hasMoreValues);
		}

		private IEnumerable<R> DeserializeMessage(ResponseMessage message)
		{
			var payload = message.AsBinary();
			var values = new FieldValue[payload.Columns];

			for (int row = 0; row < payload.Rows; row++) // foreach record
			{
				bool hasAnyData = true;
				Array.Copy(payload.Data, row * values.Length, values, 0, values.Length); // Copy all fields

				for (int i = 0; i < values.Length; i++) // foreach field
				{
					var value = TransformDates(values[i], i);
					values[i] = value;
					hasAnyData &= value.IsEmpty;
				}

				if (!hasAnyData)
				{
					int index = 0;
					bool hasMoreValues;
					do
					{
						hasMoreValues = false; // Throwaway for the deserializer to set.
						var r = _selectorDeserializer(values, index, ref hasMoreValues);
						if (TraceSwitches.DecodedResponses.TraceInfo)
							Trace.TraceInformation("Val = " + QuadeRex.Diagnostics.DebuggingHelper.ToStructuralString(r, ", "));
						yield return r;
						index++;
					}
					while (hasMoreValues);
				}
			}
		}

		private FieldValue TransformDates(FieldValue value, int index)
		{
			if (_shouldResolveDates && index == _dateFieldIndex)
			{
				if (value.Type == FieldType.DateTimeArray)
				{
					var dateArray = value.ToDateTimeArray();
					var newDateArray = dateArray.Select(dt => TransformDate(dt)).ToArray();
					return FieldValue.FromArray(newDateArray);
				}
				else if (value.Type == FieldType.DateTime)
				{
					var dateOpt = value.ToDateTime();
					if (dateOpt.HasValue)
					{
						var dt = TransformDate(dateOpt.Value);
						return new FieldValue(dt);
					}
				}
			}
			return value;
		}

		private DateTime TransformDate(DateTime dt)
		{
			if (!_lastDateTimeSet)
			{
				_lastDateTimeSet = true;
				_lastDateTime = dt;
				return dt;
			}
			else if (dt <= _lastDateTime)
			{
				_lastDateTime = _lastDateTime.AddTicks(1);
				return _lastDateTime;
			}
			else
			{
				_lastDateTime = dt;
				return dt;
			}
		}

		/// <summary>
		/// Returns the status of the query in its lifetime.
		/// </summary>
		public DownloadStatus DownloadStatus
		{
			get { return _status; }
			private set
			{
				if (value != this._status)
				{
					_status = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ILiveCollectionQueryResult<R>.DownloadStatus)));
				}
			}
		}

		/// <summary>
		/// Describes the error that occurred during the query, or 'null' if no error occurred.
		/// </summary>
		public ErrorMessage ErrorDescription
		{
			get { return _errorDescription; }
			private set
			{
				if (value != _errorDescription)
				{
					_errorDescription = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ILiveCollectionQueryResult<R>.ErrorDescription)));
				}
			}
		}

		private void UpdateStatus(DownloadStatus status, ErrorMessage errorDescription = null)
		{
			bool changedStatus = _status != status;
			bool changedDescription = _errorDescription != errorDescription;
			_status = status;
			_errorDescription = errorDescription;

			if (changedStatus || (status == DownloadStatus.Error && changedDescription))
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ILiveCollectionQueryResult<R>.DownloadStatus)));

			if (changedDescription)
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ILiveCollectionQueryResult<R>.ErrorDescription)));
		}

		/// <summary>
		/// Gets the item at the specified index.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public R this[int index] { get { return _results[index]; } set { throw new NotSupportedException(); } }

		/// <summary>
		/// Returns the number of items in the collection.
		/// </summary>
		public int Count { get { return _results.Count; } }

		/// <summary>
		/// Gets the enumerator on the collection.
		/// </summary>
		/// <returns></returns>
		public IEnumerator<R> GetEnumerator()
		{
			return _results.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>Searches for the specified object and returns the zero-based index of the first occurrence within the entire query instance.</summary>
		/// <param name="item">The object to search for in the query instance.</param>
		/// <returns>The zero-based index of the first occurrence within the entire query instance.</returns>
		public int IndexOf(R item)
		{
			return _results.IndexOf(item);
		}

		/// <summary>Occurs when an item is added, removed, changed, moved, or the entire query instance is refreshed.</summary>
		public event NotifyCollectionChangedEventHandler CollectionChanged;
		protected internal void RaiseCollectionChanged(NotifyCollectionChangedEventArgs args = null)
		{
			if (_suppressDepthCounter == 0)
				this.CollectionChanged?.Invoke(this, args ?? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>Occurs when a property value changes.</summary>
		public event PropertyChangedEventHandler PropertyChanged;
		protected internal void RaisePropertyChanged(PropertyChangedEventArgs args = null)
		{
			if (_suppressDepthCounter == 0)
				this.PropertyChanged?.Invoke(this, args ?? new PropertyChangedEventArgs(null));
		}

		/// <summary>Adds an item to the query instance.</summary>
		/// <param name="item">The object to add to the query instance.</param>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		void ICollection<R>.Add(R item)
		{
			throw new NotSupportedException();
		}

		/// <summary>Removes all items from the query instance.</summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		void ICollection<R>.Clear()
		{
			throw new NotSupportedException();
		}
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		void IList.Clear()
		{
			throw new NotSupportedException();
		}

		/// <summary>Determines whether the query instance contains a specific value.</summary>
		/// <param name="item">The object to locate in the query instance.</param>
		/// <returns><c>true</c> if item is found in the query instance; otherwise, <c>false</c>.</returns>
		public bool Contains(R item)
		{
			return _results.Contains(item);
		}

		/// <summary>Copies the elements of the query instance to an <see cref="T:System.Array" />, starting at a particular <see cref="T:System.Array" /> index.</summary>
		/// <param name="array">The one-dimensional <see cref="T:System.Array" /> that is the destination of the elements copied from the instance. The <see cref="T:System.Array" /> must have zero-based indexing.</param>
		/// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
		public void CopyTo(R[] array, int arrayIndex)
		{
			_results.CopyTo(array, arrayIndex);
		}

		/// <summary>Gets a value indicating whether the query instance is read-only. Always true.</summary>
		/// <returns><c>true</c>.</returns>
		public bool IsReadOnly { get { return true; } }

		/// <summary>Removes the first occurrence of a specific object from the query instance.</summary>
		/// <param name="item">The object to remove from the query instance.</param>
		/// <returns><c>true</c> if item was successfully removed from the query instance; otherwise, <c>false</c>.</returns>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		bool ICollection<R>.Remove(R item)
		{
			throw new NotSupportedException();
		}

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		void IList<R>.Insert(int index, R item)
		{
			throw new NotSupportedException();
		}

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		void IList<R>.RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		void IList.RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		protected bool IsDisposed => Interlocked.CompareExchange(ref _disposeState, 0, 0) == Disposed;

		/// <summary>
		/// Override this method to perform additional operations that should occur when the object is disposed.
		/// </summary>
		protected virtual void OnDisposed(bool disposing)
		{
			this.PropertyChanged = null;
			this.CollectionChanged = null;
			this.ListChanged = null;

			Disconnect();
		}

		protected virtual void Dispose(bool disposing)
		{
			if (Interlocked.CompareExchange(ref _disposeState, Disposed, NotDisposed) == NotDisposed)
			{
				this.OnDisposed(disposing);
			}
		}

		/// <summary>
		/// <see cref="IDisposable.Dispose"/>
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Disconnect()
		{
			_connection.RemoveListener(this);
			_connectionInstance?.SendUnadvise(_currentConnectionInstanceStreamId, _serviceName, _unadviseRequest, _fieldsString, _conditionString);
			_connectionInstance = null;
		}

		void IBindingList.AddIndex(PropertyDescriptor property)
		{
			throw new NotSupportedException();
		}
		object IBindingList.AddNew()
		{
			throw new NotSupportedException();
		}

		bool IBindingList.AllowEdit => false;
		bool IBindingList.AllowNew => false;
		bool IBindingList.AllowRemove => false;
		void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction)
		{
			throw new NotSupportedException();
		}
		int IBindingList.Find(PropertyDescriptor property, object key)
		{
			throw new NotSupportedException();
		}

		bool IBindingList.IsSorted => false;

		/// <summary>Occurs when the list changes or an item in the list changes.</summary>
		public event ListChangedEventHandler ListChanged;
		public event ServerDisconnectedEventHandler ServerDisconnected;

		protected internal void RaiseListChanged(ListChangedEventArgs args = null)
		{
			if (_suppressDepthCounter == 0)
				ListChanged?.Invoke(this, args ?? new ListChangedEventArgs(ListChangedType.Reset, -1));
		}
		void IBindingList.RemoveIndex(PropertyDescriptor property) { throw new NotSupportedException(); }
		void IBindingList.RemoveSort() { throw new NotSupportedException(); }
		ListSortDirection IBindingList.SortDirection => ListSortDirection.Ascending;
		PropertyDescriptor IBindingList.SortProperty => null;
		bool IBindingList.SupportsChangeNotification => true;
		bool IBindingList.SupportsSearching => false;
		bool IBindingList.SupportsSorting => false;

		int IList.Add(object value)
		{
			throw new NotSupportedException();
		}

		bool IList.Contains(object value)
		{
			return value is R && Contains((R)value);
		}

		int IList.IndexOf(object value)
		{
			if (!(value is R))
				return -1;

			return IndexOf((R)value);
		}

		void IList.Insert(int index, object value)
		{
			throw new NotSupportedException();
		}

		bool IList.IsFixedSize => false;
		void IList.Remove(object value)
		{
			throw new NotSupportedException();
		}

		object IList.this[int index]
		{
			get { return this[index]; }
			set { throw new NotSupportedException(); }
		}

		void ICollection.CopyTo(Array array, int index)
		{
			((ICollection)_results).CopyTo(array, index);
		}

		bool ICollection.IsSynchronized => false;
		Object ICollection.SyncRoot => this;

		private string ToDebugString()
		{
			return new StringBuilder(nameof(LiveCollectionQueryResult<T, R>))
				.Append(": ")
				.Append("ID=").Append(_currentConnectionInstanceStreamId).Append(' ')
				.Append(_serviceName).Append('/').Append(_adviseRequest)
				.Append("; Fields: ").Append(_fieldsString)
				.Append("; Conditions: ").Append(_conditionString)
				.ToString();
		}


		protected internal struct SuppressChangeEventsToken : IDisposable
		{
			private readonly LiveCollectionQueryResult<T, R> _query;

			public SuppressChangeEventsToken(LiveCollectionQueryResult<T, R> query)
			{
				this._query = query;
				this._query.IncSuppressDepth();
			}

			public void Dispose()
			{
				this._query.DecSuppressDepth();
			}
		}
		private void IncSuppressDepth()
		{
			_suppressDepthCounter++;
		}

		private void DecSuppressDepth()
		{
			if (_suppressDepthCounter == 0)
				throw new InvalidOperationException("Decrementing event-suppression counter below zero.");

			_suppressDepthCounter--;

			if (_suppressDepthCounter == 0)
			{
				if (this.PropertyChanged is var handler && handler!=null)
				{
					handler(this, new PropertyChangedEventArgs(nameof(ILiveCollectionQueryResult<R>.ErrorDescription)));
					handler(this, new PropertyChangedEventArgs(nameof(ILiveCollectionQueryResult<R>.DownloadStatus)));
				}
				FireReset();
			}
		}


		private readonly IAsyncServerConnection _connection;

		private readonly string _serviceName;
		private readonly string _adviseRequest;
		private readonly String _unadviseRequest;
		private readonly String _fieldsOverride;
		private readonly Expression<Func<T, R>> _selector;
		private readonly Func<T, R> _selectorFunc;
		private AsyncServerConnectionInstance _connectionInstance;
		private int _currentConnectionInstanceStreamId = -1;

		private readonly string _conditionString;
		private readonly String _fieldsString;

		// This if for the consumer which is assumed to be UI (e.g. Watchlist):
		private List<R> _results;

		// Whether the next message is the initial response of a subscription.
		private bool _nextMessageIsInitial;

		private readonly RowDeserializerType<R> _selectorDeserializer;
		private readonly RowUpdaterType<R> _selectorUpdater;
		private bool _nonsensicalMessageReceived;

		private readonly bool _shouldResolveDates;
		private readonly int _dateFieldIndex = -1;
		private DateTime _lastDateTime = DateTime.MinValue;
		private bool _lastDateTimeSet;
		private readonly int? _maxItems;

		// For the unprocessed updates while processing initial update.
		private bool _processingInitialUpdate;
		private List<Action> _unprocessedActions = new List<Action>();

		private readonly SynchronizationContext _context;

		private int _disposeState;

		// State tracking.
		private DownloadStatus _status = DownloadStatus.Waiting;
		private ErrorMessage _errorDescription;

		private readonly LiveQueryUpdateStrategy _updateStrategy;

		protected const int NotDisposed = 0;
		protected const int Disposed = 1;

		private int _suppressDepthCounter;
	}
}
