/*
 * Acts as the root of the local symbols branch. It has no id, and two nullable read and write
 * flags decide its creation rights and are stamped onto each leaf and folder it builds. Read
 * starts as granted and write as not granted, so at first nothing can be created and children get
 * Read only.
 */
namespace Ellevo.Data.TorriRix
{
	using QuadeRex;
	using QuadeRex.Collections;

	internal class LocalSymbolsTreeRootNode : LocalSymbolsTreeNodeBase, SymbolTreeBranchInfo
	{
		public const string DefaultName = "Local Symbols";

		/// <summary>
		/// Null counts as not granted, because GetValueOrDefault turns null into false.
		/// </summary>
		private bool? _isPermissioned;
		private bool? _isWritePermissioned;

		public LocalSymbolsTreeRootNode( SymbolTreeNodeBase symbolTreeRootNode )
			: base(symbolTreeRootNode, DefaultName)
		{
			_isPermissioned = true; // first indication, updated for real after connected
			_isWritePermissioned = false; // not yet tested, so far no write support: because use of query: delete
		}

		protected internal override Suid? Id
		{
			get { return null; }
		}

		/// <summary>
		/// Needs both flags, so with the starting values this is false.
		/// </summary>
		public override bool CanCreateFolder
		{
			get { return IsUserPermissioned && _isWritePermissioned.GetValueOrDefault(); }
		}

		public override bool CanCreateSymbol
		{
			get { return IsUserPermissioned && _isWritePermissioned.GetValueOrDefault(); }
		}

		public override bool IsUserPermissioned
		{
			get { return _isPermissioned.GetValueOrDefault(); }
		}

		public override ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes
		{
			get { return NodeAttributeProviders.LocalSymbols.FolderAttributes; }
		}

		protected override LocalLeaf MakeLeafImpl( LocalSymbolLeaf leafInfo )
		{
			return new LocalLeaf(leafInfo, GetPermissionFlags());
		}

		protected override LocalSymbolsTreeNode MakeFolderImpl( SymbolTreeBranchInfo folderInfo )
		{
			return new LocalSymbolsTreeNode(this, folderInfo, GetPermissionFlags());
		}

		/// <summary>
		/// Combines the two flags: read true and write false gives Read, and both true gives Read
		/// and Write.
		/// </summary>
		private LocalSymbolsAccessPermission.AccessPermission GetPermissionFlags()
		{
			return (_isPermissioned.GetValueOrDefault() ? 
				LocalSymbolsAccessPermission.AccessPermission.Read :
				LocalSymbolsAccessPermission.AccessPermission.None
				) |
				(_isWritePermissioned.GetValueOrDefault() ? 
				LocalSymbolsAccessPermission.AccessPermission.Write :
				LocalSymbolsAccessPermission.AccessPermission.None
				);
		}
	}
}
