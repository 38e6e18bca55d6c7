using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
	public class SymbolTreeBehaviors
	{
		#region Dependency properties

		/// <summary>
		/// Defines the composition of the TreeView control that is exposed to the outside world.
		/// </summary>
		public static readonly DependencyProperty SelectionCompositionProperty = DependencyProperty.RegisterAttached(
			"SelectionComposition", typeof(SymbolTreeItemsComposition), typeof(SymbolTreeBehaviors),
			new FrameworkPropertyMetadata(SymbolTreeItemsComposition.None, FrameworkPropertyMetadataOptions.Inherits));

		/// <summary>
		/// Defines a list of arbitrary items for the TreeView control.
		/// </summary>
		public static readonly DependencyProperty TreeItemsProperty =
			DependencyProperty.RegisterAttached(
				"TreeItems", typeof(IEnumerable<object>), typeof(SymbolTreeBehaviors),
				new FrameworkPropertyMetadata(OnTreeItemsChanged)
			);

		private static readonly ConditionalWeakTable<DependencyObject, NotifyCollectionChangedEventHandler> CollectionChangedHandlers =
			new ConditionalWeakTable<DependencyObject, NotifyCollectionChangedEventHandler>();

		/// <summary>
		/// Contains the behavior that reacts to changes of TreeItems.
		/// </summary>
		private static void OnTreeItemsChanged(DependencyObject depo, DependencyPropertyChangedEventArgs args)
		{
			var handler = CollectionChangedHandlers.GetValue(depo, target =>
				(sender, e) =>
				{
					if (sender is IEnumerable<object> list)
					{
						// Update SelectionComposition because list was modified
						var newComposition = DetermineCompositionOf(list);
						SetSelectionComposition(target, newComposition);
					}
				});

			// Remove CollectionChanged-eventhandler from old value if old value was INotifyCollectionChanged
			if (args.OldValue is INotifyCollectionChanged incc)
			{
				incc.CollectionChanged -= handler;
			}

			// Update SelectionComposition because TreeItems changed.
			var composition = DetermineCompositionOf(args.NewValue as IEnumerable<object>);
			SetSelectionComposition(depo, composition);

			// Add CollectionChanged-eventhandler to new value if new value can raise the CollectionChanged-event
			if (args.NewValue is INotifyCollectionChanged incc2)
			{
				incc2.CollectionChanged += handler;
			}
		}

		/// <summary>
		/// Determines the SymbolTreeItemsComposition, which tells types of items a TreeView contains.
		/// </summary>
		private static SymbolTreeItemsComposition DetermineCompositionOf(IEnumerable<object> treeItems)
		{
			if (treeItems == null)
				return SymbolTreeItemsComposition.None;

			using (var e = treeItems.GetEnumerator())
			{
				if (e.MoveNext())
				{
					var leaves = new HashSet<string>();
					var branches = new List<SymbolTreeBranch>();

					do
					{
						switch (e.Current)
						{
							case SymbolTreeLeaf leaf:
								leaves.Add(leaf.Symbol);
								break;

							case LeafReference leafReference:
								var referencedLeaf = leafReference.Leaf;
								leaves.Add(referencedLeaf.Symbol);
								break;

							case SymbolTreeBranch branch:
								branches.Add(branch);
								break;

							case BranchReference branchReference:
								branches.Add(branchReference.Branch);
								break;
						}
					} while (e.MoveNext());

					var symbolsCountInLeaves = leaves.Count;
					var branchesContainsLeaversCount = branches.Count(
						b => !b.ChildLeaves.Any(childLeaf => leaves.Contains(childLeaf.Symbol)));

					return branchesContainsLeaversCount > 0 ?
						(symbolsCountInLeaves > 0 ? SymbolTreeItemsComposition.MultipleSymbolsOrMixed : SymbolTreeItemsComposition.FoldersOnly) :
						(symbolsCountInLeaves > 1 ? SymbolTreeItemsComposition.MultipleSymbolsOrMixed : SymbolTreeItemsComposition.SingleSymbol);
				}

				return SymbolTreeItemsComposition.None;
			}
		}

		public static SymbolTreeItemsComposition GetSelectionComposition(DependencyObject depo) =>
			(SymbolTreeItemsComposition)depo.GetValue(SelectionCompositionProperty);

		public static void SetSelectionComposition(DependencyObject depo, SymbolTreeItemsComposition composition) =>
			depo.SetValue(SelectionCompositionProperty, composition);

		public static IEnumerable<object> GetTreeItems(DependencyObject depo) =>
			(IEnumerable<object>)depo.GetValue(TreeItemsProperty);
		public static void SetTreeItems(DependencyObject depo, IEnumerable<object> treeItems) =>
			depo.SetValue(TreeItemsProperty, treeItems);

		#endregion
	}
}
