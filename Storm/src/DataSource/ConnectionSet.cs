using System;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using QuadeRex.Diagnostics;

namespace Storm.DataSource
{
	/// <summary>
	/// The connections of one login: the market-data model API, the binary server connection under it and the web services.
	/// </summary>
	public sealed class ConnectionSet
	{
		public ConnectionSet(MarketConnection marketConnection, AsyncServerConnection ipcConnection, IAvalancheConnection avalancheConnection)
		{
			ExceptionHelpers.ThrowIfNull(marketConnection, nameof(marketConnection));
			MarketConnection = marketConnection;
			IpcConnection = ipcConnection;
			AvalancheConnection = avalancheConnection;
		}

		public MarketConnection MarketConnection { get; }

		public AsyncServerConnection IpcConnection { get; }

		public IAvalancheConnection AvalancheConnection { get; }

		public T AsFacet<T>() where T : class, MarketConnection
		{
			return MarketConnection.AsFacet<T>();
		}
	}
}
