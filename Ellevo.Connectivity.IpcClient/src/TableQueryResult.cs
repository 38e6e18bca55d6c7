using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;

using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A table request whose answer is a JSON table (<see cref="JsonDeserializer"/>); for a
    /// subscription every message replaces <see cref="Result"/> and raises <see cref="TableChanged"/>.
    /// </summary>
    public abstract class TableQueryResult : AsyncServerConnectionListener, IAsyncQueryResponse<TableStorage>
    {
        private readonly IAsyncServerConnection _connection;
        private readonly string _serviceName;
        private readonly string _request;
        private readonly string _unadviseRequest;
        private readonly string _condition;
        private readonly bool _expandMetadataFieldsToColumns;
        private AsyncServerConnectionInstance _instance;
        private int _streamId = -1;
        private bool _done;
        private bool _disposed;

        private protected TableQueryResult(IAsyncServerConnection connection, string serviceName, string request, string unadviseRequest,
            string condition, bool expandMetadataFieldsToColumns)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _serviceName = serviceName;
            _request = request;
            _unadviseRequest = unadviseRequest;
            _condition = condition ?? string.Empty;
            _expandMetadataFieldsToColumns = expandMetadataFieldsToColumns;
            _connection.AddListener(this, SynchronizationContext.Current);
        }

        public TableStorage Result { get; private set; }

        public DownloadStatus DownloadStatus { get; private set; } = DownloadStatus.Waiting;

        public ErrorMessage ErrorDescription { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action TableChanged;

        public event AsyncQueryResponseReceived<TableStorage> ResponseReceived;

        public TableStorage GetResult() => Result;

        public void Refresh()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(TableQueryResult));
            if (_done)
            {
                _done = false;
                _connection.AddListener(this, SynchronizationContext.Current);
            }
        }

        void AsyncServerConnectionListener.OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
        {
            if (_done || _disposed)
                return;
            _instance = connectionInstance;
            _streamId = IdGenerator.Generate();
            connectionInstance.Send(_streamId, _serviceName, _request, string.Empty, _condition, OnResponse, null);
            SetStatus(DownloadStatus.Synchronizing, null);
        }

        void AsyncServerConnectionListener.OnDisconnected(ReconnectReason reason)
        {
            if (!_done && !_disposed)
                SetStatus(DownloadStatus.Waiting, null);
        }

        void AsyncServerConnectionListener.OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
        {
            if (!_done && !_disposed)
                SetStatus(DownloadStatus.Error, new LoginFailedErrorMessage(errorMessage));
        }

        private void OnResponse(in ResponseMessage message)
        {
            if (_disposed || message.StreamId != _streamId)
                return;

            if (_unadviseRequest == null || message.ResponseCode.IsError)
            {
                _done = true;
                _connection.RemoveListener(this);
            }

            if (message.ResponseCode.IsError)
            {
                SetStatus(DownloadStatus.Error, ErrorMessageHelper.FromResponse(in message));
            }
            else
            {
                try
                {
                    var json = message.Payload as JsonPayload;
                    if (json != null)
                        Result = JsonDeserializer.Deserialize(json.Data, _expandMetadataFieldsToColumns);
                    SetStatus(DownloadStatus.OK, null);
                    if (json != null)
                        TableChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    SetStatus(DownloadStatus.Error, new QueryErrorMessage(ex.Message));
                }
            }

            ResponseReceived?.Invoke(this);
        }

        private void SetStatus(DownloadStatus status, ErrorMessage error)
        {
            var statusChanged = status != DownloadStatus;
            var errorChanged = !ReferenceEquals(error, ErrorDescription);
            DownloadStatus = status;
            ErrorDescription = error;
            if (statusChanged)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadStatus)));
            if (errorChanged)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorDescription)));
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _connection.RemoveListener(this);
            if (_unadviseRequest != null && !_done && _instance != null && _streamId >= 0)
                _instance.SendUnadvise(_streamId, _serviceName, _unadviseRequest, string.Empty, _condition);
            TableChanged = null;
            ResponseReceived = null;
            PropertyChanged = null;
        }
    }

    internal sealed class GetTableQueryResult<T> : TableQueryResult
    {
        public GetTableQueryResult(IAsyncServerConnection connection, StaticQueryDefinition definition, Expression<Func<T, bool>> predicate, bool expandMetadataFieldsToColumns)
            : base(connection, definition.Service, definition.Request, null,
                QueryUtilities.ExpressionToConditionString(predicate, definition.QueryVersion), expandMetadataFieldsToColumns)
        {
        }
    }

    internal sealed class AdviseTableQueryResult<T> : TableQueryResult
    {
        public AdviseTableQueryResult(IAsyncServerConnection connection, LiveCollectionQueryDefinition definition, Expression<Func<T, bool>> predicate, bool expandMetadataFieldsToColumns)
            : base(connection, definition.Service, definition.Advise, definition.Unadvise,
                QueryUtilities.ExpressionToConditionString(predicate, definition.QueryVersion), expandMetadataFieldsToColumns)
        {
        }
    }
}
