/*
 * Top node of the Data Hub tree, named "Data Hub", with a null id and no leaves. Its children are
 * the user's data sources, each built as a data source root node so that its own queries ask for
 * top-level entries.
 */
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Strings;

namespace Ellevo.Data.TorriRix
{
	/// <summary>The root node of the Data Hub tree; holds data sources</summary>
	internal class DataHubSymbolTreeRootNode : DataHubSymbolTreeNodeBase
	{
		public DataHubSymbolTreeRootNode(SymbolTreeNodeBase parent)
			: base(parent, "Data Hub")
		{
		}

		public override ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => NodeAttributeProviders.DataHub.FolderAttributes;

		public override bool IsUserPermissioned => true;

		/// <summary>
		/// A null id is shown as &lt;root&gt; in load error messages.
		/// </summary>
		protected internal override Suid? Id => null;

		protected override IAsyncQueryResult<DataHubFolder> GetFolders()
		{
			return DataHubSymbolTreeQueries.GetDataSourceFolders(this.Connection);
		}

		protected override IAsyncQueryResult<DataHubLeaf> GetLeaves()
		{
			return EmptyAsyncQueryResult<DataHubLeaf>.Instance;
		}

		/// <summary>
		/// Building data source roots here, rather than plain folder nodes, is what makes the first
		/// level query with isDataSourceRoot set to true.
		/// </summary>
		protected override DataHubSymbolTreeNode MakeFolderImpl(DataHubFolder folderInfo)
		{
			return new DataHubDataSourceRootFolderNode(this, folderInfo);
		}
	}
}
