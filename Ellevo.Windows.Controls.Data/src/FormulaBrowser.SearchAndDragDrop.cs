/*
 * Handles mouse, keyboard and drag-and-drop input for the formula browser's symbol tree and search
 * results list, plus type-ahead search, a delayed symbol search and folder path opening. The mouse
 * preview handlers choose by button and click count whether to select, expand, add a leaf or
 * return to the root. Typed characters build SearchFilterText, which restarts the search box's
 * show-then-hide animation and drives a depth-first walk of the realized tree containers. Each
 * change to the search string restarts a one-second dispatcher timer, and its tick runs the facet
 * search and publishes the results. A drop resolves a target branch from the item under the
 * pointer, then moves or copies each dragged folder or formula through HandleFacetOperation,
 * depending on the Control key and on visibility.
 */
using Microsoft.Win32;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Ellevo.Windows.Controls.Data
{
	#region ItemsControls

	public partial class FormulaBrowser : Control
	{
		#region Tree/Search area - events

		/// <summary>
		/// Checks run in a fixed order: the back button, then even left click counts or a middle
		/// click, then odd left click counts, then a right click. A double click arrives with
		/// ClickCount 2 and takes the second path.
		/// </summary>
		private void OnTreeViewPreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Another handler has already consumed this press, so nothing here should act on it.
			if (e.Handled) return;

			// The mouse back button navigates back, and the event is marked handled only when that
			// navigation succeeded.
			if (e.ChangedButton == MouseButton.XButton1 && e.XButton1 == MouseButtonState.Pressed)
			{
				e.Handled = TryNavigateBackInTreeView();
				return;
			}

			// Testing parity rather than equality with 2 makes counts of 4, 6 and so on behave as
			// double clicks too; a middle press shares this path.
			if ((e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed
				 && e.ClickCount % 2 == 0)
				|| (e.ChangedButton == MouseButton.Middle && e.MiddleButton == MouseButtonState.Pressed))
			{
				var tvi = VisualTreeUtils.OriginalSourceOrVisualParent<TreeViewItem>(e, _treeView);
				if (tvi != null)
				{
					// ToggleExpanded changes expansion only when this branch is already
					// CurrentBranch, so it runs after the selection call.
					if (tvi.DataContext is SymbolTreeBranchAdapter branch)
					{
						TrySelectTreeBranch(branch, scrollIntoView: true, focus: true);
						ToggleExpanded(branch);
					}
					else if (tvi.DataContext is UserDefinedFormulaSymbolTreeLeaf leaf)
					{
						// Double or middle clicks pass false as the second argument, while a
						// single click on a leaf passes true.
						OnAddLeafRequested(leaf, false);
					}

					e.Handled = true;
					return;
				}

				// A middle click on empty tree space returns to the root; the scroll bar check
				// keeps clicks on the scroll bar from resetting the view.
				if (e.ChangedButton == MouseButton.Middle)
				{
					var scrollBar = VisualTreeUtils.OriginalSourceOrVisualParent<ScrollBar>(e, _treeView);
					if (scrollBar == null)
					{
						GoToRoot(false, true);
						return;
					}
				}
			}
			else if (e.ChangedButton == MouseButton.Left
					 && e.LeftButton == MouseButtonState.Pressed
					 && e.ClickCount % 2 == 1)
			{
				// Single click (odd count): empty space outside the scroll bar goes to the root,
				// and a formula leaf is requested with true.
				var tvi = VisualTreeUtils.OriginalSourceOrVisualParent<TreeViewItem>(e, _treeView);
				if (tvi == null)
				{
					var scrollBar = VisualTreeUtils.OriginalSourceOrVisualParent<ScrollBar>(e, _treeView);
					if (scrollBar == null)
					{
						GoToRoot(false, true);
						return;
					}
				}
				else if (tvi.DataContext is UserDefinedFormulaSymbolTreeLeaf leaf)
				{
					OnAddLeafRequested(leaf, true);
					return;
				}
			}
			else if (e.ChangedButton == MouseButton.Right
					 && e.RightButton == MouseButtonState.Pressed)
			{
				// The tree gets keyboard focus before the selection call below runs.
				if (!_treeView.IsKeyboardFocusWithin)
				{
					_treeView.Focus();
				}

				var tvi = VisualTreeUtils.OriginalSourceOrVisualParent<TreeViewItem>(e, _treeView);
				if (tvi != null)
				{
					TrySelectTreeViewItem(tvi, true, true);
					e.Handled = true;
					return;
				}

				// A right click on empty space returns to the root and then focuses the tree
				// again.
				var scrollBar = VisualTreeUtils.OriginalSourceOrVisualParent<ScrollBar>(e, _treeView);
				if (scrollBar == null)
				{
					GoToRoot(false, true);
					_treeView.Focus();
				}
			}
		}

		private void OnSearchResultsSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateSelectedItem();
		}

		/// <summary>
		/// Each removal shifts the rest of the string left, so i is decremented to test the
		/// character that moved into slot i. For "a\tb", the tab at i=1 is removed and the loop
		/// then checks 'b' at index 1, returning "ab". An empty string comes back unchanged.
		/// </summary>
		private string RemoveFilterControlCharacters(string filter)
		{
			for (int i = 0; i < filter.Length; i++)
			{
				if (char.IsControl(filter[i]))
				{
					filter = filter.Remove(i, 1);
					i--;
				}
			}

			return filter;
		}

		/// <summary>
		/// Type-ahead search over the tree runs only outside SymbolEditMode; in edit mode the input
		/// passes through untouched.
		/// </summary>
		private void OnTreePreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if (!SymbolEditMode)
			{
				var newFilter = RemoveFilterControlCharacters(e.Text);
				// Input made only of control characters, such as a backspace, is ignored and left
				// unhandled.
				if (string.IsNullOrEmpty(newFilter))
				{
					return;
				}

				var now = DateTime.Now;
				var elapsed = now - _lastSearchTimestamp;
				_lastSearchTimestamp = now;

				var oldFilter = SearchFilterText ?? string.Empty;
				// Keys typed two seconds or more apart start a fresh filter and move past the
				// current item. Faster keys extend the filter and search from the current item,
				// which stays selected if it still matches. For example, "s" then "u" within a
				// second gives "su".
				if (elapsed.TotalSeconds >= 2)
				{
					SearchFilterText = newFilter;
					SelectNext();
				}
				else
				{
					SearchFilterText = oldFilter + newFilter;
					SelectNext(false);
				}

				e.Handled = true;
			}
		}

		/// <summary>
		/// An empty filter leaves the search box untouched.
		/// </summary>
		private void OnSearchFilterTextChanged()
		{
			var value = SearchFilterText;
			if (string.IsNullOrEmpty(value))
			{
				return;
			}

			// The animation is built once and reused. It shows the box at 0 s and collapses it at
			// 2 s, the same window that OnTreePreviewTextInput uses to reset the filter.
			if (_hideAnimation == null)
			{
				const double seconds = 2;

				_hideAnimation = new ObjectAnimationUsingKeyFrames();
				_hideAnimation.Duration = TimeSpan.FromSeconds(seconds);

				DiscreteObjectKeyFrame visibleFrame = new DiscreteObjectKeyFrame(Visibility.Visible, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)));
				_hideAnimation.KeyFrames.Add(visibleFrame);

				DiscreteObjectKeyFrame collapsedFrame = new DiscreteObjectKeyFrame(Visibility.Collapsed, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds)));
				_hideAnimation.KeyFrames.Add(collapsedFrame);
			}

			// Starting the animation again on each filter change restarts the two-second visible
			// period.
			_searchBox?.BeginAnimation(VisibilityProperty, _hideAnimation);
		}

		/// <summary>
		/// Selects the first item, in LoopSymbolTree order, whose title starts with the filter,
		/// ignoring case. When nothing matches, the selection stays as it is.
		/// </summary>
		private void SelectNext(bool alwaysGoToNext = true)
		{
			var filter = SearchFilterText ?? string.Empty;
			if (_treeView.Items.Count == 0 || string.IsNullOrEmpty(filter))
			{
				return;
			}

			foreach (var treeItem in LoopSymbolTree(alwaysGoToNext))
			{
				var title = GetElementTitle(treeItem.DataContext).ToLowerInvariant();
				if (title.StartsWith(filter, StringComparison.InvariantCultureIgnoreCase))
				{
					TrySelectTreeViewItem(treeItem, true, true);
					return;
				}
			}
		}

		/// <summary>
		/// When alwaysGoToNext is false, the current item is yielded first so that a still-matching
		/// selection is kept.
		/// </summary>
		private IEnumerable<TreeViewItem> LoopSymbolTree(bool alwaysGoToNext = true)
		{
			if (!alwaysGoToNext)
			{
				yield return _currentTreeItem;
			}

			// Starts with the current item's own children and bubbles outward from there.
			foreach (var treeItem in LoopSymbolTree(_currentTreeItem, 0, _currentTreeItem.Items.Count, true))
			{
				yield return treeItem;
			}
		}

		/// <summary>
		/// Depth-first pre-order walk over generated containers: children of a collapsed
		/// TreeViewItem are skipped, while a non-TreeViewItem control such as the tree itself is
		/// always entered. With bubble set, the walk then continues with the control's later
		/// siblings at each ancestor level, and afterwards yields the items before startIndex, so
		/// the search wraps to items above the current one. Example: from the third of four
		/// children of P, the walk covers the current item's subtree, then P's fourth child, then
		/// the higher levels, then P's children 0–2.
		/// </summary>
		private IEnumerable<TreeViewItem> LoopSymbolTree(ItemsControl control, int startIndex, int count, bool bubble)
		{
			var thisContainer = control as TreeViewItem;
			if (count > 0 && (thisContainer == null || thisContainer.IsExpanded))
			{
				for (int i = startIndex; i < count; ++i)
				{
					var treeItem = control.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;

					yield return treeItem;

					foreach (var child in LoopSymbolTree(treeItem, 0, treeItem.Items.Count, false))
					{
						yield return child;
					}
				}
			}

			if (bubble)
			{
				var parentContainer = GetTreeViewItemParentControl(control as TreeViewItem);
				if (parentContainer != null)
				{
					// The start index is one past the control's own position in its parent, so the
					// walk resumes at the next sibling.
					foreach (var x in LoopSymbolTree(parentContainer,
						parentContainer.Items.IndexOf(control.DataContext) + 1, parentContainer.Items.Count, true))
					{
						yield return x;
					}
				}
			}

			if (startIndex > 0)
			{
				foreach (var x in LoopSymbolTree(control, 0, startIndex, false))
				{
					yield return x;
				}
			}
		}

		/// <summary>
		/// Branches match on Name and leaves on Description. Anything else yields an empty title,
		/// which never matches because SelectNext rejects empty filters.
		/// </summary>
		private string GetElementTitle(object element)
		{
			if (element is SymbolTreeBranch symbolTreeBranch)
			{
				return symbolTreeBranch.Name;
			}

			if (element is SymbolTreeLeaf symbolTreeLeaf)
			{
				return symbolTreeLeaf.Description;
			}

			return string.Empty;
		}

		/// <summary>
		/// Branches other than CurrentBranch are ignored; expand is passed to SetCurrentBranch
		/// unchanged, including null.
		/// </summary>
		private void ToggleExpanded(SymbolTreeBranch branch, bool? expand = null)
		{
			if (branch != null && ReferenceEquals(branch, this.CurrentBranch))
			{
				SetCurrentBranch(branch, expand);
			}
		}

		/// <summary>
		/// Clearing CurrentPathOpener first makes the Finished handler of any earlier opener see a
		/// mismatch and dispose itself. If the opener already has a Result after construction, the
		/// callback runs at once and the opener is disposed. Otherwise the opener is stored, and
		/// its callback fires only if it is still the current opener when it finishes. Without a
		/// CurrentRoot the callback is never invoked.
		/// </summary>
		private void CascadeOpenFolder(IEnumerable<string> pathSegments, Action<bool, SymbolTreeBranch> onFinishedAction)
		{
			CurrentPathOpener = null;

			var rootBranch = this.CurrentRoot;
			if (rootBranch != null)
			{
				var opener = new PathOpener(rootBranch, pathSegments);
				if (opener.Result != null)
				{
					try
					{
						onFinishedAction?.Invoke(opener.Result.HasValue, opener.DeepestReachedBranch);
					}
					finally
					{
						opener.Dispose();
					}
				}
				else
				{
					CurrentPathOpener = opener;
					PathOpener.FinishedHandler handler = null;
					CurrentPathOpener.Finished += handler = (pathOpener, isFolderReached, deepestReachedBranch) =>
					{
						// A newer CascadeOpenFolder call has replaced this opener, so its result
						// is discarded.
						if (pathOpener == CurrentPathOpener)
						{
							try
							{
								onFinishedAction?.Invoke(isFolderReached, deepestReachedBranch);
							}
							finally
							{
								CurrentPathOpener = null;
							}
						}
						else
						{
							pathOpener?.Dispose();
						}
					};
				}
			}
		}

		/// <summary>
		/// Expands tree view (if possible). 
		/// </summary>
		public void OpenFolder(IEnumerable<string> pathSegments)
		{
			// Navigates to the deepest branch that was reached, even when the full path was not,
			// and does nothing when no branch was reached.
			Action<bool, SymbolTreeBranch> onFinishedAction = (isFolderReached, deepestReachedBranch) =>
			{
				if (deepestReachedBranch != null)
				{
					// Note: using BeginInvoke because tree view may have finished building
					// later than the PathOpener (background thread).
					Dispatcher.BeginInvoke(
						new Action(() => GoTo(deepestReachedBranch)));
				}
			};

			CascadeOpenFolder(pathSegments, onFinishedAction);
		}

		/// <summary>
		/// Expands tree view (if possible). 
		/// </summary>
		public void OpenFolder(SymbolTreeFolder folder)
		{
			// The [0] item contains non user-defined folder structure
			OpenFolder(folder.Segments.Skip(1));
		}

		/// <summary>
		/// Starts the delayed search
		/// </summary>
		private void OnSearchStringChanged(string oldVal, string newVal)
		{
			// A whitespace-only string counts as not searching. Old results are cleared at once so
			// they are not shown while the next search waits.
			var searchString = (newVal ?? string.Empty).Trim();
			this.SearchResultsDataContext = null;

			var isSearching = !string.IsNullOrEmpty(searchString);
			this.SymbolSearchMode = isSearching;

			UpdateSelectedItem();
			// Each change stops the timer, so the search runs only one second after the last
			// change; quickly typing "sum" triggers a single search.
			EnsureTimerInStoppedMode();

			if (isSearching)
			{
				StartSearchTimer();
			}
		}

		/// <summary>
		/// Prevents the origin from deselecting
		/// </summary>
		/// <param name="sender">The <see cref="System.Object" /> instance containing the event data.</param>
		/// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs" /> instance containing the event data.</param>
		private void OnSearchResultsPreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// An odd left click count, including a triple click, is always marked handled, even
			// off an item; on a formula item it requests the add with true.
			if (e.Handled) return;

			if (e.ChangedButton == MouseButton.Left
				 && e.LeftButton == MouseButtonState.Pressed
				 && e.ClickCount % 2 == 1)
			{
				var item = VisualTreeUtils.SourceOrVisualParent<ListBoxItem>(e.OriginalSource);
				if (item != null)
				{
					if (item.DataContext is UserDefinedFormulaSymbolTreeLeaf formula)
					{
						OnAddLeafRequested(formula, true);
					}
				}

				e.Handled = true;
				return;
			}

			// Odd counts have already returned above, so only even left counts or a middle press
			// reach this point; here the add is requested with false.
			if ((e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed
				 && e.ClickCount >= 2)
				|| (e.ChangedButton == MouseButton.Middle && e.MiddleButton == MouseButtonState.Pressed))
			{
				var sli = VisualTreeUtils.SourceOrVisualParent<ListBoxItem>(e.OriginalSource);

				if (sli != null)
				{
					if (sli.DataContext is UserDefinedFormulaSymbolTreeLeaf formula)
					{
						OnAddLeafRequested(formula, false);
					}

					e.Handled = true;
				}
			}
		}

		private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
		{
			// Ctrl+C copies and returns without marking the key handled.
			if (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control))
			{
				switch (e.Key)
				{
					case Key.C:
						CopySelectedToClipboard();
						return;
				}
			}

			// Return adds every selected search result in turn.
			if (e.Key == Key.Return)
			{
				e.Handled = true;

				foreach (var leaf in this.SelectedSearchResults)
				{
					OnAddLeafRequested(leaf, false);
				}
			}
		}

		/// <summary>
		/// Searches only on a UserDefinedSymbolsFacet with a non-blank string, after ensuring the
		/// UDF prefix. Null is returned in every other case, and the tick then publishes null as
		/// the results.
		/// </summary>
		private SymbolSearchResult TryGetSymbolSearch(string searchString)
		{
			if (Facet is UserDefinedSymbolsFacet udfFacet
					&& !string.IsNullOrWhiteSpace(searchString))
			{
				var searchFacet = udfFacet.AsFacetSafe<SymbolSearchFacet>();
				if (searchFacet != null)
				{
					searchString = FormulaUtilities.EnsureUdfPrefix(searchString);
					return searchFacet.SmartSymbolSearch(searchString, 0, null);
				}
			}

			return null;
		}

		/// <summary>
		/// On first use the helper creates the timer; in either case Start begins a full one-second
		/// interval.
		/// </summary>
		private void StartSearchTimer()
		{
			if (_searchTimer == null)
			{
				EnsureTimerInStoppedMode();
			}
			_searchTimer.Start();
		}

		private void EnsureTimerInStoppedMode()
		{
			if (_searchTimer == null)
			{
				// Background priority lets the tick wait behind input and rendering work already
				// queued on the dispatcher.
				_searchTimer = new DispatcherTimer(DispatcherPriority.Background, this.Dispatcher);
				_searchTimer.Interval = TimeSpan.FromSeconds(1);
				_searchTimer.Tick += this.OnSearchTimerTick;
			}
			else
			{
				_searchTimer.Stop();
			}
		}

		private void OnSearchTimerTick(object sender, EventArgs e)
		{
			// The tick stops the timer so the search runs once per pause. It reads SearchString as
			// it stands now, and TryGetSymbolSearch rejects blank strings.
			var timer = _searchTimer;
			if (timer != null)
			{
				timer.Stop();
				this.SearchResultsDataContext = TryGetSymbolSearch(this.SearchString);
			}
		}

		#endregion


		#region Tree/Search area - huh?

		private void OnHomeButtonClick(object sender, RoutedEventArgs e)
		{
			GoToRoot(true, true);
		}

		/// <summary>
		/// A null formula refreshes the whole root. Otherwise the formula's parent branch is looked
		/// up without loading and refreshed, with a fallback to the root when it is not found.
		/// Without a root, nothing happens.
		/// </summary>
		public async Task RefreshFormulasParentBranch(UserDefinedFormulaSymbolTreeLeaf formula)
		{
			var root = this.CurrentRoot;
			if (root != null)
			{
				if (formula == null)
				{
					await TryRefresh(root);
				}
				else
				{
					var branch = root.FindChildNoLoad(formula.ParentId);
					await TryRefresh(branch ?? root);
				}
			}
		}


		/// <summary>
		/// Enables preview-based drag and drop, including right-click drags, and attaches the
		/// handler when one is given. A null control is left unconfigured and the method returns
		/// false.
		/// </summary>
		private static bool TrySetupDragSourceForList(ItemsControl control, DragSourceHelper.DragInitiatedEventHandler dragInitiatedHandler)
		{
			if (control != null)
			{
				ItemsControlDragDropHelper.SetUsePreviewDragEvents(control, true);
				DragSourceHelper.SetUsePreviewMouseEvents(control, true);
				DragSourceHelper.SetIsDragSource(control, true);

				DragSourceHelper.SetAllowRightClickDrag(control, true);

				if (dragInitiatedHandler != null)
				{
					DragSourceHelper.AddDragInitiatedHandler(control, dragInitiatedHandler);
				}
				return true;
			}

			return false;
		}

		#endregion


		#region Drag and drop

		private void OnTreeViewDragInitiated(object sender, DragSourceHelper.DragInitiatedEventArgs e)
		{
			if (!e.Handled && (e.ContainerElement != null))
			{
				// The drag payload comes from the control's current selection, not directly from
				// the container under the pointer.
				var data = TryGetSelectedDataObject(_treeView);
				e.Handled = DoEntitiesDrag(data, e);
			}
		}

		private void OnSearchResultsDragInitiated(object sender, DragSourceHelper.DragInitiatedEventArgs e)
		{
			if (!e.Handled && (e.ContainerElement != null))
			{
				var data = TryGetSelectedDataObject(_searchResults);
				e.Handled = DoEntitiesDrag(data, e);
			}
		}

		/// <summary>
		/// Returns false when there is no data, leaving the event unhandled. Otherwise the drag
		/// runs with copy, move and link allowed.
		/// </summary>
		private bool DoEntitiesDrag(IDataObject data, DragSourceHelper.DragInitiatedEventArgs e)
		{
			if (data != null)
			{
				DragDropEffects effects = DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link;
				var result = e.DoDragDrop(data, effects, null);

				// Cancel timer if running
				ExpandBranchOnDragOverTimer(null);
				// Clears the drop highlight, after the expand timer, so nothing left over from
				// drag-over stays visible once the drag ends.
				SetBranchDropLocation(null);

				e.Handled = true;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Folder data is checked before symbol collections, so a folder wins when both are
		/// present. Null means the drop is not recognized.
		/// </summary>
		private object TryGetDraggedItems(ItemsControlDragDropHelper.DropTargetArgs e)
		{
			if (DragDropUtilities.HasData<FormulaBrowser.FolderEntity>(e.Data))
			{
				return DragDropUtilities.TryGetData(e.Data, (FormulaBrowser.FolderEntity)null);
			}

			if (DragDropUtilities.HasData<SymbolEntityCollection>(e.Data))
			{
				return DragDropUtilities.TryGetData(e.Data, (SymbolEntityCollection)null);
			}

			return null;
		}

		/// <summary>
		/// At most one container carries the drop-location flag. Repeated drag-over events for the
		/// same item return early without touching the flag.
		/// </summary>
		private void SetBranchDropLocation(ItemsControl treeItem)
		{
			if (ReferenceEquals(treeItem, _branchDropLocation))
			{
				return; // no change
			}

			if (_branchDropLocation != null)
			{
				SymbolTreeHelpers.SetIsDropLocation(_branchDropLocation, false);
			}

			_branchDropLocation = treeItem;

			if (_branchDropLocation != null)
			{
				SymbolTreeHelpers.SetIsDropLocation(_branchDropLocation, true);
			}
		}

		/// <summary>
		/// Over an item, the highlight goes to the branch itself or, for a leaf, to its parent
		/// container; empty space highlights the sender. A drop always clears both highlight and
		/// timer, while a leave clears them only when the pointer is not over an item.
		/// </summary>
		private void OnSymbolTreeDragDropLocation(object sender, ItemsControlDragDropHelper.DropTargetLocationEventArgs e)
		{
			if (e.EventType == ItemsControlDragDropHelper.DragEventType.Over)
			{
				var tvi = VisualTreeUtils.OriginalSourceOrVisualParent<TreeViewItem>(e, this);
				if (tvi != null)
				{
					if (tvi.DataContext is SymbolTreeBranchAdapter)
					{
						SetBranchDropLocation(tvi);
					}
					else
					{
						var container = GetTreeViewItemParentControl(tvi);
						SetBranchDropLocation(container);
					}

					TrySelectTreeViewItem(tvi, true, true);

					// The tree view item's data context probably a new branch
					ExpandBranchOnDragOverTimer(tvi.DataContext as SymbolTreeBranch);
				}
				else
				{
					SetBranchDropLocation(sender as ItemsControl);
				}
			}
			else if (ItemsControlDragDropHelper.IsLeaveOrDrop(e.EventType))
			{
				if (e.EventType == ItemsControlDragDropHelper.DragEventType.Drop
					|| VisualTreeUtils.OriginalSourceOrVisualParent<TreeViewItem>(e, this) == null)
				{
					SetBranchDropLocation(null);

					// Cancel timer if running
					ExpandBranchOnDragOverTimer(null);
				}
			}

			e.Handled = true;
		}

		/// <summary>
		/// Any recognized payload is offered as a move.
		/// </summary>
		private void OnSymbolTreeDropCheck(object sender, ItemsControlDragDropHelper.DropTargetDropEventArgs e)
		{
			var operation = TryGetDraggedItems(e);
			if (operation != null)
			{
				e.Effects = DragDropEffects.Move;
				e.Handled = true;
			}
		}

		/// <summary>
		/// The target is the branch under the pointer, or a leaf's parent branch, or CurrentRoot
		/// when neither gives a user-defined branch. The Control key state is read at drop time.
		/// </summary>
		private async void OnSymbolTreeDrop(object sender, ItemsControlDragDropHelper.DropTargetDropEventArgs e)
		{
			var operation = TryGetDraggedItems(e);
			if (operation != null && ((e.Effects & DragDropEffects.Move) != 0))
			{
				UserDefinedFormulaSymbolTreeBranch branchToDrop = null;

				var tvi = VisualTreeUtils.OriginalSourceOrVisualParent<TreeViewItem>(e, this);
				if (tvi != null)
				{
					if (tvi.DataContext is UserDefinedFormulaSymbolTreeBranch)
					{
						branchToDrop = tvi.DataContext as UserDefinedFormulaSymbolTreeBranch;
					}
					else if (tvi.DataContext is SymbolTreeLeaf)
					{
						var control = GetTreeViewItemParentControl(tvi);
						branchToDrop = control.DataContext as UserDefinedFormulaSymbolTreeBranch;
					}
				}

				if (branchToDrop == null)
				{
					branchToDrop = this.CurrentRoot;
				}

				bool controlKeyDown = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

				// A folder that cannot be found, or is already a direct child of the target, is
				// left alone. Without Ctrl and with matching Visibility it is moved; otherwise it
				// is copied.
				if (operation is FolderEntity folderEntity)
				{
					var draggedBranch = this.CurrentRoot?.FindChildNoLoad(folderEntity.FolderId);
					if (draggedBranch == null || (branchToDrop.Id == draggedBranch.ParentId))
					{
						return;
					}

					if (!controlKeyDown && (draggedBranch.Visibility == branchToDrop.Visibility))
					{
						// A move is refused when the target is the dragged folder itself or lies
						// inside it.
						if (!CheckIsValidMoveFolderOperation(draggedBranch, branchToDrop))
						{
							return;
						}

						await HandleFacetOperation("move folder",
							(facet) => TryMoveFolder(facet, draggedBranch, branchToDrop, branchToDrop.Visibility),
							(res) => RefreshMoveFolder(branchToDrop, draggedBranch.Parent, res));
					}
					else
					{
						await HandleFacetOperation("copy folder",
							(facet) => TryCopyFolder(facet, draggedBranch, branchToDrop, branchToDrop.Visibility),
							(res) => RefreshCopyFolder(branchToDrop, res));
					}
				}
				else if (operation is SymbolEntityCollection symbolEntityCollection)
				{
					// Formulas are processed one at a time, each awaited in turn. One that cannot
					// be resolved, or is already in the target branch, is skipped.
					foreach (var symbolEntity in symbolEntityCollection.OfType<SingleSymbolEntity>())
					{
						var formula = await GetFormulaFromSymbolEntity(Facet, symbolEntity);
						if (formula == null)
						{
							continue;
						}

						if (branchToDrop.Id == formula.ParentId)
						{
							continue;
						}

						if (!controlKeyDown && (formula.Visibility == branchToDrop.Visibility))
						{
							// Do Move
							var result = await HandleFacetOperation("move formula",
								(facet) => TryMoveFormula(facet, formula, branchToDrop.Id, branchToDrop.Visibility),
								(res) => RefreshMoveFormula(branchToDrop, formula, res));

							// Formula-change listeners are told only when the move returned a
							// result.
							if (result != null)
							{
								OnFormulaChanged(formula, result);
							}
						}
						else
						{
							await HandleFacetOperation("copy formula",
								(facet) => TryCopyFormula(facet, formula, branchToDrop.Id, branchToDrop.Visibility),
								(res) => RefreshCopyFormula(branchToDrop, res));
						}
					}
				}

				// The early returns in the folder path skip this step; otherwise the drop target
				// becomes the current branch.
				this.CurrentBranch = branchToDrop;
				e.Handled = true;
			}
		}

		/// <summary>
		/// Walks up from the destination through Parent until a branch with a null Id, returning
		/// false if the source is met on the way. For source A and destination A/B, the walk visits
		/// B, then A, which matches.
		/// </summary>
		private bool CheckIsValidMoveFolderOperation(UserDefinedFormulaSymbolTreeBranch source, UserDefinedFormulaSymbolTreeBranch destination)
		{
			var curBranch = destination;
			while (curBranch.Id != null)
			{
				if (curBranch.Id == source.Id)
				{
					return false;
				}
				curBranch = curBranch.Parent as UserDefinedFormulaSymbolTreeBranch;
			}

			return true;
		}
		#endregion

	}

	#endregion
}
