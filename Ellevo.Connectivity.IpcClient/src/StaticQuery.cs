namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A one-shot request of a service, with <typeparamref name="T"/> as its row type, taken on as
    /// an <see cref="AsyncQuery{T}"/> (<see cref="Async"/>) or an <see cref="AwaitableQuery{T}"/>
    /// (<see cref="Awaitable"/>).
    /// </summary>
    public readonly struct StaticQuery<T>
    {
        private readonly IAsyncServerConnection _connection;
        private readonly string _serviceName;
        private readonly string _requestName;
        private readonly int? _queryVersion;
        private readonly string _overrideSendFields;

        public StaticQuery(IAsyncServerConnection connection, string serviceName, string requestName,
            int? queryVersion = null, string overrideSendFields = null)
        {
            _connection = connection;
            _serviceName = serviceName;
            _requestName = requestName;
            _queryVersion = queryVersion;
            _overrideSendFields = overrideSendFields;
        }

        public AsyncQuery<T> Async
            => new AsyncQuery<T>(_connection, _serviceName, _requestName, _overrideSendFields, queryVersion: _queryVersion);

        public AwaitableQuery<T> Awaitable
            => new AwaitableQuery<T>(_connection, _serviceName, _requestName, _overrideSendFields, queryVersion: _queryVersion);
    }
}
