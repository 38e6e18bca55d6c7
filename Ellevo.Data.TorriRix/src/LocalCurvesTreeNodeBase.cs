/*
 * Serves as the shared base for local curves tree folders. It loads child leaves and folders
 * through LocalCurvesTreeQueries, using the node's Connection and Id. It also tells the generic
 * base how to update an existing leaf and when a folder counts as changed. Nodes are ordered by a
 * natural string comparison of their names. Formulas can never be created here; whether symbols
 * can is left to subclasses.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
    internal abstract class LocalCurvesTreeNodeBase :
        GuidSymbolTreeNodeBase<LocalSymbolLeaf, LocalLeaf, SymbolTreeBranchInfo, LocalCurvesTreeNode>,
        IComparable<LocalCurvesTreeNodeBase>
    {
        protected LocalCurvesTreeNodeBase(SymbolTreeNodeBase parent, SymbolTreeBranchInfo info) : base(parent, info) { }
        protected LocalCurvesTreeNodeBase(SymbolTreeNodeBase parent, string name) : base(parent, name) { }

        public override bool CanCreateFormula => false;
        public abstract bool CanCreateSymbol { get; }

        #region GuidSymbolTreeBranchBase overrides

        protected override IAsyncQueryResult<LocalSymbolLeaf> GetLeaves() => 
            LocalCurvesTreeQueries.GetSymbols(Connection, Id);

        protected override IAsyncQueryResult<SymbolTreeBranchInfo> GetFolders() =>
            LocalCurvesTreeQueries.GetFolders(Connection, Id);

        protected override void UpdateLeaf(LocalLeaf leaf, LocalSymbolLeaf leafInfo, bool fullCopy = false)
        {
            // A full copy uses CopyFrom and returns at once, so UpdateFrom runs only for partial
            // updates and the two never both run.
            if (fullCopy)
            {
                leaf.CopyFrom(leafInfo);
                return;
            }

            leaf.UpdateFrom(leafInfo);
        }

        /// <summary>
        /// Only the names are compared, by ordinal comparison. A folder whose other info changed
        /// while its name stayed the same therefore counts as unchanged.
        /// </summary>
        protected override bool EqualFolderProperties(LocalCurvesTreeNode folder, SymbolTreeBranchInfo folderInfo)
        {
            return string.Equals(folder.Name, folderInfo.Name);
        }

        #endregion GuidSymbolTreeBranchBase overrides

        #region IComparable implementation

        public int CompareTo(LocalCurvesTreeNodeBase other)
        {
            // A null other sorts before any node. The same instance gives 0 without comparing
            // names.
            if (other == null) return 1;
            return ReferenceEquals(this, other)
                ? 0
                : NaturalStringComparer.Compare(Name, other.Name);
        }

        #endregion IComparable implementation
    }
}
