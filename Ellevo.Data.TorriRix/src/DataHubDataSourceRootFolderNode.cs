/*
 * Tree node for a data source directly under the Data Hub root. It always counts as permissioned
 * and passes true for isDataSourceRoot, so its queries ask the server for the top-level folders
 * and symbols of its namespace.
 */
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	/// <summary>First-level Data Hub folder nodes, denoting data sources</summary>
	internal class DataHubDataSourceRootFolderNode : DataHubSymbolTreeNode
	{
		public DataHubDataSourceRootFolderNode(SymbolTreeNodeBase parent, DataHubFolder info)
			: base(parent, info)
		{
		}

		public override bool IsUserPermissioned => true;

		protected override IAsyncQueryResult<DataHubFolder> GetFolders()
		{
			return DataHubSymbolTreeQueries.GetFolders(this.Connection, this.Namespace, this.Id, true);
		}

		protected override IAsyncQueryResult<DataHubLeaf> GetLeaves()
		{
			return DataHubSymbolTreeQueries.GetSymbols(this.Connection, this.Namespace, this.Id, true);
		}
	}
}
