using System;
using System.Windows;

using Ellevo.Data;
using QuadeRex.Collections;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class LeafReference
    {
        SymbolTreeLeaf _leaf;

        public LeafReference(int depth, SymbolTreeLeaf leaf)
        {
            Depth = depth;
            _leaf = leaf;
        }

        public int Depth { get; private set; }

        public SymbolTreeLeaf Leaf {
            get {
                return _leaf;
            }
            set {
                if(value == null)
                    throw new ArgumentNullException("Leaf.value");
                _leaf = value;
            }
        }

        public string Symbol { get { return _leaf.Symbol; } }

        public Thickness Padding {
            // Left padding grows by 20 for each level past the first: depth 0 or 1 gives 4, and
            // depth 3 gives 4 + 2 * 20 = 44; top, right and bottom stay fixed.
            get { return new Thickness(4 + Math.Max(0, Depth - 1) * 20, 1, 4, 1); }
        }

        public string CopyrightLink {
            get {
                var corr = _leaf as CopyrightItem;
                return corr != null ? corr.Copyright : null;
            }
        }

        public bool IsUdf {
            get { return _leaf is UserDefinedFormulaSymbolTreeLeaf; }
        }

        public bool IsLocalSymbol {
            get { return _leaf is LocalSymbolLeaf; }
        }

        public bool IsEditable {
            get { return _leaf.IsEditable; }
        }

        public bool IsDeletable {
            // Only formula or local-symbol leaves can be deleted, and only when the leaf is also
            // editable.
            get { return (IsUdf || IsLocalSymbol) && IsEditable; }
        }

        public ReadOnlyArray<SymbolTreeNodeAttribute> LeafAttributes {
            get { return _leaf.NodeAttributes; }
        }
    }
}
