/*
 * Shared behaviour of Data Hub nodes. Each node keeps the namespace of its data source, and the
 * generic base's refresh logic calls the hooks here to update existing leaves and to decide
 * whether an existing folder object may be reused.
 */
using System;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Strings;

namespace Ellevo.Data.TorriRix
{
	internal abstract class DataHubSymbolTreeNodeBase : GuidSymbolTreeNodeBase<DataHubLeaf, DataHubLeafImpl, DataHubFolder, DataHubSymbolTreeNode>, IComparable<DataHubSymbolTreeNodeBase>, WithNamespace
	{
		private readonly string _bareName;

		protected DataHubSymbolTreeNodeBase(SymbolTreeNodeBase parent, DataHubFolder info)
			: base(parent, info)
		{
			this.Namespace = info.Namespace;
			// An empty bare name is stored as null, so BareName falls back to Name; the name-only
			// constructor also leaves Namespace and the bare name null.
			this._bareName = info.BareName?.NullIfEmpty();
		}

		protected DataHubSymbolTreeNodeBase(SymbolTreeNodeBase parent, string name)
			: base(parent, name)
		{
		}

		protected override void UpdateLeaf(DataHubLeafImpl dstLeaf, DataHubLeaf srcLeaf, bool fullCopy = false)
		{
			// With fullCopy, symbol and parent id are replaced as well; otherwise the identity
			// fields stay and only the other fields change.
			if (fullCopy)
			{
				dstLeaf.CopyFrom(srcLeaf);
			}
			else
			{
				dstLeaf.UpdateFrom(srcLeaf);
			}
		}

		protected override bool EqualFolderProperties(DataHubSymbolTreeNode folderImpl, DataHubFolder folderInfo)
		{
			// A folder whose name or namespace differs from the new row is rebuilt instead of
			// reused during a refresh.
			return String.Equals(folderImpl.Name, folderInfo.Name)
				&& String.Equals(folderImpl.Namespace, folderInfo.Namespace);
		}

		protected override DataHubLeafImpl MakeLeafImpl(DataHubLeaf leafInfo)
		{
			return new DataHubLeafImpl(leafInfo);
		}

		public string Namespace { get; }

		public string BareName => this._bareName ?? this.Name;

		public int CompareTo(DataHubSymbolTreeNodeBase other)
		{
			if (other is null)
			{
				return 1;
			}
			if (ReferenceEquals(this, other))
			{
				return 0;
			}
			// Folders are ordered by name first; the namespace only separates folders that share
			// the same name.
			var cmp = NaturalStringComparer.Compare(this.Name, other.Name);
			if (cmp != 0)
			{
				return cmp;
			}
			return NaturalStringComparer.Compare(this.Namespace, other.Namespace);
		}
	}
}
