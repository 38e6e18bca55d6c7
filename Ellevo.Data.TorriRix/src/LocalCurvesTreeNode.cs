/*
 * Represents a folder in the local curves tree that passes one access-permission flag set down its
 * whole subtree. Each child folder and each leaf it creates receives the same flags it was given.
 * It takes its id and node attributes from the branch info at construction. It counts as
 * permissioned only when the Read bit is set, and it never allows creating folders or symbols.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
    class LocalCurvesTreeNode : LocalCurvesTreeNodeBase,
        SymbolTreeBranchInfo,
        WithUdfProperties
    {
        private readonly Suid _id;
        private readonly LocalSymbolsAccessPermission.AccessPermission _permissionFlags;


        public LocalCurvesTreeNode(SymbolTreeNodeBase parent, SymbolTreeBranchInfo info, LocalSymbolsAccessPermission.AccessPermission permissionFlags) 
            : base(parent, info)
        {
            // The branch info must carry an id, because reading Value on an empty nullable throws
            // InvalidOperationException.
            _id = info.Id.Value;
            _permissionFlags = permissionFlags;
            NodeAttributes = info.NodeAttributes;
        }

        /// <summary>
        /// The WithId interface and the base class's Id both return this same stored id.
        /// </summary>
        Suid? WithId.Id => _id;
        protected internal override Suid? Id => _id;

        public override bool CanCreateFolder => false;
        public override bool CanCreateSymbol => false;
        /// <summary>
        /// Any flag combination that includes Read gives true, whether alone or together with other
        /// bits; a combination without the Read bit gives false.
        /// </summary>
        public override bool IsUserPermissioned => (_permissionFlags & LocalSymbolsAccessPermission.AccessPermission.Read) != 0;
        public override ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; }

        protected override LocalLeaf MakeLeafImpl(LocalSymbolLeaf leafInfo) => new LocalLeaf(leafInfo, _permissionFlags);
        protected override LocalCurvesTreeNode MakeFolderImpl(SymbolTreeBranchInfo folderInfo) => new LocalCurvesTreeNode(this, folderInfo, _permissionFlags);
    }
}
