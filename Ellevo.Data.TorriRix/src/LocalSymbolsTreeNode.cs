/*
 * Represents a folder below the root of the local symbols tree, fixed to one id and one set of
 * permission flags. Every leaf and subfolder it builds gets those same flags, so the rights set at
 * the root pass down unchanged.
 */
namespace Ellevo.Data.TorriRix
{
	using QuadeRex;
	using QuadeRex.Collections;

	/// <summary>A folder.</summary>
	internal class LocalSymbolsTreeNode :
		LocalSymbolsTreeNodeBase,
		SymbolTreeBranchInfo
	{
		private readonly Suid _id;
		private readonly LocalSymbolsAccessPermission.AccessPermission _permissionFlags;
      
      public LocalSymbolsTreeNode( SymbolTreeNodeBase parent, SymbolTreeBranchInfo info, LocalSymbolsAccessPermission.AccessPermission permissionFlags )
			: base(parent, info)
		{
			// Value throws when info has no id, so a folder cannot be built from an info without
			// one.
			_id = info.Id.Value;
			_permissionFlags = permissionFlags;
			NodeAttributes = info.NodeAttributes;
		}

		/// <summary>
		/// The interface id and the protected override both return the same stored id.
		/// </summary>
		Suid? WithId.Id
		{
			get { return _id; }
		}

		protected internal override Suid? Id
		{
			get { return _id; }
		}

		public override bool CanCreateFolder
		{
			// Write alone is not enough; Read must also be set, and the same holds for creating
			// symbols.
			get { return IsUserPermissioned && (_permissionFlags & LocalSymbolsAccessPermission.AccessPermission.Write) != LocalSymbolsAccessPermission.AccessPermission.None; }
		}

		public override bool CanCreateSymbol
		{
			get { return IsUserPermissioned && (_permissionFlags & LocalSymbolsAccessPermission.AccessPermission.Write) != LocalSymbolsAccessPermission.AccessPermission.None; }
		}

		public override bool IsUserPermissioned
		{
			get { return (_permissionFlags & LocalSymbolsAccessPermission.AccessPermission.Read) != LocalSymbolsAccessPermission.AccessPermission.None; }
		}

		public override ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; }

		protected override LocalLeaf MakeLeafImpl( LocalSymbolLeaf leafInfo )
		{
			return new LocalLeaf(leafInfo, _permissionFlags);
		}

		protected override LocalSymbolsTreeNode MakeFolderImpl( SymbolTreeBranchInfo folderInfo )
		{
			return new LocalSymbolsTreeNode(this, folderInfo, _permissionFlags);
		}
	}
}
