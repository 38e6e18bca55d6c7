/*
 * Serves as the shared base for the local symbols root and its folders. It fetches child leaves
 * and folders for its Id, decides how existing leaves are refreshed, and orders nodes by name.
 */
namespace Ellevo.Data.TorriRix
{
	using System;
	using Ellevo.Connectivity.IpcClient;
	using QuadeRex;
	using QuadeRex.Collections;

	internal abstract class LocalSymbolsTreeNodeBase :
		GuidSymbolTreeNodeBase<LocalSymbolLeaf, LocalLeaf, SymbolTreeBranchInfo, LocalSymbolsTreeNode>,
		IComparable<LocalSymbolsTreeNodeBase>
	{
		protected LocalSymbolsTreeNodeBase( SymbolTreeNodeBase parent, SymbolTreeBranchInfo info )
			: base(parent, info)
		{ /* nop */ }

		protected LocalSymbolsTreeNodeBase( SymbolTreeNodeBase parent, string name )
			: base(parent, name)
		{ /* nop */ }

		public override bool CanCreateFormula { get { return false; } }

		public abstract bool CanCreateSymbol { get; }

		/// <summary>
		/// Id is null for the root and the folder id otherwise, so the same query serves both.
		/// </summary>
		protected override IAsyncQueryResult<LocalSymbolLeaf> GetLeaves()
		{
			return LocalSymbolsQueries.GetSymbols(Connection, Id);
		}

		protected override IAsyncQueryResult<SymbolTreeBranchInfo> GetFolders()
		{
			return LocalSymbolsQueries.GetFolders(Connection, Id);
		}

		/// <summary>
		/// A full copy also resets ParentId and Symbol; otherwise only the remaining fields are
		/// refreshed.
		/// </summary>
		protected override void UpdateLeaf( LocalLeaf leaf, LocalSymbolLeaf leafInfo, bool fullCopy = false )
		{
			if( fullCopy )
				leaf.CopyFrom(leafInfo);
			else
				leaf.UpdateFrom(leafInfo);
		}

		/// <summary>
		/// Only the name is compared; other folder fields do not count as a change here.
		/// </summary>
		protected override bool EqualFolderProperties( LocalSymbolsTreeNode folder, SymbolTreeBranchInfo folderInfo )
		{
			return string.Equals(folder.Name, folderInfo.Name);
		}

		/// <summary>
		/// A null other sorts before this node, and names are compared in natural order.
		/// </summary>
		public int CompareTo( LocalSymbolsTreeNodeBase other )
		{
			if( other == null )
				return 1;

			if( ReferenceEquals(this, other) )
				return 0;

			return QuadeRex.Text.NaturalStringComparer.Compare(Name, other.Name);
		}
	}
}
