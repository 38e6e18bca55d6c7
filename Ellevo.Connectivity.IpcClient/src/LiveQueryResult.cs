/*
 * Keeps one live object R in sync with a server subscription that is expected to return at most
 * one row. The constructor derives the field list, a row updater and an eraser from the selector
 * expression, then registers as a connection listener. Each OnConnected sends an advise request
 * under a fresh stream id, clears the object and marks it Synchronizing. OnMessage applies decoded
 * rows to the held R and resubscribes when an established stream ends gracefully. Errors go
 * through UpdateStatus, and Dispose and parsing errors both call Disconnect, which removes the
 * listener and unadvises the current stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// T is the row type the selector reads from; R is the object exposed through Result, built
    /// once from an empty template and then filled by the row updater on each update.
    /// </summary>
    internal class LiveQueryResult<T, R> : AsyncServerConnectionListener, IDisposable
            where T : new()
            where R : SingleLiveObject
    {
        private readonly IAsyncServerConnection _connection;
        private readonly string _serviceName;
        private readonly string _adviseRequest;
        private readonly string _unadviseRequest;
        private readonly string _fieldsOverride;

        private readonly Expression<Func<T, R>> _selector;
        private readonly Action<R> _resultEraser;
        private readonly RowUpdaterType<R> _updater;
        /// <summary>
        /// Number of fields the selector reads; a payload with a nonzero column count must match it
        /// exactly.
        /// </summary>
        private readonly int _fieldCount;
        private readonly Func<T, R> _selectorFunc;

        private AsyncServerConnectionInstance _connectionInstance;
        /// <summary>
        /// Starts at -1 and gets a new id on every request, so responses still arriving for an
        /// older stream count as stray and are dropped.
        /// </summary>
        private int _currentConnectionInstanceStreamId = -1;

        private readonly string _conditionString;
        private readonly string _fieldsString;

        private R _result;

        /// <summary>
        /// Set by every request and cleared by the first matching message, which separates the
        /// initial response from later updates.
        /// </summary>
        private bool _nextMessageIsInitial;
        private int? _cancelQueryCookie;
        /// <summary>
        /// Set after an exception while applying a message; later messages are ignored until the
        /// next request resets it.
        /// </summary>
        private bool _cauterized = false;
        private bool _disposed = false;

        public LiveQueryResult(IAsyncServerConnection connection, string serviceName, string adviseRequest, string unadviseRequest, string condition, Expression<Func<T, R>> selector, string fieldsOverride)
        {
            _connection = connection;
            _serviceName = serviceName;
            _adviseRequest = adviseRequest;
            _unadviseRequest = unadviseRequest;
            _fieldsOverride = fieldsOverride;
            _selector = selector;
            _selectorFunc = CompileCacher.CompileCached(selector);

            // Running the selector over an empty template gives an R with default values before
            // any data arrives, and the back-reference ties that object to this query.
            _result = _selectorFunc(EmptyObjectTemplate<T>.Template);
            _result._queryHandler = this;

            try
            {
                // The order of usedFields defines column indices: if the selector reads fields A
                // and B, column 0 goes to every member bound to A and column 1 to every member
                // bound to B.
                var usedFields = QueryUtilities.GetUsedFields(selector);
                _fieldCount = usedFields.Count;
                // An override changes only the string sent to the server; the column count check
                // and the column mapping still use the fields taken from the selector.
                _fieldsString = _fieldsOverride ?? QueryUtilities.CreateFieldsQueryString(usedFields);
                _conditionString = condition;

                var fieldToPropertyMap = TableDataDeserializer.MapFieldsToProperties(selector);

                _updater = TableDataDeserializer.CreateRowUpdater<R>(
                    usedFields.SelectMany((fld, index) => fieldToPropertyMap[fld].Select(member => new KeyValuePair<MemberInfo, int>(member, index))));
                // The eraser resets each distinct bound member and runs before every new
                // subscription, so a resubscribed stream starts without stale values.
                _resultEraser = TableDataDeserializer.CreateRowEraser<R>((from fld in usedFields
                                                                          from prop in fieldToPropertyMap[fld]
                                                                          select prop).Distinct());

                // Registration comes last, so a QueryException above leaves the object in Error
                // and no request is ever sent.
                _connection.AddListener(this, SynchronizationContext.Current);
            }
            catch (QueryException e)
            {
                _result.DownloadStatus = DownloadStatus.Error;
                _result.ErrorDescription = new QueryErrorMessage(e.Message);
            }
        }

        void AsyncServerConnectionListener.OnConnected(AsyncServerConnectionInstance connectionInstance, QuadeRex.ReconnectReason reason)
        {
            _connectionInstance = connectionInstance;
            // Runs on every connection, including reconnects, so each one opens a new stream.
            SendRequestMessage();
        }

        private void SendRequestMessage()
        {
            _nextMessageIsInitial = true;

            _currentConnectionInstanceStreamId = IdGenerator.Generate();
            _cancelQueryCookie = _connectionInstance.Send(
                _currentConnectionInstanceStreamId,
                _serviceName, _adviseRequest, _fieldsString, _conditionString,
                OnMessage);

            // Clearing data, setting Synchronizing and dropping the old error here makes a
            // resubscription look like a fresh load; the null property name follows the
            // INotifyPropertyChanged convention for "all properties changed".
            _resultEraser(_result);

            _result.DownloadStatus = DownloadStatus.Synchronizing;
            _result.ErrorDescription = null;
            _result.OnPropertyChanged((string)null);

            _cauterized = false;
        }

        void AsyncServerConnectionListener.OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
        {
            _result.DownloadStatus = DownloadStatus.Error;
            _result.ErrorDescription = new LoginFailedErrorMessage(errorMessage);
            _result.OnPropertyChanged((string)null);
        }

        void AsyncServerConnectionListener.OnDisconnected(QuadeRex.ReconnectReason reason)
        {
            // Existing data is kept and only the status moves to Waiting; clearing the instance
            // stops graceful terminations from resending and stops Disconnect from unadvising on a
            // dead connection.
            _connectionInstance = null;
            _result.DownloadStatus = DownloadStatus.Waiting;
            _result.OnPropertyChanged(nameof(DownloadStatus));
        }

        private void OnMessage(in ResponseMessage msg)
        {
            if (_cauterized || _disposed)
                return;

            var firstResponse = _nextMessageIsInitial;

            if (TraceSwitches.DecodedResponses.TraceInfo)
                TraceHelpers.TraceDecodedResponse(in msg, $"Received {(firstResponse ? "response" : "update")} for stream {msg.StreamId}: {_serviceName}/{_adviseRequest}/{_fieldsString}/{_conditionString}");

            // This check comes before _nextMessageIsInitial is cleared, so a stray message does
            // not use up the initial-response flag.
            if (msg.StreamId != _currentConnectionInstanceStreamId)
            {
                System.Diagnostics.Trace.TraceError($"Stray response message in {nameof(LiveQueryResult<T, R>)}: expected {_currentConnectionInstanceStreamId} but got {msg.StreamId}");
                // we do not cauterize this
                return;
            }

            _nextMessageIsInitial = false;

            // A parsing error ends the subscription for good; unlike a graceful termination, it
            // does not restart the stream.
            if (msg.ResponseCode.IsInternalParsingError)
            {
                System.Diagnostics.Trace.TraceWarning($"Disconnecting stream {_currentConnectionInstanceStreamId} due to update parsing error ({_serviceName}/{_adviseRequest}/{_fieldsString}/{_conditionString})");
                Disconnect();
                UpdateStatus(DownloadStatus.Error, ErrorMessageHelper.FromResponse(in msg));
            }
            else
            {
                // Only a graceful termination of an established stream restarts it, under a new
                // stream id. On the first response, or while disconnected, the message falls
                // through and is handled as data below.
                if (!firstResponse)
                {
                    if (msg.ResponseCode.IsStreamTermination)
                    {
                        if (!msg.ResponseCode.IsError)
                        {
                            // restart stream on any graceful termination
                            if (_connectionInstance != null)
                            {
                                SendRequestMessage();
                                return;
                            }
                        }
                    }
                }

                try
                {
                    if (msg.ResponseCode.IsError)
                    {
                        UpdateStatus(DownloadStatus.Error, ErrorMessageHelper.FromResponse(in msg));
                    }
                    else
                    {
                        var update = msg.AsBinary();

                        // Zero columns is allowed for empty updates. With three selected fields,
                        // three columns are accepted, while two columns throw and the stream is
                        // cauterized by the catch below.
                        if (update.Rows < 0)
                            throw new InvalidOperationException($"Malformed binary payload in response message: row count negative ({update.Rows}).");
                        if (update.Columns > 0 && update.Columns != _fieldCount)
                            throw new InvalidOperationException($"Malformed binary payload in response message: expected {_fieldCount} fields but got {update.Columns}.");

                        // Several rows set Error without cauterizing, so the stream stays
                        // subscribed and a later single-row update sets OK again.
                        if (update.Rows > 1)
                        {
                            var error = new QueryErrorMessage("Query for a single object returned multiple results.");

                            if (TraceSwitches.DecodedResponses.TraceInfo)
                                TraceHelpers.TraceDecodedResponseError(error.ErrorMessage, $"Error processing {(firstResponse ? "response" : "update")} for stream {msg.StreamId}: {_serviceName}/{_adviseRequest}/{_fieldsString}/{_conditionString}");

                            UpdateStatus(DownloadStatus.Error, error);
                        }
                        else
                        {
                            _result.ErrorDescription = null;
                            _result.DownloadStatus = DownloadStatus.OK;

                            // With zero rows the previous values stay, but the status still
                            // becomes OK.
                            if (update.Rows == 1)
                            {
                                // empty updates don't change the data

                                _updater(update.Data, ref _result);
                                AtomicUpdateableHelper<R>.CallOnUpdated(_result);
                            }

                            // Status and error are assigned above without notification; only the
                            // first response announces them here.
                            if (firstResponse)
                            {
                                _result.OnPropertyChanged(nameof(SingleLiveObject.ErrorDescription));
                                _result.OnPropertyChanged(nameof(SingleLiveObject.DownloadStatus));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including the payload checks above, sets Error and stops
                    // processing until the next request.
                    UpdateStatus(DownloadStatus.Error, new InternalErrorMessage(ex));
                    _cauterized = true;
                }
            }
        }

        private void UpdateStatus(DownloadStatus status, ErrorMessage errorDescription = null)
        {
            // Errors are compared by reference, so a new ErrorMessage instance counts as a change;
            // moving from Error to Error with a new message raises both notifications.
            var statusChanged = _result.DownloadStatus != status;
            var errorChanged = _result.ErrorDescription != errorDescription;

            _result.ErrorDescription = errorDescription;
            _result.DownloadStatus = status;

            if (statusChanged || (status == DownloadStatus.Error && errorChanged))
                _result.OnPropertyChanged(nameof(DownloadStatus));

            if (errorChanged)
                _result.OnPropertyChanged(nameof(SingleLiveObject.ErrorDescription));
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Repeat calls do nothing; once _disposed is set, OnMessage ignores late messages.
            if (!_disposed)
            {
                Disconnect();
                _disposed = true;
            }
        }

        private void Disconnect()
        {
            _connection.RemoveListener(this);
            // An unadvise is sent only while connected; the cookie is null if no request was ever
            // sent.
            _connectionInstance?.SendUnadvise(_currentConnectionInstanceStreamId, _serviceName, _unadviseRequest, _fieldsString, _conditionString, _cancelQueryCookie);
            _connectionInstance = null;
        }

        #endregion


        /// <summary>
        /// Available from construction on, before any data arrives.
        /// </summary>
        public R Result { get { return _result; } }
    }
}
