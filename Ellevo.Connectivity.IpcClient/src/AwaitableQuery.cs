using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
	/// <summary>
	/// The query started with one of the methods of <see cref="ServerConnectionExtensions"/>.
	/// It's not necessary to create these explicitly. After specifying an overridden set of fields or a
	/// non-default cancellation token you can call <c>Select</c> on this instance to run the required query.
	/// </summary>
	public readonly struct AwaitableQuery<T>
	{
		private readonly IAsyncServerConnection _connection;
		private readonly string _serviceName;
		private readonly string _requestName;
		private readonly string _fieldsOverride;
		private readonly FieldValue[,] _dataBlock;
		private readonly int? _queryVersion;
		private readonly CancellationToken _cancellationToken;

		internal AwaitableQuery(IAsyncServerConnection connection, string serviceName, string requestName,
			string fieldsOverride = null, FieldValue[,] dataBlock = null, int? queryVersion = null,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			_connection = connection ?? throw new System.ArgumentNullException("connection");
			_serviceName = serviceName ?? throw new System.ArgumentNullException("serviceName");
			_requestName = requestName ?? throw new System.ArgumentNullException("requestName");
			_fieldsOverride = fieldsOverride;
			_dataBlock = dataBlock;
			_cancellationToken = cancellationToken;
			_queryVersion = queryVersion;
		}

		/// <summary>
		/// Specifies the query-version note for the <see cref="QueryExceptionCode.QueryVersionMismatch"/> exception.
		/// See <see cref="QueryVersionDemoTable"/>.
		/// </summary>
		public AwaitableQuery<T> QueryVersion(int? version) => new AwaitableQuery<T>(_connection, _serviceName, _requestName, _fieldsOverride, _dataBlock, version, _cancellationToken);

		/// <summary>
		/// Overrides the list of columns to transfer from the server by explicitly naming the required columns.
		/// The given lambda must be a simple member name return.
		/// </summary>
		public AwaitableQuery<T> OverrideSendFields<R>(Expression<System.Func<T, R>> selector)
		{
			if (selector == null)
				throw new System.ArgumentNullException("selector");
			if (_fieldsOverride != null)
				throw new System.Exception("Fields already overriden.");
			var properties = QueryUtilities.GetUsedFields(selector);
			var fieldsQueryString = QueryUtilities.CreateFieldsQueryString(properties);
			return OverrideSendFields(fieldsQueryString);
		}

		/// <summary>
		/// Overrides the list of columns to transfer from the server by explicitly passing in the string
		/// representation of the column list.
		/// </summary>
		public AwaitableQuery<T> OverrideSendFields(string fieldsOverride)
		{
			if (fieldsOverride == null)
				throw new System.ArgumentNullException("fieldsOverride");
			if (_fieldsOverride != null)
				throw new System.Exception("Fields already overriden.");
			return new AwaitableQuery<T>(_connection, _serviceName, _requestName, fieldsOverride, _dataBlock, _queryVersion, _cancellationToken);
		}

		/// <summary>
		/// Submits the given data block with the query instead of the standard condition string and/or
		/// a custom condition string.
		/// </summary>
		public AwaitableQuery<T> WithDataBlock(FieldValue[,] dataBlock)
		{
			if (_dataBlock != null)
				throw new System.Exception("Already have a data block.");
			return new AwaitableQuery<T>(_connection, _serviceName, _requestName, _fieldsOverride, dataBlock, _queryVersion, _cancellationToken);
		}

		/// <summary>
		/// Specifies a custom ObveTia-specific condition string. See <see cref="Where(Expression{System.Func{T, bool}})"/> for
		/// a more strongly-typed, LINQ-like experience.
		/// </summary>
		public AwaitableQueryWithCustomCondition<T> Where(string condition) => new AwaitableQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, condition, _fieldsOverride, _dataBlock, _queryVersion, _cancellationToken);

		/// <summary>
		/// Adds a lambda-specified condition to the request. Multiple invocations of this method add a
		/// logical AND between each condition. For example, the following expression:
		/// <code>
		/// .Where(c =>
		///   (c.New_LdtCity == "RIVERTON") &amp;&amp;
		///   c.Cate == "AR" &amp;&amp;
		///   contains(c.New_ADDRESS2, "SUITE 1"))
		/// </code>
		/// ... is roughly equivalent to the following standard query condition:
		/// <code>
		/// New_LdtCity=RIVERTON,Cate=AR,contains(New_ADDRESS2,"SUITE 1")
		/// </code>
		/// <para>
		/// This method can only convert after the condition string is used against a simple member name and constant
		/// before or after the <see cref="string.Contains"/> method.The only LINQ family of methods supported are
		/// <see cref="string.Contains(string)"/> . The only comparison operator supported is <see cref="ExpressionType.Equal"/>,
		/// but multiple strings can be specified (so the list produces an implied logical OR between each instance). The
		/// only constant type allowed is <see cref="string"/>.
		/// </para>
		/// <para>
		/// For example, the lambda <c>mFile => (mFile.IBURO == "AR" | mFile.IBURO == "MG") &amp; mFile.New_LdtCity == "RIVERTON"</c>
		/// is roughly equivalent to the following standard query condition:
		/// <code>
		/// ACCOUNT.New_LdtCity=RIVERTON ,(IBURO="*AR",IBURO="*MG")
		/// </code>
		/// </para>
		/// </summary>
		public AwaitableQueryWithPredicateCondition<T> Where(Expression<System.Func<T, bool>> predicate) => new AwaitableQueryWithPredicateCondition<T>(_connection, _serviceName, _requestName, predicate, _fieldsOverride, _dataBlock, _queryVersion, _cancellationToken);

		/// <summary>
		/// Specifies an explicit <see cref="CancellationToken"/> to use to cancel this query.
		/// Throws an exception if the cancellation token is already specified by one
		/// of the overloads of this class.
		/// </summary>
		public AwaitableQuery<T> WithCancellation(CancellationToken cancellationToken)
		{
			if (!_cancellationToken.Equals(default(CancellationToken)))
				throw new System.Exception("Cancellation token is already specified.");
			return new AwaitableQuery<T>(_connection, _serviceName, _requestName, _fieldsOverride, _dataBlock, _queryVersion, cancellationToken);
		}

		/// <summary>
		/// Gets the condition string that will be sent with this query. This is only for
		/// assistance with debugging.
		/// </summary>
		public string GetConditionString() => QueryUtilities.GetConditionForQueryVersion(_queryVersion);

		/// <summary>
		/// Runs the query and projects each resulting row with the given selector. Example:
		/// </summary>
		/// <example>
		/// <code>
		/// async Task UseQuery(ILocalAccess localAccess)
		/// {
		///   var mapCode = "01";
		///   var source = await localAccess
		///     .Query("CommandCenter", "SQL_MSTR_Q1")
		///     .Where(c => c.IBUAGN == mapCode)
		///     .WithCancellation(GetCancellationToken())
		///     .Select(c => new PropertyData { ibuagn = c.IBUAGN, Address = c.DESCR });
		/// }
		///</code>
		/// </example>
		public Task<IEnumerable<R>> Select<R>(Expression<System.Func<T, R>> selector, CancellationToken? cancellationToken = null) => MakeTask(
			_connection,
			_serviceName,
			_requestName,
			GetConditionString() ?? string.Empty,
			selector,
			_dataBlock,
			_fieldsOverride,
			cancellationToken ?? _cancellationToken
		);

		internal static Task<IEnumerable<R>> MakeTask<R>(IAsyncServerConnection connection,
			string serviceName,
			string requestName,
			string condition,
			Expression<System.Func<T, R>> selector,
			FieldValue[,] dataBlock,
			string fieldsOverride,
			CancellationToken cancellationToken)
		{
			if (selector == null)
				throw new System.ArgumentNullException("selector");
			if (cancellationToken.IsCancellationRequested)
			{
				var tcs = new TaskCompletionSource<IEnumerable<R>>();
				tcs.SetCanceled();
				return tcs.Task;
			}

			var properties = QueryUtilities.GetUsedFields(selector);
			var fieldList = fieldsOverride ?? QueryUtilities.CreateFieldsQueryString(properties);
			var deserializer = TableDataDeserializer.CreateRowDeserializer(selector, properties);
			var awaitable = new AwaitableQueryResultImpl<R>(connection, serviceName, requestName, condition, fieldList, dataBlock, deserializer, cancellationToken);

			return awaitable.Task;
		}

		private sealed class AwaitableQueryResultImpl<R> : SynchronizationContext, AsyncServerConnectionListener, ICredentialsExpirationListener
		{
			private readonly IAsyncServerConnection _connection;
			private readonly string _serviceName;
			private readonly string _requestName;
			private readonly string _condition;
			private readonly string _fieldList;
			private readonly FieldValue[,] _dataBlock;
			private readonly RowDeserializerType<R> _deserializer;
			private readonly CancellationToken _cancellationToken;
			private readonly CancellationTokenRegistration _cancellationTokenRegistration;
			private readonly TaskCompletionSource<IEnumerable<R>> _taskCompletionSource = new TaskCompletionSource<IEnumerable<R>>();
			private readonly object _syncRoot = new object();
			private QueueNode _invocationListTail;
			private bool _queueHandlerPosted;
			private int _streamId = -1;

			public AwaitableQueryResultImpl(IAsyncServerConnection connection, string serviceName, string requestName, string condition, string fieldList, FieldValue[,] dataBlock,
				RowDeserializerType<R> deserializer, CancellationToken cancellationToken)
			{
				_connection = connection ?? throw new System.ArgumentNullException("connection");
				_serviceName = serviceName ?? throw new System.ArgumentNullException("serviceName");
				_requestName = requestName ?? throw new System.ArgumentNullException("requestName");
				_condition = condition ?? throw new System.ArgumentNullException("condition");
				_fieldList = fieldList ?? throw new System.ArgumentNullException("fieldList");
				_deserializer = deserializer ?? throw new System.ArgumentNullException("deserializer");
				_dataBlock = dataBlock;
				_cancellationToken = cancellationToken;
				if (_cancellationToken.IsCancellationRequested)
				{
					_taskCompletionSource.SetCanceled();
					return;
				}
				_cancellationTokenRegistration = _cancellationToken.Register(OnOperationCancelled, false);
				_connection.AddListener(this, this);
			}

			public Task<IEnumerable<R>> Task => _taskCompletionSource.Task;

			void AsyncServerConnectionListener.OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason) => HandleConnected(connectionInstance);
			void AsyncServerConnectionListener.OnDisconnected(ReconnectReason reason)
			{
			}

			void AsyncServerConnectionListener.OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
			{
				if (_taskCompletionSource.TrySetException(new LoginException(errorCode, errorMessage)))
					RemoveListeners();
			}

			void ICredentialsExpirationListener.OnCredentialsExpired(AsyncServerConnectionInstance connectionInstance)
			{
				var isCredentialsExpired = (_serviceName == KnownRequests.ChangePassword.Service) && (_requestName == KnownRequests.ChangePassword.Request);

				if (isCredentialsExpired)
					HandleConnected(connectionInstance);
			}

			private void HandleConnected(AsyncServerConnectionInstance connectionInstance)
			{
				_streamId = IdGenerator.Generate();
				connectionInstance.Send(_streamId, _serviceName, _requestName, _fieldList, _condition, QueryUtilities.ToGv5Block(_dataBlock), OnResponseReceived, this);
			}

			private void RemoveListeners()
			{
				_cancellationTokenRegistration.Dispose();
				_connection.RemoveListener(this);
			}

			private void OnResponseReceived(in ResponseMessage msg)
			{
				if (_cancellationToken.IsCancellationRequested)
					return;

				if (TraceSwitches.DecodedResponses.TraceInfo)
					TraceHelpers.TraceDecodedResponse(in msg, _deserializer, $"Received response for stream {msg.StreamId}: {_serviceName}/{_requestName}/{_fieldList}/{_condition}");

				if (msg.StreamId != _streamId)
				{
					Trace.TraceError($"Stray response message in {nameof(AwaitableQuery<T>)}: expected {_streamId} but got {msg.StreamId}");
					return;
				}
				if (msg.ResponseCode.IsInternalParsingError)
				{
					Trace.TraceWarning($"Detected response-parsing error on stream {_streamId} ({_serviceName}/{_requestName}/{_fieldList}/{_condition})");
					// This one will always be an error so fall through to that clause below...
				}

				if (msg.ResponseCode.IsError)
				{
					if (_taskCompletionSource.TrySetException(QueryExceptionHelper.FromResponse(in msg)))
						RemoveListeners();
				}
				else
				{
					if (_taskCompletionSource.TrySetResult(GetResults(msg, _deserializer)))
						RemoveListeners();
				}
			}

			private static IEnumerable<R> GetResults(ResponseMessage msg, RowDeserializerType<R> deserializer)
			{
				var payload = msg.AsBinary();
				var recordBuffer = new FieldValue[payload.Columns];
				for (var row = 0; row < payload.Rows; ++row)
				{
					System.Array.Copy(payload.Data, row * recordBuffer.Length, recordBuffer, 0, recordBuffer.Length);
					var fieldIndex = 0;
					bool hasMore;
					do
					{
						hasMore = false;
						yield return deserializer(recordBuffer, fieldIndex, ref hasMore);
						fieldIndex++;
					} while (hasMore);
				}
			}

			private void OnOperationCancelled()
			{
				if (_taskCompletionSource.TrySetCanceled())
					RemoveListeners();
			}

			public override void Post(SendOrPostCallback callback, object state)
			{
				lock (_syncRoot)
				{
					_invocationListTail = _invocationListTail?.Append(callback, state) ?? new QueueNode(callback, state);
					if (!_queueHandlerPosted)
					{
						_queueHandlerPosted = true;
						System.Threading.ThreadPool.QueueUserWorkItem(HandleCallbackQueue);
					}
				}
			}

			private void HandleCallbackQueue(object state)
			{
				lock (_syncRoot)
				{
					for (var node = _invocationListTail?.Next ?? _invocationListTail; node != null;)
					{
						if (ReferenceEquals(node, _invocationListTail))
							_invocationListTail = null;
						else
							_invocationListTail.SetNext(node.Next);
						try
						{
							Monitor.Exit(_syncRoot);
							node.Invoke();
						}
						finally
						{
							Monitor.Enter(_syncRoot);
						}
						node = _invocationListTail?.Next ?? _invocationListTail;
					}
					_invocationListTail = null;
					_queueHandlerPosted = false;
				}
			}

			private sealed class QueueNode
			{
				public readonly SendOrPostCallback Callback;
				public readonly object State;

				public QueueNode(SendOrPostCallback callback, object state)
					: this(null, callback, state)
				{
				}
				private QueueNode(QueueNode next, SendOrPostCallback callback, object state)
				{
					Next = next;
					Callback = callback;
					State = state;
				}

				public QueueNode Next { get; private set; }

				public QueueNode Append(SendOrPostCallback callback, object state) => Next = new QueueNode(Next ?? this, callback, state);
				public bool SetNext(QueueNode next) => (Next = ReferenceEquals(this, next) ? null : next) != null;

				public void Invoke() => Callback.Invoke(State);
			}
		}
	}

	/// <summary>
	/// Represents a specialized <see cref="AwaitableQuery{T}"/> with a <c>where</c> clause.
	/// It's not necessary to create these explicitly. After specifying an overridden set of fields or a
	/// non-default cancellation token you can call <c>Select</c> on this instance to run the required query.
	/// </summary>
	public readonly struct AwaitableQueryWithCustomCondition<T>
	{
		private readonly IAsyncServerConnection _connection;
		private readonly string _serviceName;
		private readonly string _requestName;
		private readonly string _fieldsOverride;
		private readonly string _condition;
		private readonly FieldValue[,] _dataBlock;
		private readonly int? _queryVersion;
		private readonly CancellationToken _cancellationToken;

		internal AwaitableQueryWithCustomCondition(IAsyncServerConnection connection, string serviceName,
			string requestName, string condition, string fieldsOverride = null, FieldValue[,] dataBlock = null,
			int? queryVersion = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			_connection = connection ?? throw new System.ArgumentNullException("connection");
			_serviceName = serviceName ?? throw new System.ArgumentNullException("serviceName");
			_requestName = requestName ?? throw new System.ArgumentNullException("requestName");
			_condition = condition;
			_fieldsOverride = fieldsOverride;
			_dataBlock = dataBlock;
			_queryVersion = queryVersion;
			_cancellationToken = cancellationToken;
		}

		/// <summary>
		/// Specifies the query-version note for the <see cref="QueryExceptionCode.QueryVersionMismatch"/> exception.
		/// See <see cref="QueryVersionDemoTable"/>.
		/// </summary>
		public AwaitableQueryWithCustomCondition<T> QueryVersion(int? version) => new AwaitableQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, _condition, _fieldsOverride, _dataBlock, version, _cancellationToken);

		/// <summary>
		/// Overrides the list of columns to transfer from the server by explicitly naming the required columns.
		/// The given lambda must be a simple member name return.
		/// </summary>
		public AwaitableQueryWithCustomCondition<T> OverrideSendFields<R>(Expression<System.Func<T, R>> selector)
		{
			if (selector == null)
				throw new System.ArgumentNullException("selector");
			if (_fieldsOverride != null)
				throw new System.Exception("Fields already overriden.");
			var properties = QueryUtilities.GetUsedFields(selector);
			var fieldsQueryString = QueryUtilities.CreateFieldsQueryString(properties);
			return OverrideSendFields(fieldsQueryString);
		}

		/// <summary>
		/// Overrides the list of columns to transfer from the server by explicitly passing in the string
		/// representation of the column list.
		/// </summary>
		public AwaitableQueryWithCustomCondition<T> OverrideSendFields(string fieldsOverride)
		{
			if (fieldsOverride == null)
				throw new System.ArgumentNullException("fieldsOverride");
			if (_fieldsOverride != null)
				throw new System.Exception("Fields already overriden.");
			return new AwaitableQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, _condition, fieldsOverride, _dataBlock, _queryVersion, _cancellationToken);
		}

		/// <summary>
		/// Submits the given data block with the query instead of the standard condition string and/or
		/// a custom condition string.
		/// </summary>
		public AwaitableQueryWithCustomCondition<T> WithDataBlock(FieldValue[,] dataBlock)
		{
			if (_dataBlock != null)
				throw new System.Exception("Already have a data block.");
			return new AwaitableQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, _condition, _fieldsOverride, dataBlock, _queryVersion, _cancellationToken);
		}

		/// <summary>
		/// Specifies a custom ObveTia-specific condition string. If a condition is already present,
		/// the new one is appended to it, separated by a comma.
		/// </summary>
		public AwaitableQueryWithCustomCondition<T> Where(string condition)
		{
			if (string.IsNullOrEmpty(_condition))
				return new AwaitableQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, condition, _fieldsOverride, _dataBlock, _queryVersion, _cancellationToken);
			else if (string.IsNullOrEmpty(condition))
				return this;
			else
			{
				var cond = _condition + "," + condition;
				return new AwaitableQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, cond, _fieldsOverride, _dataBlock, _queryVersion, _cancellationToken);
			}
		}

		/// <summary>
		/// Specifies an explicit <see cref="CancellationToken"/> to use to cancel this query.
		/// Throws an exception if the cancellation token is already specified by one
		/// of the overloads of this class.
		/// </summary>
		public AwaitableQueryWithCustomCondition<T> WithCancellation(CancellationToken cancellationToken)
		{
			if (!_cancellationToken.Equals(default(CancellationToken)))
				throw new System.Exception("Cancellation token is already specified.");
			return new AwaitableQueryWithCustomCondition<T>(_connection, _serviceName, _requestName, _condition, _fieldsOverride, _dataBlock, _queryVersion, cancellationToken);
		}

		/// <summary>
		/// Gets the condition string that will be sent with this query. This is only for
		/// assistance with debugging.
		/// </summary>
		public string GetConditionString() => QueryUtilities.AppendQueryVersionCondition(_condition, _queryVersion);

		/// <summary>
		/// Runs the query and projects each resulting row with the given selector. Example:
		/// </summary>
		/// <example>
		/// <code>
		/// async Task UseQuery(ILocalAccess localAccess)
		/// {
		///   var source = await localAccess
		///     .Query("CommandCenter", "SQL_MSTR_Q1")
		///     .Where("IBUAGN=01")
		///     .WithCancellation(GetCancellationToken())
		///     .Select(c => new PropertyData { ibuagn = c.IBUAGN, Address = c.DESCR });
		/// }
		///</code>
		/// </example>
		public Task<IEnumerable<R>> Select<R>(Expression<System.Func<T, R>> selector, CancellationToken? cancellationToken = null) => AwaitableQuery<T>.MakeTask(
			_connection,
			_serviceName,
			_requestName,
			GetConditionString() ?? string.Empty,
			selector,
			_dataBlock,
			_fieldsOverride,
			cancellationToken ?? _cancellationToken
		);
	}
}
