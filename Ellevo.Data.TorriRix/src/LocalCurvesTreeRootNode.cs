/*
 * Acts as the root of the local curves branch. It reports folder and symbol creation rights from
 * two nullable flags and stamps those flags onto every leaf and folder it builds. Both flags start
 * as true, so read and write are both granted until they are changed. A null flag counts as false,
 * and creating anything needs both read and write.
 */
namespace Ellevo.Data.TorriRix
{
	using QuadeRex;
	using QuadeRex.Collections;

	internal class LocalCurvesTreeRootNode : LocalCurvesTreeNodeBase, SymbolTreeBranchInfo
	{
		public const string DefaultName = "Local Curves";

		/// <summary>
		/// Null counts as not granted wherever this or the write flag is read, because
		/// GetValueOrDefault turns null into false.
		/// </summary>
		private bool? _isPermissioned;
		private bool? _isWritePermissioned;

		public LocalCurvesTreeRootNode( SymbolTreeNodeBase symbolTreeRootNode )
			: base(symbolTreeRootNode, DefaultName)
		{
			_isPermissioned = true; // first indication, updated for real after connected
			_isWritePermissioned = true;
		}

		/// <summary>
		/// The root has no id of its own, so it reports null.
		/// </summary>
		protected internal override Suid? Id
		{
			get { return null; }
		}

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

		public override bool TableSupported
		{
			get { return true; }
		}

		public override ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes
		{
			get { return NodeAttributeProviders.LocalCurves.FolderAttributes; }
		}

		protected override LocalLeaf MakeLeafImpl( LocalSymbolLeaf leafInfo )
		{
			return new LocalLeaf(leafInfo, GetPermissionFlags());
		}

		protected override LocalCurvesTreeNode MakeFolderImpl( SymbolTreeBranchInfo folderInfo )
		{
			return new LocalCurvesTreeNode(this, folderInfo, GetPermissionFlags());
		}

		/// <summary>
		/// Builds the flag set from the two fields. For example, read true and write false gives
		/// Read alone, and both false gives None. Each child gets the flags as they stand when that
		/// child is made.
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
