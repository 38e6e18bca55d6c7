/*
 * Runs one IPC query as a connection listener. Registering in the constructor leads to the request
 * being sent on each connect notification, and the first reply whose stream id matches is stored,
 * after which the listener is removed. Status and error changes raise PropertyChanged, and a
 * finished query raises both ResponseReceived events followed by a CollectionChanged Reset.
 * Enumerating the instance decodes rows lazily from the stored reply through the row deserializer,
 * which may yield several items per row. Refresh re-registers after a reply so that the next
 * connect sends a fresh request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Threading;
using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
	/// <summary>
    /// Represents the asynchronous result of an IPC query.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Unless otherwise indicated, all public methods and properties, and all public methods and properties
    /// of delegates returned by properties of this class must be invoked from the same thread that created
    /// this instance or from within the synchronization context of the main service connection.
    /// </para>
    /// </remarks>
    /// <typeparam name="R">The <see cref="Type"/> of an individual table row resulting from the query.</typeparam>
	public sealed class AsyncQueryResult<R> : AsyncServerConnectionListener, IAsyncQueryResult<R>, ICredentialsExpirationListener
	{
        /// <summary>
        /// When true, a login failure ends the query just as a reply would: it stops listening and
        /// raises the completion events. When false, only the status becomes Error and the query
        /// keeps listening, so a later successful connect still sends the request.
        /// </summary>
        public bool ReportLoginErrors;

        private readonly string _serviceName;
        private readonly string _requestName;
        private readonly string _fields;
        private readonly string _conditions;
        private readonly IAsyncServerConnection _connection;
        private readonly RowDeserializerType<R> _deserializer;
        private readonly ArraySegment<byte> _dataBlock;
        /// <summary>
        /// Guards every listener callback and gates enumeration. Only Refresh resets it, and once
        /// it is set, later connect, disconnect or login callbacks are ignored.
        /// </summary>
        private bool _responseReceived;
        private ResponseMessage _response;
        private bool _disposed;

        /// <summary>
        /// Stays -1 until the first send. Every connect creates a new id, so replies to earlier
        /// sends fail the match in OnResponseMessage.
        /// </summary>
        private int _streamId = -1;
        private DownloadStatus _downloadStatus = DownloadStatus.Waiting;
        private ErrorMessage _errorMessage;
        private AsyncQueryResponseReceived<IEnumerable<R>> _responseReceivedEvent;

        internal AsyncQueryResult(IAsyncServerConnection connection, string serviceName, string requestName,
			string fields, string conditions, RowDeserializerType<R> deserializer, ArraySegment<byte> dataBlock)
        {
            _serviceName = serviceName;
            _requestName = requestName;
            _fields = fields;
            _conditions = conditions;
            _connection = connection;
            _deserializer = deserializer;
            _dataBlock = dataBlock;
            // Only registers the listener. The request itself is sent from OnConnectedImpl when
            // the connection reports a connect.
            _connection.AddListener(this, SynchronizationContext.Current);
        }

        /// <inheritdoc/>
        public IEnumerable<R> GetResult()
        {
            // Returns the live instance rather than a snapshot, so each enumeration reads whatever
            // reply is stored at that moment. It is empty before the reply arrives.
            return this;
        }

        /// <inheritdoc/>
        public void Refresh()
        {
            if (_disposed)
                throw new ObjectDisposedException("AsyncQuery");
            // While a reply is still pending the listener is already registered, so the call does
            // nothing. Afterwards it clears the flag, which makes enumeration empty, and registers
            // again so the next connect resends.
            if (_responseReceived)
            {
                _responseReceived = false;
                _connection.AddListener(this, SynchronizationContext.Current);
            }
        }

        /// <inheritdoc/>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <inheritdoc/>
        public DownloadStatus DownloadStatus
        {
            get { return _downloadStatus; }
            // Raises PropertyChanged only when the value actually differs.
            internal set
            {
                if (value != _downloadStatus)
                {
                    _downloadStatus = value;
                    OnPropertyChanged(nameof(DownloadStatus));
                }
            }
        }

        /// <inheritdoc/>
        public ErrorMessage ErrorDescription
        {
            get { return _errorMessage; }
            internal set
            {
                // Compares references, so a distinct error object with equal content still raises
                // the event.
                if (!ReferenceEquals(value, _errorMessage))
                {
                    _errorMessage = value;
                    OnPropertyChanged(nameof(ErrorDescription));
                }
            }
        }

        void AsyncServerConnectionListener.OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
        {
            OnConnectedImpl(connectionInstance, reason);
        }

        void ICredentialsExpirationListener.OnCredentialsExpired(AsyncServerConnectionInstance connectionInstance)
        {
            // Expired credentials trigger a resend only for the password-change request. Every
            // other query ignores this callback.
            var isCredentialsExpired = (_serviceName == KnownRequests.ChangePassword.Service) && (_requestName == KnownRequests.ChangePassword.Request);

            if (isCredentialsExpired)
                OnConnectedImpl(connectionInstance, default(ReconnectReason));
        }

        private void OnConnectedImpl(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
        {
            if (_responseReceived || _disposed)
                return;
            // A fresh id on every send means a late reply to an earlier send is discarded as
            // stray.
            _streamId = IdGenerator.Generate();
            connectionInstance.Send(_streamId, _serviceName, _requestName, _fields, _conditions, _dataBlock,
                                    OnResponseMessage, null);
            UpdateStatus(DownloadStatus.Synchronizing);
        }
		
		void AsyncServerConnectionListener.OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
        {
            if (_responseReceived || _disposed)
                return;

            if (ReportLoginErrors)
            {
                _responseReceived = true;
                _connection.RemoveListener(this);
                UpdateStatus(DownloadStatus.Error, new LoginFailedErrorMessage(errorMessage));
                RaiseResponseReceived();
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            else
            {
                // The listener stays registered, so the status can move from Error back to
                // Synchronizing on the next connect.
                UpdateStatus(DownloadStatus.Error, new LoginFailedErrorMessage(errorMessage));
            }
        }

        /// <summary>
        /// A pending query drops back to Waiting. The next OnConnected resends with a new stream
        /// id.
        /// </summary>
        void AsyncServerConnectionListener.OnDisconnected(ReconnectReason reason)
        {
            if (_responseReceived || _disposed)
                return;
            UpdateStatus(DownloadStatus.Waiting);
        }

        private void OnResponseMessage(in ResponseMessage msg)
        {
            if (_responseReceived || _disposed)
                return;

            // Replies for other ids are traced and ignored, and the query keeps waiting.
            if (msg.StreamId != _streamId)
            {
                Trace.TraceError($"Stray response message in {nameof(AsyncQueryResult<R>)}: expected {_streamId} but got {msg.StreamId}");
                return;
			}

            // The flag, the stored reply and the listener removal are all set before any event is
            // raised. Handlers that enumerate therefore already see the rows.
            _responseReceived = true;
            _response = msg;
            _connection.RemoveListener(this);

            if (TraceSwitches.DecodedResponses.TraceInfo)
                TraceHelpers.TraceDecodedResponse(in _response, _deserializer, $"Received response for stream {msg.StreamId}: {_serviceName}/{_requestName}/{_fields}/{_conditions}");

            if (msg.ResponseCode.IsInternalParsingError)
            {
                Trace.TraceWarning($"Detected response-parsing error on stream {msg.StreamId} ({_serviceName}/{_requestName}/{_fields}/{_conditions})");
                // A parsing error is always an error too, so it falls through to that clause below.
            }

            // Parsing errors also report IsError, so they land in this branch.
            if (_response.ResponseCode.IsError)
                UpdateStatus(DownloadStatus.Error, ErrorMessageHelper.FromResponse(in _response));
            else
                UpdateStatus(DownloadStatus.OK);
            RaiseResponseReceived();
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void UpdateStatus(DownloadStatus status, ErrorMessage errorDescription = null)
        {
            // Example: going from Error to Error with a new error object raises both
            // DownloadStatus and ErrorDescription. Going from Synchronizing to OK with null before
            // and after raises only DownloadStatus. Moving out of Error passes null, which clears
            // the old error and raises ErrorDescription.
            var statusChanged = _downloadStatus != status;
            var errorChanged = !ReferenceEquals(_errorMessage, errorDescription);
            _downloadStatus = status;
            _errorMessage = errorDescription;
            if (statusChanged || status == DownloadStatus.Error && errorChanged)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadStatus)));
            if (errorChanged)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorDescription)));
		}
		
        private void RaiseResponseReceived()
        {
            // Interface-level subscribers run before subscribers to the public event.
            _responseReceivedEvent?.Invoke(this);
            ResponseReceived?.Invoke(this);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // A second call does nothing. The listener is removed only if it is still registered,
            // because a finished query has already removed it. Later Refresh calls throw.
            if (!_disposed)
            {
                if (!_responseReceived)
                    _connection.RemoveListener(this);
                PropertyChanged = null;
                ResponseReceived = null;
                _responseReceivedEvent = null;
                CollectionChanged = null;
                _disposed = true;
            }
        }

        /// <inheritdoc/>
        public event AsyncQueryResultReceived<R> ResponseReceived;

        /// <inheritdoc/>
        public IEnumerator<R> GetEnumerator()
        {
            if (!_responseReceived)
                yield break;
            // Data is a flat row-major array of Rows times Columns values. With 3 columns, row 2
            // starts at index 6.
            var payload = _response.AsBinary();
            if (payload.Rows == 0)
                yield break;
            // A single buffer is reused for every row, so it is overwritten before the next row is
            // decoded.
            var recordBuffer = new FieldValue[payload.Columns];
            for (var row = 0; row < payload.Rows; ++row)
            {
                try
                {
                    // If Data holds fewer than Rows times Columns values, the copy throws.
                    // Enumeration then ends after tracing, keeping the items already yielded.
                    Array.Copy(payload.Data, row * recordBuffer.Length, recordBuffer, 0, recordBuffer.Length);
                }
                catch (Exception ex)
                {
                    // This should only happen if the server did something wrong!
                    Trace.TraceError("Error processing async query.\r\n" + ex);
                    yield break;
                }
                var fieldIndex = 0;
                bool hasMore;
                // The deserializer sets hasMore to ask for another call on the same row with the
                // next fieldIndex. Example: true at 0 and 1 and false at 2 yields three items from
                // that row.
                do
                {
                    hasMore = false;
                    R item;
                    try
                    {
                        // A yield cannot sit inside a try that has a catch, so the item is
                        // produced here and yielded after the block.
                        item = _deserializer(recordBuffer, fieldIndex, ref hasMore);
                    }
                    catch (Exception ex)
                    {
                        // This should only happen if the server did something wrong!
                        Trace.TraceError("Error processing async query.\r\n" + ex);
                        yield break;
                    }
                    yield return item;
                    fieldIndex++;
                } while (hasMore);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Subscribers attached through the interface are kept in a separate delegate that
        /// RaiseResponseReceived invokes.
        /// </summary>
        event AsyncQueryResponseReceived<IEnumerable<R>> IAsyncQueryResponse<IEnumerable<R>>.ResponseReceived
        {
            add { _responseReceivedEvent += value; }
            remove { _responseReceivedEvent -= value; }
        }

        /// <inheritdoc/>
        public event NotifyCollectionChangedEventHandler CollectionChanged;
    }
}
