using System;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Authentication;

namespace Storm.DataSource
{
	/// <summary>
	/// Owns the one login of the process: hands its <see cref="ConnectionSet"/> to the add-in, the RTD server and the field
	/// helpers. The connection itself is made by <see cref="SupplyServerSet"/>.
	/// </summary>
	public partial class DataSourceManager
	{
		private readonly object _lock = new object();
		private TaskCompletionSource<ConnectionSet> _connection = NewConnectionSource();
		private StatusFacet _statusFacet;

		public static DataSourceManager Instance => Get();

		private DataSourceManager()
		{
			DataSourceCreated += OnDataSourceCreated;
		}

		/// <summary>
		/// Raised once the connection of a login is up.
		/// </summary>
		public event Action<ConnectionSet> ConnectionCreated;

		/// <summary>
		/// Raised when the status of the current connection changes.
		/// </summary>
		public event Action<ConnectionSet> ConnectionStatusChanged;

		public ServerSet ServerSet => GetServerSet();

		/// <summary>
		/// True when the login was made by single sign-on rather than a user name and password.
		/// </summary>
		public bool UseSSO { get; private set; }

		/// <summary>
		/// Logs in with a user name and password (<see cref="SecureCredentials"/>) or a single sign-on token (<see cref="BearerToken"/>):
		/// <paramref name="serverSet"/> null asks the bootstrap service for the servers of the user.
		/// </summary>
		public Task<ConnectionSet> Connect(ServerSet serverSet, AuthData authData)
		{
			UseSSO = authData is BearerToken;
			Task<ConnectionSet> result = _connection.Task;
			SupplyServerSet(serverSet, authData);
			return result;
		}

		/// <summary>
		/// The connection of the current login, once it is up.
		/// </summary>
		public Task<ConnectionSet> GetConnection(CancellationToken cancellationToken = default)
		{
			Task<ConnectionSet> task;
			lock (_lock)
				task = _connection.Task;
			return task.IsCompleted || !cancellationToken.CanBeCanceled ? task : task.WaitAsync(cancellationToken);
		}

		public bool TryGetConnection(out ConnectionSet connectionSet)
		{
			lock (_lock)
			{
				connectionSet = _connection.Task.IsCompletedSuccessfully ? _connection.Task.Result : null;
				return connectionSet != null;
			}
		}

		public async Task<AuthData> GetAuthData(CancellationToken cancellationToken)
		{
			ConnectionSet connectionSet = await GetConnection(cancellationToken).ConfigureAwait(false);
			return connectionSet.AsFacet<CredentialsProviderFacet>()?.GetAuthData();
		}

		/// <summary>
		/// Closes the connection of the current login; <paramref name="clearCache"/> also drops what was cached of its fields.
		/// </summary>
		public Task Logout(bool clearCache)
		{
			ConnectionSet connectionSet;
			lock (_lock)
			{
				connectionSet = _connection.Task.IsCompletedSuccessfully ? _connection.Task.Result : null;
				if (!_connection.Task.IsCompleted)
					_connection.TrySetCanceled();
				_connection = NewConnectionSource();
			}

			if (_statusFacet != null)
			{
				_statusFacet.StatusChanged -= OnStatusChanged;
				_statusFacet = null;
			}

			Disconnect();
			if (clearCache)
				StormCustomFields.InvalidateCaches();
			UseSSO = false;
			return Task.CompletedTask;
		}

		private void OnDataSourceCreated()
		{
			var connectionSet = new ConnectionSet(GetMarketConnection(), GetAsyncServerConnection(), GetAvalancheConnection());

			lock (_lock)
			{
				if (!_connection.TrySetResult(connectionSet))
				{
					_connection = NewConnectionSource();
					_connection.TrySetResult(connectionSet);
				}
			}

			_statusFacet = connectionSet.AsFacet<StatusFacet>();
			if (_statusFacet != null)
				_statusFacet.StatusChanged += OnStatusChanged;

			ConnectionCreated?.Invoke(connectionSet);
		}

		private void OnStatusChanged(ReconnectReason reason)
		{
			if (TryGetConnection(out ConnectionSet connectionSet))
				ConnectionStatusChanged?.Invoke(connectionSet);
		}

		private static TaskCompletionSource<ConnectionSet> NewConnectionSource() =>
			new TaskCompletionSource<ConnectionSet>(TaskCreationOptions.RunContinuationsAsynchronously);
	}
}
