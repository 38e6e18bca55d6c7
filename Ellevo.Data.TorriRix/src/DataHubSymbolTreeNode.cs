/*
 * Folder node below a data source. It holds its server folder id, which its own child queries use
 * and which the generic base's parent-id filter compares against. Subfolders are created as
 * further nodes of this same type.
 */
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	/// <summary>Node for normal Data Hub symbol table entries</summary>
	internal class DataHubSymbolTreeNode : DataHubSymbolTreeNodeBase, DataHubFolder
	{
		private readonly Suid _id;

		public DataHubSymbolTreeNode(SymbolTreeNodeBase parent, DataHubFolder info)
			: base(parent, info)
		{
			// Id.Value throws when the folder info has no id; the generic base only builds folders
			// whose Id is set.
			this._id = info.Id.Value;
			this.IsUserPermissioned = info.IsUserPermissioned;
			this.NodeAttributes = info.NodeAttributes;
		}

		public override bool IsUserPermissioned { get; }

		protected internal override Suid? Id => this._id;

		Suid? WithId.Id => this._id;

		protected override IAsyncQueryResult<DataHubFolder> GetFolders()
		{
			// Passing false makes the server query return entries whose parent is this folder's
			// own id.
			return DataHubSymbolTreeQueries.GetFolders(this.Connection, this.Namespace, this.Id, false);
		}

		protected override IAsyncQueryResult<DataHubLeaf> GetLeaves()
		{
			return DataHubSymbolTreeQueries.GetSymbols(this.Connection, this.Namespace, this.Id, false);
		}

		protected override DataHubLeafImpl MakeLeafImpl(DataHubLeaf leafInfo)
		{
			return new DataHubLeafImpl(leafInfo);
		}

		protected override DataHubSymbolTreeNode MakeFolderImpl(DataHubFolder folderInfo)
		{
			return new DataHubSymbolTreeNode(this, folderInfo);
		}

		public override ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; }
	}
}
