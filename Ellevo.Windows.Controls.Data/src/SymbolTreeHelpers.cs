/*
 * Finds the WPF TreeViewItem that shows a symbol-tree branch or an item inside it, and builds
 * separator-joined paths for branches. GetTreeViewItemInternal first recurses from a branch up to
 * its topmost ancestor. It then descends one level per ancestor through TryGetChildItem, using
 * predicates built from IsMatchingNode. A node matches when it is the same object, when both sides
 * carry equal Ids, or, for user-defined formulas, when symbol and visibility are equal. The file
 * also defines the IsDropLocation attached bool property.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public static class SymbolTreeHelpers
    {
        /// <summary>
        /// Registered without metadata, so the flag reads as false until it is set.
        /// </summary>
        public static readonly DependencyProperty IsDropLocationProperty = DependencyProperty.RegisterAttached(
            "IsDropLocation", typeof(bool), typeof(SymbolTreeHelpers));

        public static bool GetIsDropLocation(DependencyObject obj)
        {
            return (bool) obj.GetValue(IsDropLocationProperty);
        }

        public static void SetIsDropLocation(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDropLocationProperty, BooleanBoxes.Box(value));
        }

        /// <summary>
        /// Returns null for a null item, or when no container for the branch is found. If the
        /// branch container's own data already matches the item, that container is returned instead
        /// of a child.
        /// </summary>
        public static TreeViewItem GetTreeViewItem(TreeView treeView, SymbolTreeBranch branch, object item, bool allowExpand = true)
        {
            if (treeView == null)
                throw new ArgumentNullException(nameof(treeView));
            if (branch == null)
                throw new ArgumentNullException(nameof(branch));
            if (item == null)
                return null;

            if (GetTreeViewItemInternal(treeView, branch, allowExpand) is TreeViewItem branchItem)
            {
                if (IsMatchingNode(branchItem, item))
                    return branchItem;

                var matchPredicate = GetMatchPredicateDelegate(item);
                return branchItem.TryGetChildItem(matchPredicate, allowExpand); //explicitly check the children of the branch
            }

            return null;
        }

        private static ItemsControl GetTreeViewItemInternal(ItemsControl rootContainer, SymbolTreeBranch branch, bool allowExpand)
        {
            var matchPredicate = GetMatchPredicateDelegate(branch);
            var     parentBranch   = branch.Parent;
            if (parentBranch != null)
            {
                // If the parent's container is not found, the search falls back to the root's
                // direct children rather than giving up.
                var parentTreeItem = GetTreeViewItemInternal(rootContainer, parentBranch, allowExpand);
                if (parentTreeItem != null)
                    return parentTreeItem.TryGetChildItem(matchPredicate, allowExpand);
            }
            return rootContainer.TryGetChildItem(matchPredicate, allowExpand);
        }

        private static bool IsMatchingNode(FrameworkElement element, object node)
        {
            var dataContext = element.DataContext;
            // Reference equality is checked first, so the same data object matches without needing
            // an Id.
            if (dataContext == node)
                return true;

            if (node is WithId nodeId)
            {
                if (dataContext is WithId elementId && Equals(elementId.Id, nodeId.Id))
                    return true;
            }

            if (node is UserDefinedFormulaInfo udfNode)
            {
                if (dataContext is UserDefinedFormulaInfo udfElement &&
                    string.Equals(udfElement.Symbol, udfNode.Symbol) &&
                    Equals(udfElement.Visibility, udfNode.Visibility))
                {
                    return true; //tree implementation will create new dataitems => they can only be compared by symbol & visibility
                }
            }

            return false;
        }

        public static string GetBranchPath(this SymbolTreeBranch branch, char separatorChar = '\\')
        {
            if (branch == null)
                throw new ArgumentNullException(nameof(branch));

            var sb = new StringBuilder();
            GetBranchPathRecursive(branch, sb, separatorChar);
            return sb.ToString();
        }

        public static SymbolTreeFolder? TryGetBranchFolder(SymbolTreeBranch branch, char separatorChar = '\\')
        {
            return branch == null
                ? null
                : new SymbolTreeFolder($"MV{separatorChar}{GetBranchPath(branch, separatorChar)}");
        }

        private static Func<FrameworkElement, bool> GetMatchPredicateDelegate(object node)
        {
            // The closure captures node, so every container passed to TryGetChildItem is tested
            // against the same target.
            return element =>
            {
                return IsMatchingNode(element, node);
            };
        }

        /// <summary>
        /// The topmost branch, which has no parent, adds no name, so root &gt; A &gt; B gives
        /// "A\B". The Length check puts the separator only between names and never in front.
        /// </summary>
        private static void GetBranchPathRecursive(SymbolTreeBranch branch, StringBuilder sb, char separatorChar)
        {
            var parent = branch.Parent;
            if (parent != null)
            {
                GetBranchPathRecursive(branch.Parent, sb, separatorChar);
                if (sb.Length > 0)
                {
                    sb.Append(separatorChar);
                }

                sb.Append(branch.Name);
            }
        }
    }
}
