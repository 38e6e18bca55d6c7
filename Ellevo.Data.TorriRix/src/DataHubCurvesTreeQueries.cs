using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
	/// <summary>The curve folders and curve roots of a Data Hub data source, as <see cref="DataHubSymbolTreeQueries"/> has its symbols.</summary>
	internal static class DataHubCurvesTreeQueries
	{
		public static IAsyncQueryResult<DataHubFolder> GetFolders(IAvalancheConnection connection, string mvNamespace, Suid? folderId, bool isDataSourceRoot = false)
			=> DataHubSymbolTreeQueries.GetFolders(AvalancheQueries.GetPdhSymbolTreeCurveBranch(connection), mvNamespace, folderId, isDataSourceRoot);

		public static IAsyncQueryResult<DataHubLeaf> GetSymbols(IAvalancheConnection connection, string mvNamespace, Suid? folderId, bool isDataSourceRoot = false)
			=> DataHubSymbolTreeQueries.GetSymbols(AvalancheQueries.GetPdhSymbolTreeCurveSymbols(connection), mvNamespace, folderId, isDataSourceRoot);
	}
}
