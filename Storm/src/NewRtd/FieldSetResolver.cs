using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Storm.DataSource
{
	/// <summary>
	/// Starts resolving the field set of a symbol; the returned <see cref="FieldSet"/> reports through its status when it is known.
	/// </summary>
	public static class FieldSetResolver
	{
		public static FieldSet InitiateResolve(ConnectionSet connections, string symbol)
		{
			return InitiateResolve(connections.MarketConnection, symbol);
		}

		public static FieldSet InitiateResolve(MarketConnection connection, string symbol)
		{
			return connection.AsFacet<FieldSetFacet>().GetFieldSet(new SingleSymbolEntity(symbol));
		}
	}
}
