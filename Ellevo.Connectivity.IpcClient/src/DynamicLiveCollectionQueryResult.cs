/*
 * Maintains a read-only, bindable table of rows driven by one server subscription stream at a
 * time. On connect it sends an advise request under a fresh stream id. The first reply is parsed
 * into rows on a background task and merged back on the captured synchronization context. Later
 * replies either patch existing rows or rebuild the table, depending on the update strategy. While
 * that first snapshot loads, incoming messages and connection callbacks are queued and replayed
 * afterwards in arrival order. Status and error changes raise property notifications, and resets
 * raise collection, Count and list change events together.
 */
namespace Ellevo.Connectivity.IpcClient
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Linq;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using QuadeRex;
  using QuadeRex.Authentication;
  using QuadeRex.Collections;
  using QuadeRex.Diagnostics;
  
  /// <summary>
  /// Subclasses decide how payload rows map into the table through the abstract row methods; the
  /// base class owns the subscription, the status and the notification plumbing.
  /// </summary>
  [DebuggerDisplay("{ToDebugString()}")]
  public abstract class DynamicLiveCollectionQueryResult<TKey> : AsyncServerConnectionListener, ILiveCollectionQueryResult<DataTableRow<TKey>>
  {
    private readonly AsyncServerConnection _connection;
    /// <summary>
    /// Holds work deferred while the initial snapshot is loaded on the background task; it is
    /// drained in insertion order once the snapshot is merged.
    /// </summary>
    private readonly List<Action> _unprocessedAction;
    /// <summary>
    /// Captured from the thread that creates the instance; listener registration and the
    /// post-snapshot merge both use it.
    /// </summary>
    private readonly SynchronizationContext _context;
    private readonly string _serviceName;
    private readonly string _adviseRequest;
    private readonly string _unadviseRequest;
    private readonly string _condition;
    private readonly string _fields;
    private readonly LiveQueryUpdateStrategy _updateStrategy;

    protected readonly DataTable<TKey> _resultsTable;
    protected readonly FidDescriptor[] _fidDescriptors;
    protected readonly ValueTransformerInfo[] _transformerInfos;

    /// <summary>
    /// Stays -1 until the first advise. Each SendRequest replaces it, so messages carrying an older
    /// id are logged as stray and dropped.
    /// </summary>
    private int _currentConnectionInstanceStreamId = -1;
    private AsyncServerConnectionInstance _connectionInstance;
    /// <summary>
    /// True from SendRequest until the next message is handled; it selects snapshot handling over
    /// update handling.
    /// </summary>
    private bool _nextMessageIsInitial;
    /// <summary>
    /// Set by OnException. Once true, every message is ignored until SendRequest clears it.
    /// </summary>
    private bool _nonsensicalMessageReceived;
    /// <summary>
    /// True while the background snapshot load runs; OnMessage and Execute queue work instead of
    /// running it.
    /// </summary>
    private bool _processingInitialUpdate;
    private bool _disposed;
    protected DownloadStatus _status;
    protected ErrorMessage _errorDescription;
    /// <summary>
    /// Nesting depth of EventSupressionToken; when it returns to zero, status notifications and a
    /// reset are raised.
    /// </summary>
    private int _supressDepthCounter;

    /// <summary>
    /// Called on a background task for the initial snapshot, and on the message path when the
    /// update strategy is not ApplyUpdates; zero-length rows are already filtered out.
    /// </summary>
    protected abstract void AddRows(IEnumerable<ReadOnlySlice<FieldValue>> rows);

    /// <summary>
    /// Receives every row of an update, empty slices included, only under ApplyUpdates and only
    /// when the table already has rows.
    /// </summary>
    protected abstract void UpdateExisting(IEnumerable<ReadOnlySlice<FieldValue>> rows);

    protected abstract void UpdateOverwrite(IEnumerable<ReadOnlySlice<FieldValue>> rows);

    public DataTable<TKey> Table => this._resultsTable;

    /// <summary>
    /// If building the fields string throws a QueryException, the listener is never registered and
    /// the table stays null, leaving the instance in Error.
    /// </summary>
    protected DynamicLiveCollectionQueryResult(AsyncServerConnection connection, string serviceName, string adviseRequest, string unadviseRequest, IEnumerable<FidDescriptor> fidDescriptors, string? condition, int? maxItems, LiveQueryUpdateStrategy updateStrategy)
    {
      this._connection = connection;
      this._serviceName = serviceName;
      this._adviseRequest = adviseRequest;
      this._unadviseRequest = unadviseRequest;
      // A null condition becomes an empty string, so requests and debug text never carry null.
      this._condition = condition ?? string.Empty;
      this._updateStrategy = updateStrategy;
      this._fidDescriptors = fidDescriptors.ToArray<FidDescriptor>();
      IEnumerable<ValueTransformerInfo> valueTransformerInfos = FromDescriptors(_fidDescriptors);
      // The lazy sequence is materialized once; the shared empty array is used when no descriptor
      // has a transformer.
      _transformerInfos = EnumerableExtensions.IsNonEmpty<ValueTransformerInfo>(valueTransformerInfos) ? valueTransformerInfos.ToArray() : EmptyArray<ValueTransformerInfo>.Instance;
      this._unprocessedAction = new List<Action>();
      try
      {
        string[] array = Enumerable.ToArray<string>(Enumerable.Select<FidDescriptor, string>(fidDescriptors, (FidDescriptor descriptor) => descriptor.Key));
        this._fields = QueryUtilities.CreateFieldsQueryString((IEnumerable<string>) array);
        this._context = SynchronizationContext.Current;
        this._connection.AddListener((AsyncServerConnectionListener) this, this._context);
        // The first argument holds one Empty value per descriptor; for example, three descriptors
        // give an array of three Empty values.
        this._resultsTable = new DataTable<TKey>(Enumerable.ToArray<FieldValue>(Enumerable.Repeat<FieldValue>(FieldValueConstants.Empty, this._fidDescriptors.Length)), new int?(), maxItems);
      }
      catch (QueryException ex)
      {
        this._status = DownloadStatus.Error;
        this._errorDescription = (ErrorMessage) new QueryErrorMessage(ex.Message);
      }
    }

    /// <summary>
    /// Starts a new subscription under a fresh stream id. It clears the error latch and marks the
    /// next reply as the snapshot, and it needs _connectionInstance to be set.
    /// </summary>
    private void SendRequest()
    {
      this._nonsensicalMessageReceived = false;
      this._nextMessageIsInitial = true;
      this._currentConnectionInstanceStreamId = IdGenerator.Generate();
      this._connectionInstance.Send(this._currentConnectionInstanceStreamId, this._serviceName, this._adviseRequest, this._fields, this._condition, new ResponseMessageCallback(this.OnMessage), (SynchronizationContext) null);
      this.DownloadStatus = DownloadStatus.Synchronizing;
    }

    private void OnMessage(in ResponseMessage responseMessage)
    {
      if (this._processingInitialUpdate)
      {
        // An in-parameter cannot be captured by a lambda, so the message is copied into a local
        // before it is queued for replay.
        ResponseMessage capturedMessage = responseMessage;
        this._unprocessedAction.Add((Action) (() => OnMessageImpl(in capturedMessage)));
      }
      else
        OnMessageImpl(in responseMessage);
    }

    /// <summary>
    /// Drops messages when disposed or latched, then routes the rest. Stray ids are logged, parsing
    /// errors end the subscription, and a clean termination after the first reply re-subscribes.
    /// Everything else goes to the snapshot or update handler.
    /// </summary>
    private void OnMessageImpl(in ResponseMessage message)
    {
      if (!this._disposed && !this._nonsensicalMessageReceived)
      {
        // The flag is read before routing and cleared once the message is of the current stream,
        // so the first such message after SendRequest counts as the snapshot, even if it is an error.
        bool nextMessageIsInitial = this._nextMessageIsInitial;
        if (TraceSwitches.DecodedResponses.TraceInfo)
          TraceHelpers.TraceDecodedResponse(message, string.Format("Received {0} for stream {1}: {2}/{3}/{4}/{5}", nextMessageIsInitial ? (object) "response" : (object) "update", (object) message.StreamId, (object) this._serviceName, (object) this._adviseRequest, (object) this._fields, (object) this._condition));
        if (message.StreamId != this._currentConnectionInstanceStreamId)
        {
          Trace.TraceError(string.Format("Stray response message in {0}: expected {1} but got {2}", (object)nameof(DynamicLiveCollectionQueryResult<TKey>), (object) this._currentConnectionInstanceStreamId, (object) message.StreamId));
        }
        else
        {
          this._nextMessageIsInitial = false;
          if (message.ResponseCode.IsInternalParsingError)
          {
            Trace.TraceWarning(string.Format("Disconnecting stream {0} due to update parsing error ({1}/{2}/{3}/{4})", (object) message.StreamId, (object) this._serviceName, (object) this._adviseRequest, (object) this._fields, (object) this._condition));
            // Disconnect removes this listener and unadvises the stream before the error status is
            // published.
            this.Disconnect();
            this.UpdateStatus(DownloadStatus.Error, ErrorMessageHelper.FromResponse(in message));
          }
          else
          {
            // A non-error termination after the first reply means the server closed the stream.
            // While still connected, a fresh advise is sent and ServerDisconnected is raised. A
            // termination on the first reply is handled by the snapshot path instead.
            if (!nextMessageIsInitial && message.ResponseCode.IsStreamTermination && !message.ResponseCode.IsError && this._connectionInstance != null)
            {
              this.SendRequest();
              this.ServerDisconnected?.Invoke(this);
            }
            else
            {
              // Handler exceptions latch the instance through OnException instead of propagating
              // to the connection.
              try
              {
                if (nextMessageIsInitial)
                  this.OnInitialMessage(message);
                else
                  this.OnUpdateMessage(message);
              }
              catch (Exception ex)
              {
                this.OnException(ex);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// With the instance dropped, a stream termination no longer re-subscribes until OnConnected
    /// supplies a new instance.
    /// </summary>
    private void OnConnectionLost()
    {
      this._connectionInstance = (AsyncServerConnectionInstance) null;
      this.DownloadStatus = DownloadStatus.Waiting;
    }

    /// <summary>
    /// The error is compared by reference. If either value differs, both setters run and fire their
    /// own notifications, then one all-properties notification follows.
    /// </summary>
    protected void UpdateStatus(DownloadStatus status, ErrorMessage errorDescription = null)
    {
      if (this.DownloadStatus == status && (object) this.ErrorDescription == (object) errorDescription)
        return;
      this.DownloadStatus = status;
      this.ErrorDescription = errorDescription;
      PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
      if (propertyChanged == null)
        return;
      NotifyPropertyChangedHelpers.RaiseAllPropertiesChanged(propertyChanged, this);
    }

    /// <summary>
    /// Defers the action while the snapshot loads, so connection changes are not applied mid-merge;
    /// otherwise the action runs at once on the caller's thread.
    /// </summary>
    protected void Execute(Action action)
    {
      if (this._processingInitialUpdate)
        this._unprocessedAction.Add(action);
      else
        action();
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Calls Init on each column's transformer, in descriptor order.
    /// </summary>
    protected void InitTransformers()
    {
      foreach (ValueTransformerInfo transformerInfo in this._transformerInfos)
        transformerInfo.Transformer.Init();
    }

    /// <summary>
    /// Filters ExtractRows down to rows holding at least one value.
    /// </summary>
    private static IEnumerable<ReadOnlySlice<FieldValue>> ExtractNonEmptyRows(BinaryPayload payload)
    {
      foreach (ReadOnlySlice<FieldValue> readOnlySlice in ExtractRows(payload))
      {
        if (readOnlySlice.Length != 0)
          yield return readOnlySlice;
      }
    }

    /// <summary>
    /// Slices the flat payload row by row: row r covers Columns values starting at r*Columns. For
    /// example, with 4 columns, row 2 covers indices 8 to 11. The payload is read lazily as the
    /// consumer enumerates.
    /// </summary>
    private static IEnumerable<ReadOnlySlice<FieldValue>> ExtractRows(BinaryPayload payload)
    {
      int row = 0;
      while (row < payload.Rows)
      {
        yield return payload.Data.ToReadOnlySlice<FieldValue>(row * payload.Columns, payload.Columns);
        ++row;
      }
    }

    /// <summary>
    /// Always clears the table first. An error reply publishes status and a reset at once; a
    /// success parses the snapshot off-thread and finishes on the captured context.
    /// </summary>
    private void OnInitialMessage(ResponseMessage message)
    {
      this._resultsTable.Clear();
      if (message.ResponseCode.IsError)
      {
        this.ErrorDescription = ErrorMessageHelper.FromResponse(message);
        this.DownloadStatus = DownloadStatus.Error;
        this.FireReset();
      }
      else
      {
        // Set before the task starts, so messages and connection callbacks that arrive meanwhile
        // are queued.
        this._processingInitialUpdate = true;
        Task.Factory.StartNew((Action) (() =>
        {
          // The rows are enumerated lazily inside AddRows, so the parsing also runs on the
          // background thread.
          IEnumerable<ReadOnlySlice<FieldValue>> rows = DynamicLiveCollectionQueryResult<TKey>.ExtractNonEmptyRows(message.AsBinary());
          this.AddRows(rows);
        })).ContinueWith((Action<Task>) (dataTable => SynchronizationHelpers.SafePost(this._context, (SendOrPostCallback) (state =>
        {
          // A disposed instance drops the merge; the queue and the loading flag are left as they
          // are.
          if (this._disposed)
            return;
          // The status setters below still notify directly. When the token's depth returns to
          // zero, after the queued work has run, ErrorDescription and DownloadStatus are announced
          // again and a reset is fired.
          using (new DynamicLiveCollectionQueryResult<TKey>.EventSupressionToken(this))
          {
            try
            {
              dataTable.Wait();
              this.ErrorDescription = (ErrorMessage) null;
              this.DownloadStatus = DownloadStatus.OK;
            }
            catch (AggregateException ex)
            {
              ex.Handle((Func<Exception, bool>) (e =>
              {
                this.OnException(e);
                return true;
              }));
            }
            finally
            {
              // If the snapshot reply also ended the stream and a connection is present, a new
              // advise is sent; queued messages from the old stream then no longer match the
              // current id.
              if (message.ResponseCode.IsStreamTermination && this._connectionInstance != null)
                this.SendRequest();
            }
            // Cleared before replay so that Execute runs queued actions directly. The list is
            // copied and emptied first, so replayed work that queues again does not alter the
            // loop.
            this._processingInitialUpdate = false;
            Action[] actionArray = this._unprocessedAction.ToArray();
            this._unprocessedAction.Clear();
            foreach (Action action in actionArray)
              this.Execute(action);
          }
        }), (object) null)));
      }
    }

    /// <summary>
    /// An error update only changes the status and leaves the rows in place.
    /// </summary>
    private void OnUpdateMessage(in ResponseMessage message)
    {
      if (message.ResponseCode.IsError)
      {
        this.ErrorDescription = ErrorMessageHelper.FromResponse(in message);
        this.DownloadStatus = DownloadStatus.Error;
      }
      else
      {
        switch (this._updateStrategy)
        {
          case LiveQueryUpdateStrategy.ApplyUpdates:
              // Under ApplyUpdates, updates that arrive before any rows exist are ignored;
              // otherwise every row goes to UpdateExisting.
              if (this._resultsTable.Count <= 0)
                break;
            BinaryPayload payload1 = message.AsBinary();
            IEnumerable<ReadOnlySlice<FieldValue>> rows1 = DynamicLiveCollectionQueryResult<TKey>.ExtractRows(payload1);
            this.UpdateExisting(rows1);
            break;
          // Any other strategy rebuilds the table from the update and fires a reset.
          default:
              this._resultsTable.Clear();
            BinaryPayload payload2 = message.AsBinary();
            IEnumerable<ReadOnlySlice<FieldValue>> rows2 = DynamicLiveCollectionQueryResult<TKey>.ExtractNonEmptyRows(payload2);
            this.AddRows(rows2);
            this.FireReset();
            break;
        }
      }
    }

    private void IncEventSupressionDepth()
    {
      ++this._supressDepthCounter;
    }

    /// <summary>
    /// Throws on an unbalanced exit. At the outermost exit it re-announces the error and status and
    /// fires a reset, so bound views refresh once more.
    /// </summary>
    private void DecEventSupressionDepth()
    {
      if (this._supressDepthCounter == 0)
        throw new InvalidOperationException("Decrementing event-suppression counter below zero.");
      int num = this._supressDepthCounter - 1;
      this._supressDepthCounter = num;
      if (num != 0)
        return;
      PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
      if (propertyChanged != null)
      {
        PropertyChangedEventArgs e = new PropertyChangedEventArgs("ErrorDescription");
        propertyChanged(this, e);
        e = new PropertyChangedEventArgs("DownloadStatus");
        propertyChanged(this, e);
      }
      this.FireReset();
    }

    /// <summary>
    /// Latches the instance, so later messages are ignored until SendRequest clears the latch. The
    /// table is emptied, but no reset is fired here.
    /// </summary>
    private void OnException(Exception ex)
    {
      this._nonsensicalMessageReceived = true;
      this.ErrorDescription = (ErrorMessage) new InternalErrorMessage(ex);
      this.DownloadStatus = DownloadStatus.Error;
      this._resultsTable.Clear();
    }

    /// <summary>
    /// Raises the collection reset, a Count property change and a list reset together, so every
    /// kind of binding refreshes.
    /// </summary>
    private void FireReset()
    {
      this.CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
      this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Count"));
      this.ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
    }

    private string ToDebugString()
    {
      return new StringBuilder(nameof(DynamicLiveCollectionQueryResult<TKey>)).Append(": ").Append("ID=").Append(this._currentConnectionInstanceStreamId).Append(' ').Append(this._serviceName).Append('/').Append(this._adviseRequest).Append("; Fields: ").Append(this._fields).Append("; Conditions: ").Append(this._condition).ToString();
    }

    /// <summary>
    /// Routed through Execute, so a reconnect during snapshot loading is applied after the merge;
    /// it then stores the instance and sends a fresh advise.
    /// </summary>
    public void OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
    {
      this.Execute((Action) (() =>
      {
        this._connectionInstance = connectionInstance;
        this.SendRequest();
      }));
    }

    /// <summary>
    /// Unregisters first. The unadvise is sent only when an instance is present, and the instance
    /// is then dropped, so a stream termination no longer triggers SendRequest.
    /// </summary>
    private void Disconnect()
    {
      this._connection.RemoveListener((AsyncServerConnectionListener) this);
      if (this._connectionInstance == null)
        return;
      this._connectionInstance.SendUnadvise(this._currentConnectionInstanceStreamId, this._serviceName, this._unadviseRequest, this._fields, this._condition, new int?());
      this._connectionInstance = (AsyncServerConnectionInstance) null;
    }

    /// <summary>
    /// Also queued during snapshot loading, which keeps connects and disconnects in arrival order.
    /// </summary>
    public void OnDisconnected(ReconnectReason reason)
    {
      this.Execute(new Action(this.OnConnectionLost));
    }

    public void OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
    {
    }

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public event ListChangedEventHandler? ListChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    public event ServerDisconnectedEventHandler? ServerDisconnected;

    public DownloadStatus DownloadStatus
    {
      get => this._status;
      // Raises a notification only when the value changes.
      private set
      {
        if (this._status == value)
          return;
        this._status = value;
        PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
        if (propertyChanged == null)
          return;
        NotifyPropertyChangedHelpers.Invoke(propertyChanged, this, "DownloadStatus");
      }
    }

    public ErrorMessage? ErrorDescription
    {
      get => this._errorDescription;
      private set
      {
        // Reference comparison: an equal but distinct message object still notifies.
        if ((object) this._errorDescription == (object) value)
          return;
        this._errorDescription = value;
        PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
        if (propertyChanged == null)
          return;
        NotifyPropertyChangedHelpers.Invoke(propertyChanged, this, "ErrorDescription");
      }
    }

    public DataTableRow<TKey> this[int index]
    {
      get => this._resultsTable[index];
      // Rows are read-only through the list interfaces, so writes throw.
      set => throw new NotSupportedException();
    }

    object IList.this[int index]
    {
      get => this[index];
      set => throw new NotSupportedException();
    }

    DataTableRow<TKey> IIndexedQuery<DataTableRow<TKey>>.this[int index] => throw new NotImplementedException();

    public int Count => this._resultsTable.Count;

    public bool IsReadOnly => true;

    public bool AllowNew => false;

    public bool AllowEdit => false;

    public bool AllowRemove => false;

    public bool SupportsChangeNotification => true;

    public bool SupportsSearching => false;

    public bool SupportsSorting => false;

    public bool IsSorted => false;

    public PropertyDescriptor SortProperty => (PropertyDescriptor) null;

    public ListSortDirection SortDirection => ListSortDirection.Ascending;

    public bool IsFixedSize => false;

    public object SyncRoot => this;

    public bool IsSynchronized => false;

    public void Add(DataTableRow<TKey> item)
    {
      throw new NotImplementedException();
    }

    public int Add(object value)
    {
      throw new NotImplementedException();
    }

    public void AddIndex(PropertyDescriptor property)
    {
      throw new NotImplementedException();
    }

    public object AddNew()
    {
      throw new NotImplementedException();
    }

    public void ApplySort(PropertyDescriptor property, ListSortDirection direction)
    {
      throw new NotImplementedException();
    }

    public void Clear()
    {
      this._resultsTable.Clear();
    }

    public bool Contains(DataTableRow<TKey> item)
    {
      // _resultsTable is null when the constructor caught a QueryException, so lookups report
      // absent instead of throwing.
      return this._resultsTable?.Contains<DataTableRow<TKey>>(item) ?? false;
    }

    public bool Contains(object value)
    {
      return value is DataTableRow<TKey> dataTableRow && this.Contains(dataTableRow);
    }

    public void CopyTo(DataTableRow<TKey>[] array, int arrayIndex)
    {
      throw new NotImplementedException();
    }

    public void CopyTo(Array array, int index)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Runs once. The subclass hook runs first, then the handlers are dropped so no later
    /// notification reaches subscribers, then the listener is removed and the stream unadvised.
    /// </summary>
    public void Dispose()
    {
      if (!this._disposed)
      {
        this.Dispose(true);
        this.PropertyChanged = (PropertyChangedEventHandler) null;
        this.CollectionChanged = (NotifyCollectionChangedEventHandler) null;
        this.ListChanged = (ListChangedEventHandler) null;
        this.Disconnect();
        this._disposed = true;
        GC.SuppressFinalize(this);
      }
    }

    public int Find(PropertyDescriptor property, object key)
    {
      throw new NotImplementedException();
    }

    public IEnumerator<DataTableRow<TKey>> GetEnumerator()
    {
      // Falls back to an empty enumerator when the table was never created.
      DataTableRowEnumerator<TKey>? nullable = this._resultsTable?.GetEnumerator();
      return !nullable.HasValue ? (IEnumerator<DataTableRow<TKey>>) EmptyEnumerator<DataTableRow<TKey>>.Instance : (IEnumerator<DataTableRow<TKey>>) nullable.GetValueOrDefault();
    }

    IEnumerator IEnumerable.GetEnumerator() => (IEnumerator) this.GetEnumerator();

    /// <summary>
    /// Returns -1 when the table was never created.
    /// </summary>
    public int IndexOf(DataTableRow<TKey> item) => this._resultsTable?.IndexOf(item) ?? -1;

    public int IndexOf(object value)
    {
      return value is DataTableRow<TKey> dataTableRow ? this.IndexOf(dataTableRow) : -1;
    }

    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void Insert(int index, DataTableRow<TKey> item)
    {
      throw new NotImplementedException();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public void Insert(int index, object value)
    {
      throw new NotImplementedException();
    }

    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool Remove(DataTableRow<TKey> item)
    {
      throw new NotImplementedException();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public void Remove(object value)
    {
      throw new NotImplementedException();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public void RemoveAt(int index)
    {
      throw new NotImplementedException();
    }

    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void RemoveIndex(PropertyDescriptor property)
    {
      throw new NotImplementedException();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public void RemoveSort()
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Yields only columns that have a transformer, keeping each column's position. For example,
    /// transformers on descriptors 0 and 2 give column indexes 0 and 2.
    /// </summary>
    private static IEnumerable<ValueTransformerInfo> FromDescriptors(IList<FidDescriptor> descriptors)
    {
      for (int i = 0; i < descriptors.Count; ++i)
      {
        FieldValueTransformer transformer = descriptors[i].Transformer;
        if (transformer != null)
          yield return new ValueTransformerInfo(i, transformer);
      }
    }

    /// <summary>
    /// Pairs a transformer with the index of the table column it applies to.
    /// </summary>
    protected struct ValueTransformerInfo
    {
      public int ColumnIndex { get; }

      public FieldValueTransformer Transformer { get; }

      public ValueTransformerInfo(int columnIndex, FieldValueTransformer transformer)
      {
        this.ColumnIndex = columnIndex;
        this.Transformer = transformer;
      }
    }

    /// <summary>
    /// Used in a using block, so the depth is decremented even if the body throws.
    /// </summary>
    private struct EventSupressionToken : IDisposable
    {
      private readonly DynamicLiveCollectionQueryResult<TKey> _result;

      public EventSupressionToken(DynamicLiveCollectionQueryResult<TKey> result)
      {
        this._result = result;
        this._result.IncEventSupressionDepth();
      }

      public void Dispose()
      {
        this._result.DecEventSupressionDepth();
      }
    }
  }
}
