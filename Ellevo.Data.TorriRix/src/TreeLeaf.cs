/*
 * Extends Leaf with ParentId in its equality and hash, so the same symbol under two different
 * parents counts as two separate leaves. Equals returns false for any other that is not a
 * TreeLeaf, even if its symbol and exchanges match.
 */
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    public sealed class TreeLeaf : Leaf
    {
        public TreeLeaf(bool isUserPermissioned, string parentId, ReadOnlyArray<SymbolTreeNodeAttribute> nodeAttribute,
            bool isEditable, bool isTableSupported, string copyright)
            : base(isUserPermissioned, nodeAttribute, parentId, isEditable, isTableSupported, copyright)
        {
        }

        public override bool Equals(Leaf other)
        {
            return other is TreeLeaf treeLeaf && ParentId == treeLeaf.ParentId && base.Equals(treeLeaf);
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(ParentId, base.GetHashCode());
        }
    }
}
