/*
 * Drives one single-object live subscription and owns the resulting object. The constructor builds
 * the object by running the compiled selector on a template T, attaches itself as its handler and
 * registers as a connection listener. Every connect sends a fresh advise request under a new
 * stream id. OnMessage drops stale streams, writes field values, sets status and re-subscribes
 * when the server ends the stream. Disposal removes the listener and sends the unadvise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.IpcClient
{
    internal class LiveDynamicQueryResult<T, R> : AsyncServerConnectionListener, IDynamicQueryHandler, IDisposable where T : new() where R : LiveDynamicObjectBase
    {
        private readonly IAsyncServerConnection _connection;
        private readonly string _serviceName;
        private readonly string _adviseRequest;
        private readonly string _unadviseRequest;
        private readonly Expression<Func<T, R>> _selector;

        private readonly string _fieldsString;
        private readonly string _conditionString;

        private AsyncServerConnectionInstance? _connectionInstance;
        private bool _nextMessageIsInitial;
        private int _currentConnectionInstanceStreamId = -1;
        private int? _cancelQueryCookie;
        /// <summary>
        /// Set after a processing exception so that later messages on the stream are ignored. Only
        /// the next request clears it.
        /// </summary>
        private bool _isCauterized;
        private bool _isDisposed;

        public LiveDynamicQueryResult(IAsyncServerConnection connection, string serviceName, string adviseRequest, string unadviseRequest,
                                      string? condition, IEnumerable<string> fields, Expression<Func<T, R>> selector)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _serviceName = serviceName ?? throw new ArgumentNullException(nameof(serviceName));
            _adviseRequest = adviseRequest ?? throw new ArgumentNullException(nameof(adviseRequest));
            _unadviseRequest = unadviseRequest ?? throw new ArgumentNullException(nameof(unadviseRequest));
            _selector = selector ?? throw new ArgumentNullException(nameof(selector));
            // Field names are lower-cased, so name lookups on the object must use lower case. The
            // context current on the constructing thread is captured and passed with the listener
            // and with every request.
            QueryFields = (fields ?? throw new ArgumentNullException(nameof(fields))).Select(static str => str.ToLowerInvariant()).ToReadOnlyArray();
            CapturedContext = SynchronizationContext.Current;

            var selectFunc = CompileCacher.CompileCached(_selector);
            Result = selectFunc(EmptyObjectTemplate<T>.Template);
            Result.QueryHandler = this;

            // A QueryException here becomes an error status, set directly without PropertyChanged
            // because no caller holds the object yet.
            try
            {
                _fieldsString = QueryUtilities.CreateFieldsQueryString(QueryFields);
                _conditionString = condition;
                _connection.AddListener(this, CapturedContext);
            }
            catch(QueryException e)
            {
                Result.SetErrorDirect(new QueryErrorMessage(e.Message));
            }
        }
       
        public R Result { get; }
        public ReadOnlyArray<string> QueryFields { get; }
        public SynchronizationContext? CapturedContext { get; }

        public void OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
        {
            _connectionInstance = connectionInstance;
            SendRequestMessage();
        }

        /// <summary>
        /// Keeps the field values; the next connect clears them in SendRequestMessage.
        /// </summary>
        public void OnDisconnected(ReconnectReason reason)
        {
            _connectionInstance = null;
            Result.UpdateStatus(DownloadStatus.Waiting, null);
        }

        public void OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
        {
            Result.SetError(new LoginFailedErrorMessage(errorMessage));
        }

        /// <summary>
        /// Each request gets a new stream id, so responses still in flight for an earlier request
        /// are rejected as stray. A disposed result sends nothing, and otherwise a current
        /// connection instance is required.
        /// </summary>
        private void SendRequestMessage()
        {
            if(_isDisposed) { return; }
            _isCauterized = false;
            _nextMessageIsInitial = true;
            _currentConnectionInstanceStreamId = IdGenerator.Generate();
            _cancelQueryCookie = _connectionInstance.AssumeNotNull().Send(_currentConnectionInstanceStreamId, _serviceName, _adviseRequest, _fieldsString,
                                                                          _conditionString, OnMessage, CapturedContext);
            Result.FieldsResetCallback();
            Result.SetSynchronizing();
        }

        /// <summary>
        /// The flag is consumed once the message is known to be of the current stream, so a stray
        /// message leaves it set, while an erroneous first message makes the next one count as an
        /// update.
        /// </summary>
        private void OnMessage(in ResponseMessage msg)
        {
            if(_isCauterized || _isDisposed) { return; }
            var isFirst = _nextMessageIsInitial;
            if(TraceSwitches.DecodedResponses.TraceInfo)
            {
                TraceHelpers.TraceDecodedResponse(in msg,
                     (isFirst ? "Received response for stream " : "Received update for stream ") + msg.StreamId + ": " +
                     _serviceName + "/" + _adviseRequest + "/" + _fieldsString + "/" + _conditionString);
            }
            if(msg.StreamId != _currentConnectionInstanceStreamId) // check for stray messages
            {
                Trace.TraceError(
                    "Stray response message in " + nameof(LiveDynamicQuery<T>) + ": expected " + _currentConnectionInstanceStreamId + " but got " + msg.StreamId);
                return;
            }
            _nextMessageIsInitial = false;
            if(msg.ResponseCode.IsInternalParsingError)
            {
                Trace.TraceWarning(
                    "Disconnecting stream " + _currentConnectionInstanceStreamId + " due to update parsing error (" +
                    _serviceName + "/" + _adviseRequest + "/" + _fieldsString + "/" + _conditionString + ")");
                Disconnect();
                Result.SetError(ErrorMessageHelper.FromResponse(in msg));
                return;
            }
            // A clean termination of an established stream while still connected re-subscribes at
            // once. A termination that arrives as the first message is handled as an ordinary
            // response.
            if(!isFirst && msg.ResponseCode.IsStreamTermination && !msg.ResponseCode.IsError && _connectionInstance != null)
            {
                SendRequestMessage();
                return;
            }
            try
            {
                if(msg.ResponseCode.IsError)
                {
                    Result.SetError(ErrorMessageHelper.FromResponse(in msg));
                    return;
                }
                var payload = msg.AsBinary();
                if(payload.Rows < 0)
                {
                    throw new InvalidOperationException("Malformed binary payload in response message: row count negative (" + payload.Rows + ").");
                }
                // Zero columns passes. Otherwise the column count must equal the field count: with
                // three fields, two columns throws and ends in an internal error.
                if(payload.Columns > 0 && payload.Columns != QueryFields.Length)
                {
                    throw new InvalidOperationException(
                        "Malformed binary payload in response message: expected " + QueryFields.Length + " fields but got " + payload.Columns + ".");
                }
                if(payload.Rows > 1)
                {
                    var error = new QueryErrorMessage("Query for a single object returned multiple results.");
                    Result.SetError(error);
                    if(TraceSwitches.DecodedResponses.TraceInfo)
                    {
                        TraceHelpers.TraceDecodedResponseError(error.ErrorMessage,
                             (isFirst ? "Error processing response for stream " : "Error processing update for stream ") + msg.StreamId + ": " +
                             _serviceName + "/" + _adviseRequest + "/" + _fieldsString + "/" + _conditionString);
                    }
                    return;
                }
                // Only the initial response sets OK, so a later update doesn't clear an Error set
                // earlier.
                Result.FieldsUpdatedCallback(new LiveDynamicQueryUpdate(payload.Data, skipEmpty: !isFirst));
                if(isFirst)
                {
                    Result.SetOk();
                }
            }
            catch(Exception e)
            {
                // Any exception here, including the payload checks above, stops handling until the
                // next request.
                _isCauterized = true;
                Result.SetError(new InternalErrorMessage(e));
            }
        }

        /// <summary>
        /// Removing the listener first means no later connect re-subscribes, so after a parsing
        /// error the object stays in Error.
        /// </summary>
        private void Disconnect()
        {
            _connection.RemoveListener(this);
            _connectionInstance?.SendUnadvise(_currentConnectionInstanceStreamId, _serviceName, _unadviseRequest, _fieldsString,
                                              _conditionString, _cancelQueryCookie);
            _connectionInstance = null;
        }

        public override string ToString()
        {
            return "LiveDynamicQueryResult " + _serviceName + ":" + _adviseRequest;
        }

        /// <summary>
        /// Idempotent. SendRequestMessage and OnMessage check the flag set here.
        /// </summary>
        void IDisposable.Dispose()
        {
            if(!_isDisposed)
            {
                Disconnect();
                _isDisposed = true;
            }
        }
    }
}
