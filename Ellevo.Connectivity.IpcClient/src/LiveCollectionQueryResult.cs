/*
 * Keeps a read-only, client-side list of query rows in step with a server stream, and raises
 * collection, binding-list and property notifications as the list changes. The constructor builds
 * row deserializers from the key and value selectors and registers with the connection. Each
 * OnConnected sends an advise request under a fresh stream id, and OnMessage passes the replies to
 * OnInitialMessage or OnUpdateMessage. The first reply is deserialized on a worker task and
 * swapped in on the captured synchronization context. While that runs, later connection events and
 * messages wait in _unprocessedActions. Rows are held in a ResultsProxy: sorted by key when a
 * comparer is given, otherwise kept in arrival order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Diagnostics.Contracts;
using System.Diagnostics;
using System.Reflection;
using System.Collections;
using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// An updatable view of a query result which exposes delta change notifications compatible with .NET's
    /// INotifyCollectionChanged/INotifyPropertyChanged/INotifyServerDisconnected interfaces and provides
    /// indexed access to the current value collection.
    /// </summary>
    [System.Diagnostics.DebuggerDisplayAttribute("{ToDebugString()}")]
    public class LiveCollectionQueryResult<T, K, R> : AsyncServerConnectionListener, ILiveCollectionQueryResult<R>, INotifyCollectionChanged,
        ICollection<R>, IList<R>, IDisposable, IBindingList, IList, IDownloadStatus, INotifyPropertyChanged,
        IIndexedQuery<R>, INotifyServerDisconnected, IReadOnlyList<R>
    {
        /// <summary>
        /// Id of the advise stream whose replies are expected. SendRequest replaces it every time,
        /// so replies to an older request fail the match in OnMessageImpl and are dropped. It stays
        /// -1 until the first request.
        /// </summary>
        private int _currentConnectionInstanceStreamId = -1;
		/// <summary>
		/// One shared instance is reused for every Count notification, because the args carry no
		/// per-event data.
		/// </summary>
		private static readonly PropertyChangedEventArgs __countArgs = new PropertyChangedEventArgs("Count");
        private readonly IAsyncServerConnection _connection;
        private readonly string _serviceName;
        private readonly string _adviseRequest;
        private readonly string _unadviseRequest;
        /// <summary>
        /// Set by OnConnected and cleared on disconnect. While it is null, a stream termination
        /// does not resend the request, and Disconnect skips the unadvise.
        /// </summary>
        private AsyncServerConnectionInstance _connectionInstance;
        private readonly string _conditionString;
        private readonly string _fieldsString;
        /// <summary>
        /// Replaced as a whole when an initial response finishes deserializing, so no code should
        /// keep a reference to an older proxy across messages.
        /// </summary>
        private ResultsProxy _results;
        /// <summary>
        /// Computed once per closed generic type. When true, the updater works on a copy of the
        /// row, which must be written back into _results.
        /// </summary>
        private readonly bool _isResultValueType = typeof(R).IsValueType;
        /// <summary>
        /// True from SendRequest until the first reply whose stream id matches; it decides between
        /// initial and update handling.
        /// </summary>
        private bool _nextMessageIsInitial;
        private readonly RowDeserializerType<R> _selectorDeserializer;
        private readonly RowDeserializerType<K> _keyDeserializer;
        private readonly RowUpdaterType<R> _selectorUpdater;
        /// <summary>
        /// Set by OnException. Once set, every later message is ignored until SendRequest clears
        /// it.
        /// </summary>
        private bool _nonsensicalMessageReceived;
        private readonly IComparer<K> _comparer;
        /// <summary>
        /// The magnitude is the row limit. On delta updates the sign picks the end that is trimmed:
        /// positive trims from index 0, negative from the last index. A full refresh keeps the
        /// first |N| pairs whatever the sign.
        /// </summary>
        private readonly int? _maxItems;
        /// <summary>
        /// True while the initial response is being built on a worker task; Execute and OnMessage
        /// queue their work while it is set.
        /// </summary>
        private bool _processingInitialUpdate;
        /// <summary>
        /// Captured at construction; listener callbacks and the swap-in of the initial result are
        /// delivered through this context.
        /// </summary>
        private readonly SynchronizationContext _context;
        /// <summary>
        /// Work deferred during initial processing. It is replaced with a fresh list before the old
        /// one is replayed in order.
        /// </summary>
        private List<Action> _unprocessedActions = new List<Action>();
        /// <summary>
        /// 0 while live and 1 once disposed; it is changed only through Interlocked so that
        /// disposal runs once.
        /// </summary>
        private int _disposeState;
        private readonly LiveQueryUpdateStrategy _updateStrategy;
        private DownloadStatus _status = DownloadStatus.Waiting;
        private ErrorMessage _errorDescription;

        /// <summary>
        /// For internal use only.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It is intentional behaviour to propagate exception status to user code.")]
        internal LiveCollectionQueryResult(
            IAsyncServerConnection connection,
            string serviceName,
            string adviseRequest,
            string unadviseRequest,
            string condition,
            Expression<Func<T, K>> keySelector,
            Expression<Func<T, R>> selector,
            IComparer<K> comparer,
            int? maxItems,
            string? fieldsOverride,
            LiveQueryUpdateStrategy updateStrategy)
        {
            _connection = connection;
            _serviceName = serviceName;
            _adviseRequest = adviseRequest;
            _unadviseRequest = unadviseRequest;
            _maxItems = maxItems;
            _comparer = comparer;
            _updateStrategy = updateStrategy;
            // Created before the try block so _results exists even when building the query throws.
            _results = MakeResultsProxy(comparer);

            try
            {
                // Selector fields come first in the merge, so a field's position in
                // usedSelectorFields is also its column index in usedFields; the updater built
                // below relies on that.
                var usedKeyFields = QueryUtilities.GetUsedFields<T, K>(keySelector);
                var usedSelectorFields = QueryUtilities.GetUsedFields(selector);
                var usedFields = MergeFields(usedSelectorFields, usedKeyFields);
                // fieldsOverride replaces only the field string sent to the server. The
                // deserializers below are still built against the usedFields column order.
                _fieldsString = fieldsOverride ?? QueryUtilities.CreateFieldsQueryString(usedFields);
                _conditionString = condition;
                _selectorDeserializer = TableDataDeserializer.CreateRowDeserializer(selector, usedFields);
                _keyDeserializer = TableDataDeserializer.CreateRowDeserializer(keySelector, usedFields);
                var fieldToPropertyMap = TableDataDeserializer.MapFieldsToProperties(selector);
                // Pairs each selector field's index with every member that field maps to. For
                // example, selector fields [Price, Qty] yield (Price members, 0) and (Qty members,
                // 1), so the updater can write column values into an existing row.
                _selectorUpdater =
                    TableDataDeserializer.CreateRowUpdater<R>(
                        usedSelectorFields.SelectMany((fld, index) =>
                                fieldToPropertyMap[fld].Select(member => new KeyValuePair<MemberInfo, int>(member, index))));
                // Captured before AddListener so that connection callbacks are delivered on the
                // creator's context.
                _context = SynchronizationContext.Current!;
                _connection.AddListener(this, _context);
            }
            catch (QueryException ex)
            {
                // A QueryException leaves the object unregistered with the connection. The failure
                // is reported through DownloadStatus and ErrorDescription instead of being thrown
                // to the caller.
                _status = DownloadStatus.Error;
                _errorDescription = new QueryErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// For internal use only.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It is intentional behaviour to propagate exception status to user code.")]
        internal LiveCollectionQueryResult(
            IAsyncServerConnection connection,
            string serviceName,
            string adviseRequest,
            string unadviseRequest,
            string condition,
            RowDeserializerType<K> keyDeserializer,
            RowDeserializerType<R> selectorDeserializer,
            RowUpdaterType<R> selectorUpdater,
            List<string> fields,
            IComparer<K> comparer,
            int? maxItems,
            string? fieldsOverride,
            LiveQueryUpdateStrategy updateStrategy)
        {
            _connection = connection;
            _serviceName = serviceName;
            _adviseRequest = adviseRequest;
            _unadviseRequest = unadviseRequest;
            _maxItems = maxItems;
            // The deserializers and updater arrive already built here, so the fields list must be
            // in the column order they expect.
            _keyDeserializer = keyDeserializer;
            _selectorDeserializer = selectorDeserializer;
            _selectorUpdater = selectorUpdater;
            _comparer = comparer;
            _results = MakeResultsProxy(comparer);
            _updateStrategy = updateStrategy;
            try
            {
                _fieldsString = fieldsOverride ?? QueryUtilities.CreateFieldsQueryString(fields);
                _conditionString = condition;
                _context = SynchronizationContext.Current!;
                _connection.AddListener(this, _context);
            }
            catch (QueryException ex)
            {
                _status = DownloadStatus.Error;
                _errorDescription = new QueryErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Declares the state that Code Contracts checks as object invariants when contract
        /// checking is enabled.
        /// </summary>
        [ContractInvariantMethod]
        private void ObjectInvariants()
        {
            Contract.Invariant(_fieldsString != null);
            Contract.Invariant(_conditionString != null);
            Contract.Invariant(_connection != null);
            Contract.Invariant(_results != null);
            Contract.Invariant(_unprocessedActions != null);
        }

        private static List<string> MergeFields(List<string> first, List<string> second)
        {
            // Starts from a copy of first and appends the fields of second that first lacks,
            // keeping both orders. For example, [a,b] and [b,c] give [a,b,c]. Repeats inside
            // second itself are all appended.
            var result = new List<string>(first);
            result.AddRange(second.Where(fld => !first.Contains(fld)));
            return result;
        }

        void AsyncServerConnectionListener.OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
        {
            // Goes through Execute, so a reconnect that arrives during initial processing waits
            // until the pending result is swapped in; after that a fresh advise is sent on the new
            // instance.
            Execute(() =>
            {
                _connectionInstance = connectionInstance;
                SendRequest();
            });
        }

        private void SendRequest()
        {
            // The per-stream flags are reset before sending, so the next matching reply is handled
            // as initial, and an earlier failure no longer blocks message handling.
            _nonsensicalMessageReceived = false;
            _nextMessageIsInitial = true;
            _currentConnectionInstanceStreamId = IdGenerator.Generate();
            // OnMessage is registered as the reply callback for the new stream id.
            _connectionInstance.Send(_currentConnectionInstanceStreamId, _serviceName!, _adviseRequest, _fieldsString,
                _conditionString, OnMessage, null);
            DownloadStatus = DownloadStatus.Synchronizing;
        }

        /// <summary>
        /// A login failure leaves status and rows unchanged here.
        /// </summary>
        void AsyncServerConnectionListener.OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
        {
        }

        void AsyncServerConnectionListener.OnDisconnected(ReconnectReason reason)
        {
            // Only the connection instance is dropped and status returns to Waiting. Rows already
            // held stay visible until the next initial response replaces them.
            Execute(() =>
            {
                _connectionInstance = null;
                DownloadStatus = DownloadStatus.Waiting;
            });
        }

        private void Execute(Action action)
        {
            // While the initial result is being built off-thread, the action is appended instead
            // of run. This keeps connection events in order relative to the pending swap.
            if (_processingInitialUpdate)
            {
                _unprocessedActions!.Add(action);
            }
            else
            {
                action();
            }
        }

        private void OnMessage(in ResponseMessage msg)
        {
            if (_processingInitialUpdate)
            {
                // An in parameter cannot be captured by a lambda, so a local copy is queued
                // instead.
                var captureMsg = msg;

                _unprocessedActions!.Add(() => 
                { 
                    OnMessageImpl(in captureMsg); 
                });
            }
            else
            {
                OnMessageImpl(in msg);
            }
        }

        private void OnMessageImpl(in ResponseMessage msg)
        {
            if (IsDisposed || _nonsensicalMessageReceived)
            {
                // If we've received a nonsensical message it's been dealt with, this is belt-and-braces.
                return;
            }
            // Read before the stream check, so a stray reply does not use up the initial flag.
            bool initial = _nextMessageIsInitial; 
			
			if (TraceSwitches.DecodedResponses.TraceInfo)
            {
                TraceHelpers.TraceDecodedResponse(in msg, string.Format(
                    "Received {0} for stream {1}: {2}/{3}/{4}/{5}",
					initial ? "response" : "update",
                    msg.StreamId, 
					_serviceName, 
					_adviseRequest, 
					_fieldsString, 
					_conditionString));
            }

            // Replies carrying an older stream id are logged and dropped, for example late updates
            // from a stream that was re-sent.
            if (msg.StreamId != _currentConnectionInstanceStreamId)
            {
                Trace.TraceError(string.Format("Stray response message in {0}: expected {1} but got {2}", 
                    nameof(LiveCollectionQueryResult<T,K,R>), _currentConnectionInstanceStreamId, msg.StreamId));
                return;
            }
            _nextMessageIsInitial = false;
            if (msg.ResponseCode.IsInternalParsingError)
            {
                Trace.TraceWarning(string.Format("Disconnecting stream {0} due to update parsing error ({1}/{2}/{3}/{4})",
                    msg.StreamId, _serviceName, _adviseRequest, _fieldsString, _conditionString));
                // Disconnect deregisters and unadvises, so this object receives no further
                // messages or reconnects after a parsing error.
                Disconnect();
                UpdateStatus(DownloadStatus.Error, ErrorMessageHelper.FromResponse(in msg));
                return;
            }
            if (!initial)
            {
                if (msg.ResponseCode.IsStreamTermination && !msg.ResponseCode.IsError && _connectionInstance != null)
                {
                    // resend the request if the stream has been terminated by the server, except if the request had failed
                    SendRequest();
                    // Raised after the new request is sent, so handlers already see DownloadStatus
                    // as Synchronizing.
                    ServerDisconnected?.Invoke(this);
                    return;
                }
            }
            // Any exception thrown while handling a reply goes to OnException, which clears the
            // rows and blocks further messages until the next SendRequest.
            try
            {
                if (initial)
                {
                    OnInitialMessage(msg);
                }
                else
                {
                    OnUpdateMessage(msg);
                }
            }
            catch (Exception ex)
            {
                OnException(ex);
            }
        }

        private void OnInitialMessage(ResponseMessage msg)
        {
            // Rows are cleared first, so an error reply leaves an empty collection, followed by a
            // single reset.
            _results.Clear();
            if (msg.ResponseCode.IsError)
            {
                UpdateStatus(DownloadStatus.Error, ErrorMessageHelper.FromResponse(in msg));
                FireReset();
                return;
            }
            // Set before the task starts so that messages arriving in the meantime are queued.
            // Only the posted continuation clears it.
            _processingInitialUpdate = true;
            var task = Task.Factory.StartNew(() =>
                {
                    var result = DeserializeMessage(msg).ToList();
                    if (_maxItems != null)
                    {
                        // For example, with 10 rows and maxItems 3, excess is 7 and indices 0 to 6
                        // are removed, keeping the last three. With maxItems -3, removal starts at
                        // index 3 and keeps the first three.
                        int excess = result.Count - Math.Abs(_maxItems.Value);
                        if (excess > 0)
                        {
                            result.RemoveRange(_maxItems.Value > 0 ? 0 : result.Count - excess, excess);
                        }
                    }
                    // A new proxy is filled off-thread so the live one stays untouched until the
                    // swap on _context. Capacity is the row count plus one.
                    var resultsProxy = MakeResultsProxy(_comparer, result.Count+1);
                    resultsProxy.AddRange(result);
                    return resultsProxy;
                }
            );
            // The continuation is posted back to _context. A result that arrives after disposal is
            // discarded.
            task.ContinueWith(result =>
                SynchronizationHelpers.SafePost(_context, state =>
                {
                    if (IsDisposed) return;
                    SuppressChanges(() =>
						{
                            try
                            {
                                // Reading Result rethrows a task failure as an AggregateException;
                                // each inner exception is passed to OnException.
                                _results = result.Result;
                                ErrorDescription = null;
                                DownloadStatus = DownloadStatus.OK;
                            }
                            catch (AggregateException ex)
                            {
                                ex.Handle(inner =>
                                {
                                    OnException(inner);
                                    return true;
                                });
                            }
                            finally
                            {
                                // Runs whether or not the swap succeeded, so a terminated initial
                                // stream is re-sent even after a deserialization failure.
                                if (msg.ResponseCode.IsStreamTermination && _connectionInstance != null)
                                {
                                    // resend the request if the stream has been terminated by the server
                                    SendRequest();
                                }
                            }
							// The flag is cleared before replay so replayed actions run at once
							// through Execute. The queue is swapped first, so if a replayed
							// message starts another initial update, new work goes to the fresh
							// list.
							_processingInitialUpdate = false;
							var tempActions = _unprocessedActions;
                            _unprocessedActions = new List<Action>();
							foreach (var tempAction in tempActions)
                            {
								Execute(tempAction);
							}
						}); 
                }, null));
        }

        private void SuppressChanges(Action action)
        {
            // The three event delegates are detached while the action runs, so the swap raises no
            // piecemeal events. They are restored even if the action throws, and then
            // ErrorDescription, DownloadStatus and one reset are raised.
            var propertyChanged = PropertyChanged;
            var collectionChanged = CollectionChanged;
            var listChanged = ListChanged;

            PropertyChanged = null;
            CollectionChanged = null;
            ListChanged = null;
            try
            {
                action();
            }
            finally
            {
                PropertyChanged = propertyChanged;
                CollectionChanged = collectionChanged;
                ListChanged = listChanged;
            }
            PropertyChanged?.Invoke(this, DownloadStatusPropertyArgs.ErrorDescription);
            PropertyChanged?.Invoke(this, DownloadStatusPropertyArgs.DownloadStatus);
            FireReset();
        }

        private void OnUpdateMessage(ResponseMessage msg)
        {
            // An error update sets the status but keeps the rows already held.
            if (msg.ResponseCode.IsError)
            {
                UpdateStatus(DownloadStatus.Error, ErrorMessageHelper.FromResponse(in msg));
                return;
            }
            // With Peek, each payload row is a delta for one key and is applied in place, raising
            // per-row notifications.
            if (_updateStrategy == LiveQueryUpdateStrategy.Peek)
            {
                // With no rows held, a Peek update is dropped without changes; deltas are applied
                // only against a non-empty base.
                if (_results.Count > 0)
                {
                    // we have base values, so we can apply delta changes
                    var binaryPayload = msg.AsBinary();
                    var record = new FieldValue[binaryPayload.Columns];
                    for (int row = 0; row < binaryPayload.Rows; ++row)
                    {
                        // Row r occupies Data[r*Columns] onward; with 4 columns, row 2 starts at
                        // 8. One buffer is reused for every row.
                        Array.Copy(binaryPayload.Data, row * record.Length, record, 0, record.Length);
                        for (int i = 0; i < record.Length; i++)
                        {
                            record[i] = record[i];
                        }
                        
                        bool unused = false;
                        K key;
                        R value;

                        key = _keyDeserializer(record, 0, ref unused);
                        if (TraceSwitches.DecodedResponses.TraceInfo)
                        {
                            Trace.TraceInformation(@"Key = " + QuadeRex.Diagnostics.DebuggingHelper.ToStructuralString(key, ", "));
                        }
                        // A null key means the row continues the key written most recently.
                        key ??= _results.LastKey;
                        if (key!=null && _results.TryGetValue(key, out value))
                        {
                            // The updater writes the row's column values into the existing value
                            // through the member map built in the constructor.
                            _selectorUpdater(record, ref value!);
                            AtomicUpdateableHelper<R>.CallOnUpdated(value);
                            if (_isResultValueType)
                            {
                                // we're a value type - need to remember the value
                                _results[key] = value;
                            }
                            // The index is looked up after the update. The Replace event passes
                            // the same value as old and new, because the row was changed in place.
                            int index = _results.IndexOfKey(key);
                            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                                NotifyCollectionChangedAction.Replace, value, value, index));
                            ListChanged?.Invoke(this, new ListChangedEventArgs(
                                ListChangedType.ItemChanged, index));
                        }
                        else
                        {
                            bool unused2 = false;
                            if (_maxItems != null)
                            {
                                var maxItems = _maxItems.Value;
                                // see if we should drop anything
                                if (_results.Count == Math.Abs(maxItems))
                                {
                                    int dropIndex = (maxItems > 0) ? 0 : _results.Count - 1;
                                    // The removed value is read only when a CollectionChanged
                                    // handler needs it for the event args.
                                    R previous = (CollectionChanged == null) ? default(R)! : _results.GetValueAt(dropIndex);
                                    _results.RemoveAt(dropIndex);
                                    CollectionChanged?.Invoke(this, 
                                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, previous, dropIndex));
                                    ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, dropIndex));
                                    PropertyChanged?.Invoke(this, __countArgs);
                                }
                            }
                            value = _selectorDeserializer(record, 0, ref unused2)!;
                            // A row whose key is null, with no earlier key to fall back on, is
                            // deserialized but not stored or announced.
                            if (key != null) // prevent invalid row being added
                            {
                                _results.Add(key!, value);
                                // The index is read after Add because a sorted proxy may place the
                                // key anywhere.
                                int index = _results.IndexOfKey(key);
                                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                                    NotifyCollectionChangedAction.Add, value, index));
                                ListChanged?.Invoke(this, new ListChangedEventArgs(
                                    ListChangedType.ItemAdded, index));
                                PropertyChanged?.Invoke(this, __countArgs);
                            }
                        }
                        if (TraceSwitches.DecodedResponses.TraceInfo && typeof(R) != typeof(FieldValues))
                        {
                            Trace.TraceInformation(@"Val = " + QuadeRex.Diagnostics.DebuggingHelper.ToStructuralString(value, ", "));
                        }
                    }
                    return; // all done
                }
            }
            else
            {
                // Other strategies fall back on a full refresh.
                _results.Clear();
                if (_maxItems != null)
                {
                    // With a limit, only the first |maxItems| pairs are taken whatever the sign.
                    // The iterator is lazy, so rows beyond the limit are never deserialized.
                    using (var enumerator = DeserializeMessage(msg).GetEnumerator())
                    {
                        for (int i = 0; i < Math.Abs(_maxItems.Value); ++i)
                        {
                            if (!enumerator.MoveNext())
                            {
                                break;
                            }
                            _results.Add(enumerator.Current.Key, enumerator.Current.Value);
                        }
                    }
                }
                else
                {
                    _results.AddRange(DeserializeMessage(msg));
                }
                // The whole content was replaced, so only a reset is raised, not per-row events.
                FireReset();
            }
        }

        private void FireReset()
        {
            // Raised on both notification interfaces plus Count, since listeners cannot infer what
            // changed.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            PropertyChanged?.Invoke(this, __countArgs);
            ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        private void OnException(Exception ex)
        {
            // Marks the stream as failed so OnMessageImpl ignores later messages until SendRequest
            // clears the flag. The exception is wrapped as the error description.
            _nonsensicalMessageReceived = true;
            ErrorDescription = new InternalErrorMessage(ex);
            DownloadStatus = DownloadStatus.Error;
            _results.Clear();
            FireReset();
        }

        private K SingleKeyDeserializer(FieldValue[] values)
        {
            // Decodes one value starting at column 0 and ignores whether the record holds more.
            bool unused = false;
            return _keyDeserializer(values, 0, ref unused)!;
        }

        private R SingleSelectorDeserializer(FieldValue[] values)
        {
            bool unused = false;
            return _selectorDeserializer(values, 0, ref unused)!;
        }

        [SuppressMessage("Microsoft.Usage", "CA2301:EmbeddableTypesInContainersRule", 
            MessageId = "System.Collections.Generic.KeyValuePair`2<K,R>",
            Justification = "KeyValuePair is .NET 2.0. KeyValuePair OR value types should not be embedded.")]
        private IEnumerable<KeyValuePair<K, R>> DeserializeMessage(ResponseMessage message)
        {
            // A lazy iterator: rows are decoded only as the caller enumerates. The record buffer
            // is reused, so each pair is built from the current row before the next copy
            // overwrites it.
            var payload = message.AsBinary();
            var record = new FieldValue[payload.Columns];
            for (int row = 0; row < payload.Rows; ++row)
            {
                bool areAllEmpty = true;
                Array.Copy(payload.Data, row * record.Length, record, 0, record.Length);
                for (int i = 0; i < record.Length; i++)
                {
                    var column = record[i];
                    record[i] = column;
                    // A row whose columns are all empty is skipped completely.
                    areAllEmpty &= column.IsEmpty;
                }
                if (!areAllEmpty)
                {
                    int index = 0;
                    bool hasMoreKeys;
                    bool hasMoreValues;
                    // One row can hold several key/value pairs. The deserializers set their ref
                    // flags when another pair follows at the next index; for example, pairs at
                    // indices 0, 1 and 2 end once both flags stay false after index 2.
                    do
                    {
                        hasMoreKeys = false;
                        hasMoreValues = false;
                        var key = _keyDeserializer(record, index, ref hasMoreKeys)!;
                        var value = _selectorDeserializer(record, index, ref hasMoreValues)!;
                        if (TraceSwitches.DecodedResponses.TraceInfo)
                        {
                            Trace.TraceInformation(@"Key = " + QuadeRex.Diagnostics.DebuggingHelper.ToStructuralString(key, ", ") + ", Val = " + QuadeRex.Diagnostics.DebuggingHelper.ToStructuralString(value, ", "));
                        }
                        // Pairs with a null key are not yielded, so every yielded key is non-null.
                        if (key != null)
                        {
                            yield return new KeyValuePair<K, R>(key!, value);
                        }
                        index++;
                    } while (hasMoreKeys || hasMoreValues);
                }
            }
        }

        public DownloadStatus DownloadStatus
        {
            get { return _status; }
            private set
            {
                // Raises PropertyChanged only when the value actually changes.
                if (value == _status) return;
                _status = value;
                PropertyChanged?.Invoke(this, DownloadStatusPropertyArgs.DownloadStatus);
            }
        }

        public ErrorMessage ErrorDescription
        {
            get { return _errorDescription; }
            private set
            {
                // Compared by reference, so an equal but distinct message still raises the
                // notification.
                if (ReferenceEquals(value, _errorDescription)) return;
                _errorDescription = value;
                PropertyChanged?.Invoke(this, DownloadStatusPropertyArgs.ErrorDescription);
            }
        }

        private void UpdateStatus(DownloadStatus status, ErrorMessage? errorDescription = null)
        {
            // Both fields are written directly rather than through the setters, to control which
            // events fire. Error to Error with a new description raises both events; OK to OK with
            // null to null raises neither.
            bool fireStatus = _status != status;
            bool fireDescription = !ReferenceEquals(_errorDescription, errorDescription);
            _status = status;
            _errorDescription = errorDescription;
            if (fireStatus || (status == DownloadStatus.Error && fireDescription))
            {
                PropertyChanged?.Invoke(this, DownloadStatusPropertyArgs.DownloadStatus);
            }
            if (fireDescription)
            {
                PropertyChanged?.Invoke(this, DownloadStatusPropertyArgs.ErrorDescription);
            }
        }

        /// <summary>
        /// Provides indexed access to the result collection.
        /// </summary>
        /// <remarks>
        /// This API accesses internal collections without locking, so should only ever be accessed
        /// by user code on one thread at a time. The <see cref="INotifyCollectionChanged.CollectionChanged"/>
        /// event is fired on an application-context controlled thread (usually the same thread as
        /// that which called the query or the UI thread). This thread is also the presumed safe thread
        /// within which to access this API.
        /// </remarks>
        public R this[int index]
        {
            // The position follows the proxy's order: key order for a sorted proxy, arrival order
            // otherwise. Reads go to the live proxy without locking.
            get
            {
                Contract.Requires(index >= 0);
                return _results.GetValueAt(index);
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        R IList<R>.this[int index]
        {
            get
            {
                Contract.Requires(index >= 0);
                return _results.GetValueAt(index);
            }
            set
            {
                // Forwards to the public indexer, whose setter throws, so the list stays read-only
                // through this interface as well.
                this[index] = value;
            }
        }

        /// <summary>
        /// Reads the current proxy, so the value jumps when an initial result is swapped in.
        /// </summary>
        public int Count => _results.Count;

        public IEnumerator<R> GetEnumerator()
        {
            return _results.GetValuesEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int IndexOf(R item)
        {
            // Uses R's default equality through the proxy, scanning the values.
            return _results.IndexOfValue(item);
        }

        public int IndexOfKey(K key)
        {
            // For a list proxy, only the key written most recently is found; other keys return -1.
            return _results.IndexOfKey(key);
        }

        /// <summary>
        /// This event is raised whenever the query results change.
        /// </summary>
        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        /// <summary>
        /// Raised for Count, DownloadStatus and ErrorDescription.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// Raised when the server ends an update stream without error and the request has been
		/// re-sent.
		/// </summary>
		public event ServerDisconnectedEventHandler? ServerDisconnected;

        /// <summary>
        /// Not supported.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public void Add(R item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public void Clear()
        {
            throw new NotImplementedException();
        }

        public bool Contains(R item)
        {
            return _results.ContainsValue(item);
        }

        public void CopyTo(R[] array, int arrayIndex)
        {
            _results.CopyValuesTo(array, arrayIndex);
        }

        public bool IsReadOnly => true;

        /// <summary>
        /// Not supported.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public bool Remove(R item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public void Insert(int index, R item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        void IList<R>.RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        void IList.RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets whether the <see cref="Dispose()"/> method has been called, so the 
        /// object is no longer usable.
        /// </summary>
        protected bool IsDisposed => System.Threading.Interlocked.CompareExchange(ref _disposeState, 0, 0) == 1;

        /// <summary>
        /// Invoked when <see cref="Dispose()"/> is called.
        /// </summary>
        /// <param name="disposing">
        /// True if invoked via <see cref="Dispose()"/>; false when invoked from a C# destructor.
        /// </param>
        protected virtual void OnDisposed(bool disposing)
        {
            // All handlers are detached first so nothing is raised after disposal; then the server
            // stream is unadvised.
            PropertyChanged = null;
            CollectionChanged = null;
            ListChanged = null;
            Disconnect();
        }

        /// <summary>
        /// Dispose method pattern.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The compare-exchange lets only the first call run OnDisposed, even when callers
            // race.
            if (System.Threading.Interlocked.CompareExchange(ref _disposeState, 1, 0) == 0)
            {
                OnDisposed(disposing);
            }
        }

        /// <summary>
        /// Stops update notifications and frees up internal resources, which are not
        /// reallocated when the event handlers are removed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Disconnect()
        {
            // Deregisters before unadvising, then clears the instance, so a second call skips the
            // unadvise.
            _connection.RemoveListener(this);
            _connectionInstance?.SendUnadvise(_currentConnectionInstanceStreamId, _serviceName, 
                _unadviseRequest, _fieldsString, _conditionString);
            _connectionInstance = null;
        }

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public void AddIndex(PropertyDescriptor? property)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public object AddNew()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public bool AllowEdit => false;

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public bool AllowNew => false;

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public bool AllowRemove => false;

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public void ApplySort(PropertyDescriptor? property, ListSortDirection direction)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public int Find(PropertyDescriptor? property, object key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public bool IsSorted => false;

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public event ListChangedEventHandler? ListChanged;

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public void RemoveIndex(PropertyDescriptor? property)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public void RemoveSort()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public ListSortDirection SortDirection => ListSortDirection.Ascending;

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public PropertyDescriptor SortProperty => null;

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        public bool SupportsChangeNotification => true;

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = "IBindingList implemented for optimisation reasons.")]
        public bool SupportsSearching => false;

        /// <summary>
        /// See <see cref="IBindingList"/>.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = "IBindingList implemented for optimisation reasons.")]
        public bool SupportsSorting => false;

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public int Add(object value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public bool Contains(object value)
        {
            // A null or non-R argument gives false, since the is test fails for null.
            return value is R && Contains((R) value);
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public int IndexOf(object value)
        {
            // A null or non-R argument gives -1, since the is test fails for null.
            if (value is R)
            {
                return IndexOf((R) value);
            }
            return -1;
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public void Insert(int index, object value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes",
            Justification = "IList implemented for optimisation reasons.")]
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations",
            Justification = "IList not supported.")]
        public bool IsFixedSize => false;

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public void Remove(object value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2301:EmbeddableTypesInContainersRule",
            Justification = "IList implemented for optimisation reasons.")]
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations",
            Justification = "IList implemented for optimisation reasons.")]
        object System.Collections.IList.this[int index]
        {
            get
            {
                Contract.Requires(index >= 0);
                return this[index];
            }
            set
			{
                throw new NotImplementedException();
            }
        }

        public void CopyTo(Array array, int index)
        {
            // Copies by enumerating values in list order, advancing the index per item; bounds are
            // left to Array.SetValue.
            foreach (var item in this)
            {
                array.SetValue(item, index++);
            }
        }

        public bool IsSynchronized => false;

        /// <summary>
        /// The object itself serves as the sync root; the class does no locking on it.
        /// </summary>
        public object SyncRoot => this;

        private ResultsProxy MakeResultsProxy(IComparer<K>? comparer, int? initialCapacity = null)
        {
            // Given a comparer, rows are kept in a SortedList ordered by key; without one, in a
            // plain list in arrival order.
            if (comparer != null)
            {
                return new SortedResultsProxy(comparer, initialCapacity);
            }
            else
            {
                return new ListResultsProxy(initialCapacity);
            }
        }

        private string ToDebugString()
        {
            // Supplies the text for the DebuggerDisplay attribute: stream id, service, request,
            // fields and condition.
            return new StringBuilder(nameof(LiveCollectionQueryResult<T, K, R>))
                .Append(": ")
                .Append("ID=").Append(_currentConnectionInstanceStreamId)
                .Append(' ').Append(_serviceName)
                .Append('/').Append(_adviseRequest)
                .Append("; Fields: ").Append(_fieldsString)
                .Append("; Conditions: ").Append(_conditionString)
                .ToString();
        }

        /// <summary>
        /// Not for externally supported use. May change without notice.
        /// </summary>
        private interface ResultsProxy
        {
            /// <summary>
            /// Storage behind the collection. LastKey is the key most recently written through the
            /// indexer, which the delta path uses for rows without a key.
            /// </summary>
            int Count { get; }
            R this[K key] { get; set; }
            K LastKey { get; }
            void Add(K key, R value);
            void AddRange(IEnumerable<KeyValuePair<K, R>> values);
            bool TryGetValue(K key, out R value);
            R GetValueAt(int index);
            int IndexOfKey(K key);
            int IndexOfValue(R value);
            bool ContainsValue(R item);
            void RemoveAt(int index);
            void Clear();
            IEnumerator<R> GetValuesEnumerator();
            void CopyValuesTo(R[] array, int arrayIndex);
        }

        /// <summary>
        /// Key-ordered storage: a value's index follows the comparer, so an added row can land at
        /// any position.
        /// </summary>
        private sealed class SortedResultsProxy : ResultsProxy
        {
            private K _lastKey;
            private readonly SortedList<K, R> _list;

            [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification="List stored")]
            public SortedResultsProxy(IComparer<K> comparer, int? initialCapacity)
            {
                // Add routes through the indexer setter, so a repeated key overwrites its value
                // instead of throwing as SortedList.Add would.
                _list = new SortedList<K, R>(initialCapacity ?? 0, comparer);
            }

            public int Count => _list.Count;

            public R this[K key]
            {
                get { return _list[key]; }
                set
                {
                    _list[key] = value;
                    // Every write, new or overwrite, makes this key the last key.
                    _lastKey = key;
                }
            }

            public K LastKey => _lastKey;

            public void Add(K key, R value)
            {
                this[key] = value;
            }

            public void AddRange(IEnumerable<KeyValuePair<K, R>> values)
            {
                foreach (var pair in values)
                {
                    // A null key overwrites the value of the last written key, and is ignored when
                    // there is none.
                    if (pair.Key == null)
                    {
                        // copy of previous key
                        if (_lastKey != null)
                        {
                            if (_list.Count > 0)
                            {
                                _list[_lastKey] = pair.Value;
                            }
                        }
                    }
                    else
                    {
                        this[pair.Key] = pair.Value;
                    }
                }
            }

            public void Clear()
            {
                _list.Clear();
                // Resets the last key so a later null key finds nothing to continue.
                _lastKey = default(K)!;
            }

            public bool TryGetValue(K key, out R value)
            {
                return _list.TryGetValue(key, out value!);
            }

            public R GetValueAt(int index)
            {
                return _list.Values[index];
            }

            public int IndexOfKey(K key)
            {
                return _list.IndexOfKey(key);
            }

            public int IndexOfValue(R value)
            {
                return _list.IndexOfValue(value);
            }

            public bool ContainsValue(R value)
            {
                return _list.ContainsValue(value);
            }

            public void RemoveAt(int index)
            {
                _list.RemoveAt(index);
            }

            public IEnumerator<R> GetValuesEnumerator()
            {
                return _list.Values.GetEnumerator();
            }

            [SuppressMessage("Microsoft.Usage", "CA2301:EmbeddableTypesInContainersRule", MessageId = "0#", Justification = "Squashing warning")]
            public void CopyValuesTo(R[] array, int arrayIndex)
            {
                _list.Values.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// Arrival-order storage that keeps no key per element, only the last key written.
        /// </summary>
        private sealed class ListResultsProxy : ResultsProxy
        {
            private K _lastKey;
            private readonly List<R> _list;
            private static readonly IEqualityComparer<K> __keyComparer = EqualityComparer<K>.Default;

            public ListResultsProxy(int? initialCapacity)
            {
                _list = new List<R>(initialCapacity ?? 0);
            }

            public int Count => _list.Count;

            public R this[K key]
            {
                get
                {
                    int index = IndexOfKey(key);
                    if (index >= 0)
                    {
                        return _list[index];
                    }
                    else
                    {
                        throw new KeyNotFoundException();
                    }
                }
                set
                {
                    // When the key equals the last key, the final element is replaced; otherwise
                    // the value is appended and the key becomes the last key. For example, keys A,
                    // A, B give two elements, and A, B, A give three.
                    int index = IndexOfKey(key);
                    if (index >= 0)
                    {
                        _list[index] = value;
                    }
                    else
                    {
                        _list.Add(value);
                        _lastKey = key;
                    }
                }
            }

            public K LastKey => _lastKey;

            public void Add(K key, R value)
            {
                this[key] = value;
            }

            public void AddRange(IEnumerable<KeyValuePair<K, R>> values)
            {
                foreach (var pair in values)
                {
                    if (pair.Key == null)
                    {
                        // copy of previous key
                        if (_lastKey != null)
                        {
                            if (_list.Count > 0)
                            {
                                // A null key replaces the final element's value.
                                _list[_list.Count - 1] = pair.Value;
                            }
                        }
                    }
                    else
                    {
                        this[pair.Key] = pair.Value;
                    }
                }
            }

            public bool TryGetValue(K key, out R value)
            {
                int index = IndexOfKey(key);
                if (index >= 0)
                {
                    value = _list[index];
                    return true;
                }
                else
                {
                    value = default(R)!;
                    return false;
                }
            }

            public R GetValueAt(int index)
            {
                return _list[index];
            }

            public int IndexOfKey(K key)
            {
                int count = _list.Count;
                // Only the last key is recognised; after writing A then B, IndexOfKey(B) is 1 and
                // IndexOfKey(A) is -1.
                if (count > 0 && __keyComparer.Equals(key, _lastKey))
                {
                    return count - 1;
                }
                return -1;
            }

            public void Clear()
            {
                _list.Clear();
                // Resets the last key so an empty list matches no key.
                _lastKey = default(K)!;
            }

            public int IndexOfValue(R value)
            {
                return _list.IndexOf(value);
            }

            public bool ContainsValue(R value)
            {
                return _list.Contains(value);
            }

            public void RemoveAt(int index)
            {
                _list.RemoveAt(index);
            }

            public IEnumerator<R> GetValuesEnumerator()
            {
                return _list.GetEnumerator();
            }

            public void CopyValuesTo(R[] array, int arrayIndex)
            {
                _list.CopyTo(array, arrayIndex);
            }
        }
    }
}
