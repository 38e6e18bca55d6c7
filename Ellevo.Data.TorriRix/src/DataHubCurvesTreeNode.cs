/*
 * Models the Data Hub curve subtree as a chain of three folder kinds that share one base. The base
 * provides ordering by name and then namespace, leaf updates and the folder-change test. The root,
 * labelled "Data Hub", has no id and no leaves, and lists data source folders that it wraps as
 * DataHubDataSourceCurvesTreeNode. Those folders run their folder and symbol queries with an extra
 * true argument. Their subfolders come from the inherited MakeFolderImpl as plain
 * DataHubCurvesTreeNode, which query by namespace and id.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
    internal abstract class DataHubCurvesTreeNodeBase : GuidSymbolTreeNodeBase<DataHubLeaf, DataHubLeafImpl, DataHubFolder, DataHubCurvesTreeNode>, IComparable<DataHubCurvesTreeNodeBase>, WithNamespace
    {
        private readonly string _bareName;
        public string Namespace { get; }
        /// <summary>
        /// Falls back to Name when the folder info has no bare name or an empty one; nodes built
        /// from a plain name always fall back.
        /// </summary>
        public string BareName => _bareName ?? Name;

        protected DataHubCurvesTreeNodeBase(SymbolTreeNodeBase parent, DataHubFolder info) : base(parent, info)
        {
            Namespace = info.Namespace;
            _bareName = info.BareName?.NullIfEmpty();
        }

        protected DataHubCurvesTreeNodeBase(SymbolTreeNodeBase parent, string name) : base(parent, name)
        { }

        public int CompareTo(DataHubCurvesTreeNodeBase other)
        {
            // A null other sorts before this node.
            if (other == null)
            {
                return 1;
            }

            if (ReferenceEquals(this, other))
            {
                return 0;
            }

            // Name decides first, and Namespace only breaks ties.
            var result = NaturalStringComparer.Compare(Name, other.Name);
            if (result != 0)
            {
                return result;
            }

            return NaturalStringComparer.Compare(Namespace, other.Namespace);
        }

        protected override void UpdateLeaf(DataHubLeafImpl leafImpl, DataHubLeaf leafInfo, bool fullCopy = false)
        {
            // A full copy replaces the leaf's contents, while otherwise UpdateFrom applies the new
            // info to it.
            if (fullCopy)
            {
                leafImpl.CopyFrom(leafInfo);
                return;
            }

            leafImpl.UpdateFrom(leafInfo);
        }

        /// <summary>
        /// Only Name and Namespace are compared, so a folder whose other properties changed still
        /// counts as equal here.
        /// </summary>
        protected override bool EqualFolderProperties(DataHubCurvesTreeNode folderImpl, DataHubFolder folderInfo) =>
            string.Equals(folderImpl.Name, folderInfo.Name) &&
            string.Equals(folderImpl.Namespace, folderInfo.Namespace);

        protected override DataHubLeafImpl MakeLeafImpl(DataHubLeaf leafInfo)
        {
            return new DataHubLeafImpl(leafInfo);
        }

    }

    internal class DataHubCurvesTreeNode : DataHubCurvesTreeNodeBase, DataHubFolder
    {
        private readonly Suid _id;

        public DataHubCurvesTreeNode(SymbolTreeNodeBase parent, DataHubFolder info) :
            base(parent, info)
        {
            // Reading Value throws InvalidOperationException when info.Id is null, so every folder
            // info used here must carry an id.
            _id = info.Id.Value;
            IsUserPermissioned = info.IsUserPermissioned;
            NodeAttributes = info.NodeAttributes;
        }

        public override bool IsUserPermissioned { get; }
        public override ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; }
        protected internal override Suid? Id => _id;

        protected override IAsyncQueryResult<DataHubFolder> GetFolders() =>
            DataHubCurvesTreeQueries.GetFolders(Connection, Namespace, Id);

        protected override IAsyncQueryResult<DataHubLeaf> GetLeaves() =>
            DataHubCurvesTreeQueries.GetSymbols(Connection, Namespace, Id);

        protected override DataHubCurvesTreeNode MakeFolderImpl(DataHubFolder folderInfo)
        {
            return new DataHubCurvesTreeNode(this, folderInfo);
        }
    }

    internal class DataHubDataSourceCurvesTreeNode : DataHubCurvesTreeNode
    {
        public DataHubDataSourceCurvesTreeNode(SymbolTreeNodeBase parent, DataHubFolder folder) : base(parent, folder)
        { }

        /// <summary>
        /// Data source folders report as permissioned whatever the folder info says.
        /// </summary>
        public override bool IsUserPermissioned => true;

        protected override IAsyncQueryResult<DataHubFolder> GetFolders() =>
            DataHubCurvesTreeQueries.GetFolders(Connection, Namespace, Id, true);

        protected override IAsyncQueryResult<DataHubLeaf> GetLeaves() =>
            DataHubCurvesTreeQueries.GetSymbols(Connection, Namespace, Id, true);
    }

    internal class DataHubCurvesTreeRootNode : DataHubCurvesTreeNodeBase, DataHubFolder
    {
        public DataHubCurvesTreeRootNode(SymbolTreeNodeBase parent) : base(parent, "Data Hub")
        { }

        protected internal override Suid? Id => null;

        public override bool IsUserPermissioned => true;
        public override ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => NodeAttributeProviders.DataHub.FolderAttributes;

        protected override IAsyncQueryResult<DataHubFolder> GetFolders() =>
            DataHubSymbolTreeQueries.GetDataSourceFolders(Connection);

        /// <summary>
        /// The root holds only data source folders, never leaves.
        /// </summary>
        protected override IAsyncQueryResult<DataHubLeaf> GetLeaves() => EmptyAsyncQueryResult<DataHubLeaf>.Instance;

        protected override DataHubCurvesTreeNode MakeFolderImpl(DataHubFolder folderInfo)
        {
            // Only the root's direct children are data-source nodes; their own subfolders are
            // built by the inherited MakeFolderImpl.
            return new DataHubDataSourceCurvesTreeNode(this, folderInfo);
        }
    }
}
