/*
 * Finds the TreeViewItem container that shows a given data item, or that matches a predicate, by
 * walking the containers the tree has generated. Collapsed nodes are expanded only when
 * allowExpand is true, since their children have no containers otherwise. At each level the direct
 * children are tested first, then each child's subtree is searched depth-first in order; a child
 * expanded for the search is set back to its earlier state when its subtree holds no match, so
 * only the path to the found item stays expanded.
 */
using QuadeRex.Collections;
using Ellevo.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ellevo.Windows.Controls.Data
{
    public static class TreeViewHelpers
    {
        /// <summary>
        /// Matches by reference equality of each container's DataContext with item. A null item
        /// returns null without searching.
        /// </summary>
        public static TreeViewItem GetTreeViewItem(this TreeView treeView, object item, bool allowExpand)
        {
            if (treeView is null)
            {
                throw new ArgumentNullException(nameof(treeView));
            }

            return item is null
                ? null
                : GetTreeViewItemInternal(treeView, element => element.DataContext == item, allowExpand);
        }

        /// <summary>
        /// Same search as the extension above, but with a caller-supplied test; a null tree view or
        /// predicate throws ArgumentNullException.
        /// </summary>
        public static TreeViewItem GetTreeViewItem(
            TreeView treeView,
            Func<FrameworkElement, bool> matchPredicate,
            bool allowExpand)
        {
            if (treeView is null)
            {
                throw new ArgumentNullException(nameof(treeView));
            }

            return matchPredicate is null
                ? throw new ArgumentNullException(nameof(matchPredicate))
                : GetTreeViewItemInternal(treeView, matchPredicate, allowExpand);
        }

        /// <summary>
        /// Brings each child into view before testing it and stops at the first match, so the
        /// returned item is the last one scrolled to. Returns null when nothing matches.
        /// </summary>
        public static TreeViewItem TryGetChildItem(
            this ItemsControl parentContainer,
            Func<FrameworkElement, bool> matchPredicate,
            bool allowExpand)
        {
            foreach (var child in TryGetChildItems(parentContainer, allowExpand))
            {
                child.BringIntoView();

                if (matchPredicate(child))
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs lazily, so expanding and template work happen on the first MoveNext. A collapsed
        /// TreeViewItem yields nothing unless expansion is allowed, and one expanded here stays
        /// expanded. The items host is looked up as the template part named ItemsHost, then by a
        /// visual-tree search, then by a second search after a forced layout pass; if none is found
        /// nothing is yielded. Indexes whose container has not been generated are skipped.
        /// </summary>
        public static IEnumerable<TreeViewItem> TryGetChildItems(ItemsControl parentContainer, bool allowExpand)
        {
            if (parentContainer is TreeViewItem tvItem)
            {
                if (!tvItem.IsExpanded)
                {
                    if (!allowExpand)
                    {
                        yield break;
                    }

                    tvItem.IsExpanded = true;
                }
            }

            parentContainer.ApplyTemplate();

            var itemsPresenter = (ItemsPresenter)parentContainer.Template.FindName("ItemsHost", parentContainer);

            if (itemsPresenter is null)
            {
                itemsPresenter = VisualTreeUtils.FindVisualChild<ItemsPresenter>(parentContainer);

                if (itemsPresenter is null)
                {
                    parentContainer.UpdateLayout();
                    itemsPresenter = VisualTreeUtils.FindVisualChild<ItemsPresenter>(parentContainer);
                }
            }

            if (itemsPresenter is null)
            {
                yield break;
            }

            itemsPresenter.ApplyTemplate();

            var children = (VisualTreeHelper.GetChild(itemsPresenter, 0) as Panel)?.Children;

            for (int i = 0, count = parentContainer.Items.Count; i < count; i++)
            {
                var tvItemChild = (TreeViewItem)parentContainer.ItemContainerGenerator.ContainerFromIndex(i);

                if (tvItemChild is not null)
                {
                    yield return tvItemChild;
                }
            }
        }

        /// <summary>
        /// The container itself is tested first; a TreeView root is never a TreeViewItem, so only
        /// its descendants can match.
        /// </summary>
        private static TreeViewItem GetTreeViewItemInternal(
            ItemsControl container,
            Func<FrameworkElement, bool> matchPredicate,
            bool allowExpand)
        {
            if (container is null)
            {
                return null;
            }

            if (container is TreeViewItem tvItem && matchPredicate(tvItem))
            {
                return tvItem;
            }

            var children = TryGetChildItems(container, allowExpand).ToArray();

            if (children.IsNonEmpty())
            {
                foreach (var child in children)
                {
                    if (matchPredicate(child))
                    {
                        return child;
                    }
                }

                foreach (var child in children)
                {
                    child.BringIntoView();
                    // Captured before the recursive call, which may expand the child, so the
                    // finally block can restore it when the subtree has no match. Example: a
                    // collapsed child with allowExpand true is expanded, nothing matches, and it
                    // is collapsed again.
                    var wasExpanded = child.IsExpanded;
                    TreeViewItem result = null;

                    try
                    {
                        if ((result = GetTreeViewItemInternal(child, matchPredicate, allowExpand)) is not null)
                        {
                            return result;
                        }
                    }
                    finally
                    {
                        if (result is null)
                        {
                            child.IsExpanded = wasExpanded;
                        }
                    }
                }
            }

            return null;
        }
    }
}
