using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A table request answered with a JSON array of tables.
    /// </summary>
    public abstract class TableBatchQueryResult : AsyncServerConnectionListener, IDownloadStatus, IDisposable
    {
        private readonly IAsyncServerConnection _connection;
        private readonly string _serviceName;
        private readonly string _request;
        private readonly string _condition;
        private readonly bool _expandMetadataFieldsToColumns;
        private int _streamId = -1;
        private bool _done;

        private protected TableBatchQueryResult(IAsyncServerConnection connection, string serviceName, string request, string condition, bool expandMetadataFieldsToColumns)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _serviceName = serviceName;
            _request = request;
            _condition = condition ?? string.Empty;
            _expandMetadataFieldsToColumns = expandMetadataFieldsToColumns;
            _connection.AddListener(this, SynchronizationContext.Current);
        }

        public IReadOnlyList<TableStorage> Results { get; private set; } = Array.Empty<TableStorage>();

        public DownloadStatus DownloadStatus { get; private set; } = DownloadStatus.Waiting;

        public ErrorMessage ErrorDescription { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        void AsyncServerConnectionListener.OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
        {
            if (_done)
                return;
            _streamId = IdGenerator.Generate();
            connectionInstance.Send(_streamId, _serviceName, _request, string.Empty, _condition, OnResponse, null);
            SetStatus(DownloadStatus.Synchronizing, null);
        }

        void AsyncServerConnectionListener.OnDisconnected(ReconnectReason reason)
        {
            if (!_done)
                SetStatus(DownloadStatus.Waiting, null);
        }

        void AsyncServerConnectionListener.OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
        {
            if (!_done)
                SetStatus(DownloadStatus.Error, new LoginFailedErrorMessage(errorMessage));
        }

        private void OnResponse(in ResponseMessage message)
        {
            if (_done || message.StreamId != _streamId)
                return;
            _done = true;
            _connection.RemoveListener(this);

            if (message.ResponseCode.IsError)
            {
                SetStatus(DownloadStatus.Error, ErrorMessageHelper.FromResponse(in message));
                return;
            }

            try
            {
                if (message.Payload is JsonPayload json)
                    Results = JsonDeserializer.DeserializeArray(json.Data, _expandMetadataFieldsToColumns).ToList();
                SetStatus(DownloadStatus.OK, null);
            }
            catch (Exception ex)
            {
                SetStatus(DownloadStatus.Error, new QueryErrorMessage(ex.Message));
            }
        }

        private void SetStatus(DownloadStatus status, ErrorMessage error)
        {
            DownloadStatus = status;
            ErrorDescription = error;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadStatus)));
        }

        public void Dispose()
        {
            _done = true;
            _connection.RemoveListener(this);
            PropertyChanged = null;
        }
    }

    internal sealed class GetTableBatchQueryResult<T> : TableBatchQueryResult
    {
        public GetTableBatchQueryResult(IAsyncServerConnection connection, StaticQueryDefinition definition, Expression<Func<T, bool>> predicate, bool expandMetadataFieldsToColumns)
            : base(connection, definition.Service, definition.Request,
                QueryUtilities.ExpressionToConditionString(predicate, definition.QueryVersion), expandMetadataFieldsToColumns)
        {
        }
    }
}
