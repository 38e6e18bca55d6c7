/*
 * Base for tree nodes keyed by an optional server id. It exposes that id and the parent's id
 * through the WithId and WithParentId interfaces, and it stores the description and table support
 * taken from the branch info.
 */
using QuadeRex;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	internal abstract class GuidSymbolTreeNodeBase : SymbolTreeNodeBase, SymbolTreeBranchInfo
	{
		protected internal abstract Suid? Id { get; }

		protected GuidSymbolTreeNodeBase(SymbolTreeNodeBase parent, SymbolTreeBranchInfo info)
			: base(parent, info.Name)
		{
			this.Description = info.Description;
			// info must also implement WithTableSupported, or this cast throws.
			this.TableSupported = ((WithTableSupported)info).TableSupported;
		}

		protected GuidSymbolTreeNodeBase(SymbolTreeNodeBase parent, string name)
			: base(parent, name)
		{
			// Nodes built from a name alone have no description, and their TableSupported stays
			// false.
			this.Description = null;
		}

		Suid? WithId.Id => this.Id;

		/// <summary>
		/// A parent that does not implement WithId gives a null ParentId.
		/// </summary>
		protected internal virtual Suid? ParentId => (this.Parent as WithId)?.Id;

		Suid? WithParentId.ParentId => this.ParentId;

		protected internal abstract void RefreshIfNeeded();

		public string Description { get; protected internal set; }

		public override bool TableSupported { get; }
	}
}
