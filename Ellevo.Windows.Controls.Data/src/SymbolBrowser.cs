/*
 * Wires the named parts of the control template to event handlers and keeps the slider view, tree
 * view and search results in step while the user moves through the symbol hierarchy.
 * OnApplyTemplate finds each part, attaches handlers, then applies the current display mode,
 * filters, search results and last-used branch. Navigation methods change the current branch and
 * then reselect the matching item in the tree and slider lists. Keys from outside pass through
 * HandleExternalKeyEvent, which picks the visible list and maps each key to a selection move, back
 * navigation, search or expansion. Path-opening and refresh states are merged into one
 * synchronization status.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Windows.Controls.Data.Telemetry;
using QuadeRex.Collections;

#nullable enable

namespace Ellevo.Windows.Controls.Data
{
	using TreeBranch = Ellevo.Data.SymbolTreeBranch;
	using TreeFolder = Ellevo.Data.SymbolTreeFolder;
	using TreeDataLeaf = Ellevo.Data.SymbolTreeLeaf;

	public partial class SymbolBrowser : Control
	{
		/// <summary>
		/// Each part is optional: a missing or differently typed part leaves its field null, and
		/// its handlers are not attached. The selection helpers further down do nothing on a null
		/// list, so the control still works with a reduced template.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// OnCancellationTimerTick shows the cancel button only if a path opener exists and
			// opening is still UnStable when the 2000 ms tick fires.
			_cancellationTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(2000) };
			_cancellationTimer.Tick += OnCancellationTimerTick;

			_pathOpenerCancellationButton = GetTemplateChild("_pathOpenedCancellation") as Button;
			if (_pathOpenerCancellationButton != null)
			{
				_pathOpenerCancellationButton.Click += OnPathOpeningCancellationRequested;
			}

			_sliderView = GetTemplateChild("PART_SliderViewListBox") as ListBox;
			if (_sliderView != null)
			{
				_sliderView.SelectionChanged += OnSliderViewSelectionChanged;
				_sliderView.PreviewKeyDown += OnSlidingViewPreviewKeyDown;
				_sliderView.PreviewMouseDown += OnSlidingViewPreviewMouseDown;
				// The slider and the tree share one PreviewMouseUp handler for clicks on items.
				_sliderView.PreviewMouseUp += OnTreeItemPreviewMouseUp;

				// Registering for ButtonBase.ClickEvent on the list catches clicks that bubble up
				// from buttons inside item templates, so one handler serves every item.
				_sliderView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnSymbolItemButtonClick));
				_sliderView.ItemContainerGenerator.StatusChanged += OnSliderViewItemContainerGeneratorStatusChanged;

				// In Tree mode the slider is Hidden, not Collapsed, so it keeps its layout space.
				_sliderView.Visibility = TreeDisplayMode == SymbolBrowserTreeDisplayMode.Tree ? Visibility.Hidden : Visibility.Visible;
				TrySetupDragSourceForList(_sliderView, AllowSelectionDrag, OnSlidingViewDragInitiated);
			}

			_treeView = GetTemplateChild("PART_TreeViewListBox") as ListBox;
			if (_treeView != null)
			{
				_treeView.PreviewKeyDown += OnTreeViewPreviewKeyDown;
				_treeView.PreviewTextInput += OnTreePreviewTextInput;
				_treeView.PreviewMouseDown += OnTreeViewPreviewMouseDown;
				_treeView.PreviewMouseUp += OnTreeItemPreviewMouseUp;
				_treeView.SelectionChanged += OnTreeViewSelectionChanged;
				_treeView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnSymbolItemButtonClick));

				TrySetupDragSourceForList(_treeView, AllowSelectionDrag, OnTreeViewDragInitiated);
			}

			_folderResultsListBox = GetTemplateChild("PART_FolderResultsBox") as ListBox;
			if (_folderResultsListBox != null)
			{
				_folderResultsListBox.PreviewMouseLeftButtonUp += OnFolderResultBoxButtonUp;
			}

			_searchResults = GetTemplateChild("PART_SearchResultsListBox") as ListBox;
			if (_searchResults != null)
			{
				_searchResults.SelectionChanged += OnSearchResultsSelectionChanged;
				_searchResults.KeyDown += OnSearchBoxKeyDown;
				_searchResults.MouseDoubleClick += OnSearchResultsMouseDoubleClick;

				_searchResults.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnSymbolItemButtonClick));

				TrySetupDragSourceForList(_searchResults, AllowSelectionDrag, OnSearchResultsDragInitiated);
			}

			_settingsPopup = GetTemplateChild("PART_SettingsPopup") as Popup;
			if (_settingsPopup != null)
			{
				_settingsPopup.PreviewKeyDown += OnSettingsPopupPreviewKeyDown;
				_settingsPopup.CustomPopupPlacementCallback = CustomPreferencesPopupPositioningCallback;
			}

			_newFormulaButton = GetTemplateChild("PART_NewFormulaButton") as ButtonBase;
			if (_newFormulaButton != null)
			{
				_newFormulaButton.Click += OnNewFormulaButtonClick;
			}

			// No Click handler is attached to the new-folder button here.
			_newFolderButton = GetTemplateChild("PART_NewFolderButton") as ButtonBase;
			_homeButton = GetTemplateChild("PART_HomeButton") as ButtonBase;
			if (_homeButton != null)
			{
				_homeButton.Click += OnHomeButtonClick;
			}

			_backButton = GetTemplateChild("PART_BackButton") as ButtonBase;
			if (_backButton != null)
			{
				_backButton.Click += OnBackButtonClick;
			}

			_pathControl = GetTemplateChild("PART_PathControl") as ItemsControl;
			if (_pathControl != null)
			{
				_pathControl.PreviewMouseUp += OnPathButtonClick;
			}

			_foldersListPopup = GetTemplateChild("PART_FoldersListPopup") as Popup;
			if (_foldersListPopup != null)
			{
				_foldersListPopup.PreviewMouseUp += OnFoldersListClick;
			}

			_toggleTreeView = GetTemplateChild("PART_ToggleTreeView") as RadioToggleButton;
			if (_toggleTreeView != null)
			{
				((ButtonBase)_toggleTreeView).Click += OnToggleTreeView;
			}

			_collapseAllButton = GetTemplateChild("PART_CollapseAllButton") as Button;
			if (_collapseAllButton != null)
			{
				_collapseAllButton.Click += OnCollapseAllButtonClicked;
			}

			_toggleSliderView = GetTemplateChild("PART_ToggleSliderView") as RadioToggleButton;
			if (_toggleSliderView != null)
			{
				((ButtonBase)_toggleSliderView).Click += OnToggleSliderView;
			}

			// Runs after all handlers are attached, so the lists reflect the current property
			// values when they first appear.
			ToggleDisplayMode(TreeDisplayMode);
			OnFilterInputsChanged();
			SearchResultsRaw = TryGetSymbolSearch(SearchString);
			if (Hierarchy != null && CurrentBranch != null)
			{
				// Passes the branch last recorded for this RootProvider in __lastUsedBranches, or
				// null if none is recorded, together with the hierarchy root. This runs only when
				// both Hierarchy and CurrentBranch are set.
				SetInitialCurrentBranch(RootProvider != null && __lastUsedBranches.TryGetValue(RootProvider, out var lastBranch) ? lastBranch : null, Hierarchy.Root);

				TrySelectSliderViewItem(CurrentBranch);
				TrySelectTreeViewItem(CurrentBranch, true);
				ToggleExpanded(CurrentBranch, CurrentBranchExpanded);
			}

			_searchBox = GetTemplateChild("PART_SearchFilterTextBox") as Border;
			// Syncs SelectedItem with whichever list is visible after the restore above.
			UpdateSelectedItem();
		}

		/// <summary>
		/// Returns false at CurrentRoot or when there is no parent. Otherwise the parent becomes
		/// current and the branch just left is selected in both lists. For example, from A\B the
		/// current branch becomes A and B is selected.
		/// </summary>
		public bool GoToParent()
		{
			var currentBranch = CurrentBranch;
			if (CurrentRoot == currentBranch)
			{
				return false;
			}

			if (currentBranch?.Parent == null)
			{
				return false;
			}

			// Clears the flag that permits first-item selection in the slider, so the explicit
			// selection below stands.
			_allowSelectFirstInSliderView = false;
			SlideLeftToRight();

			SetCurrentBranch(currentBranch.Parent, true);
			TrySelectTreeViewItem(currentBranch, true);
			TrySelectSliderViewItem(currentBranch);

			return true;
		}

		public void GoToRoot()
		{
			// Any visible search is cancelled before going to the root.
			if (!string.IsNullOrEmpty(SearchString) && _searchResults?.Visibility == Visibility.Visible)
			{
				CancelSearchResultView();
			}

			SlideLeftToRight();

			var root = GetTreeRoot();
			SetCurrentBranch(root, true);

			// Scans back from the tree's selection to the nearest branch at depth 1. Nothing
			// happens if the selected item is already at depth 1 or shallower, or if SelectedIndex
			// is -1. For example, a selection at depth 3 walks back to its top-level branch.
			TrySelectParentInTreeView(_treeView!.SelectedIndex, 1, (branchRef, depth) => branchRef.Depth == 1);
		}

		/// <summary>
		/// The callback ignores whether the full path was reached and opens the deepest branch it
		/// got to. A partly resolved path therefore opens the nearest existing ancestor. A null
		/// branch does nothing.
		/// </summary>
		public void OpenFolder(IEnumerable<string> pathSegments)
		{
			CascadeOpenFolder(pathSegments, (isFolderReached, deepestReachedBranch) =>
			{
				if (deepestReachedBranch != null)
				{
					QueueFolderSearch(deepestReachedBranch);
					SetCurrentBranch(deepestReachedBranch, true);

					GoTo(deepestReachedBranch);
				}
			});
		}

		public void OpenFolder(TreeFolder folder)
		{
			if (!string.IsNullOrEmpty(SearchString) && _searchResults?.Visibility == Visibility.Visible)
			{
				CancelSearchResultView();
			}

			OpenFolder(folder.Segments);
		}

		/// <summary>
		/// Already-handled events are ignored, and a key acts only when some list is visible. Each
		/// case sets Handled from its helper's result, so keys the helper does not consume keep
		/// routing.
		/// </summary>
		public void HandleExternalKeyEvent(KeyEventArgs e)
		{
			if (e.Handled)
			{
				return;
			}

			var listBox = GetListBoxForCurrentView();
			if (listBox == null)
			{
				return;
			}

			switch (e.Key)
			{
			case Key.Down:
				e.Handled = SelectNext(listBox, 1);
				break;

			case Key.PageDown:
				e.Handled = SelectNext(listBox, 5);
				break;

			case Key.End:
				e.Handled = SelectNext(listBox, -1);
				break;

			case Key.Up:
				e.Handled = SelectPrevious(listBox, 1);
				break;

			case Key.PageUp:
				e.Handled = SelectPrevious(listBox, 5);
				break;

			case Key.Home:
				e.Handled = SelectPrevious(listBox, -1);
				break;

			case Key.Left:
			case Key.Back:
			case Key.BrowserBack:
				// Back keys are left unhandled while search results are shown.
				if (_searchResults?.IsVisible == true)
				{
					break;
				}

				if (TreeDisplayMode == SymbolBrowserTreeDisplayMode.Tree)
				{
					e.Handled = TryNavigateBackInTreeView(listBox);
				}
				else if (TreeDisplayMode == SymbolBrowserTreeDisplayMode.Slider)
				{
					e.Handled = GoToParent();
				}
				break;
			// This guarded case must come before the plain Return case, so Return with search text
			// is not treated as expand. If the stored results match the search string
			// case-insensitively and are stable, the current leaf is added. Otherwise the search
			// is run again. For example, after typing "abc" with stable results for "ABC", the
			// leaf is added; with results for "ab", DirectSearch runs.
			case Key.Return when !string.IsNullOrEmpty(SearchString):
				if (SearchResultsRaw != null && string.Equals(SearchString, SearchResultsRaw.SearchString, StringComparison.OrdinalIgnoreCase))
				{
					if (SearchResultsRaw.IsStable() && TryAddCurrentLeaf(listBox))
					{
						e.Handled = true;
					}
				}
				else
				{
					DirectSearch();
				}
				break;
			case Key.Return:
			case Key.Right:
				// Receives the event so it can set Handled itself.
				TryExpandCurrentBranch(listBox, e);
				break;
			}
		}

		private void OnCancelAllFiltersRequested(object sender, ExecutedRoutedEventArgs e)
		{
			// The cancel-filters event is raised only when a Filter is set.
			if (Filter != null)
			{
				RaiseEvent(new RoutedEventArgs(CancelFiltersEvent, this));
			}
		}

		private void OnGoToPathRequested(TreeFolder path)
		{
			// Traces the current method and the requested folder before opening it.
			this.GetTelemetryLogger()?.Trace(new ActionOutcomeEvent() { MethodData = MethodBase.GetCurrentMethod(), Data = path });

			OpenFolder(path);
		}

		private void OnAddLeafRequested(TreeDataLeaf leaf)
		{
			RaiseEvent(new AddSymbolRequestedEventArgs(leaf));
		}

		/// <summary>
		/// Merges the two status fields by severity. StableWithError from either wins, then
		/// UnStable from either, otherwise Stable. For example, opening Stable with refreshing
		/// UnStable gives UnStable. The cast requires OpeningPathStatus to be a
		/// SynchronizationDummy.
		/// </summary>
		private void UpdateGlobalStatusValue()
		{
			if (_openingPathStatusValue == SynchronizationStatus.StableWithError || _refreshingStatusValue == SynchronizationStatus.StableWithError)
			{
				((SynchronizationDummy)OpeningPathStatus).Status = SynchronizationStatus.StableWithError;
			}
			else if (_openingPathStatusValue == SynchronizationStatus.UnStable || _refreshingStatusValue == SynchronizationStatus.UnStable)
			{
				((SynchronizationDummy)OpeningPathStatus).Status = SynchronizationStatus.UnStable;
			}
			else
			{
				((SynchronizationDummy)OpeningPathStatus).Status = SynchronizationStatus.Stable;
			}
		}

		private RefreshStatusHolder GetRefreshingStatusToken()
		{
			return new RefreshStatusHolder(this);
		}

		private void OnCancellationTimerTick(object? sender, EventArgs e)
		{
			if (_pathOpenerTree != null && OpeningPathStatusValue == SynchronizationStatus.UnStable && _pathOpenerCancellationButton != null)
			{
				_pathOpenerCancellationButton.Visibility = Visibility.Visible;
			}
		}

		private void OnEnvironmentChanged(string environmentName, bool usernamechanged)
		{
			// BeginInvoke queues the reset to run later on the control's dispatcher thread. The
			// username flag is not passed on.
			Dispatcher.BeginInvoke(new Action<string>(OnEnvironmentChangedInternal), environmentName);
		}

		private void OnEnvironmentChangedInternal(string environmentName)
		{
			// The branch, hierarchy and search results are cleared before the provider is reset,
			// so nothing from the previous environment stays current.
			SetCurrentBranch(null, false);
			Hierarchy = null;
			SearchResultsRaw = null;
			ResetHierarchyProvider(DataSource, RootProvider);
		}

		private void OnPathOpeningCancellationRequested(object sender, RoutedEventArgs e)
		{
			// The button is made visible only by the timer tick, which first checks that the
			// opener and the button exist.
			_pathOpenerTree!.CancelLoading = true;
			_cancellationTimer?.Stop();
			_pathOpenerCancellationButton!.Visibility = Visibility.Collapsed;
		}

		private void OnFolderResultBoxButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (e.OriginalSource.SourceOrVisualParent<ListBoxItem>() is ListBoxItem li)
			{
				if (li.DataContext is string folder)
				{
					GoTo(folder);
				}
				// Any click on a list item is marked handled, even when its data is not a folder
				// string.
				e.Handled = true;
			}
		}

		/// <summary>
		/// Priority order: search results when the search text is non-blank and the results are
		/// visible; the tree in Tree mode; the slider when visible; the tree in Slider mode;
		/// otherwise null.
		/// </summary>
		private void UpdateSelectedItem()
		{
			var searchResults = _searchResults;

			if (!string.IsNullOrWhiteSpace(SearchString) && (searchResults?.IsVisible ?? false))
			{
				SelectedItem = TryGetSelectedItem(searchResults.SelectedItem);
				return;
			}

			if (TreeDisplayMode == SymbolBrowserTreeDisplayMode.Tree && (_treeView?.IsVisible ?? false))
			{
				SelectedItem = TryGetSelectedItem(_treeView.SelectedItem);
				return;
			}

			if (_sliderView?.IsVisible ?? false)
			{
				SelectedItem = TryGetSelectedItem(_sliderView.SelectedItem);
				return;
			}

			if (TreeDisplayMode == SymbolBrowserTreeDisplayMode.Slider && (_treeView?.IsVisible ?? false))
			{
				SelectedItem = TryGetSelectedItem(_treeView.SelectedItem);
				return;
			}

			SelectedItem = null;
		}

		private void TryCloseFolderListPopup(object sender)
		{
			if (sender is Popup popup)
			{
				popup.IsOpen = false;
			}
		}

		/// <summary>
		/// Returns null when no suitable list is visible, which makes HandleExternalKeyEvent return
		/// without acting.
		/// </summary>
		private ListBox? GetListBoxForCurrentView()
		{
			if (_searchResults?.IsVisible == true)
			{
				return _searchResults;
			}

			if (TreeDisplayMode == SymbolBrowserTreeDisplayMode.Slider && _sliderView?.IsVisible == true)
			{
				return _sliderView;
			}

			if (TreeDisplayMode == SymbolBrowserTreeDisplayMode.Tree && _treeView?.IsVisible == true)
			{
				return _treeView;
			}

			return null;
		}

		private void TryFocusCurrentViewItem()
		{
			if (TreeDisplayMode == SymbolBrowserTreeDisplayMode.Slider && _sliderView?.IsVisible == true)
			{
				TryFocusListBoxItem(_sliderView);
			}
			else if (TreeDisplayMode == SymbolBrowserTreeDisplayMode.Tree && _treeView?.IsVisible == true)
			{
				// A tree with nothing selected gets its root's first child branch selected instead
				// of a plain focus call.
				if (_treeView.SelectedItem == null && Hierarchy != null)
				{
					var root = GetTreeRoot();
					TrySelectTreeViewItem(root?.ChildBranches?.FirstOrDefault(), true);
				}
				else
				{
					TryFocusListBoxItem(_treeView);
				}
			}
		}

		/// <summary>
		/// Only acts in Tree mode. Passing the same text as old and new value reapplies the folder
		/// filter to the collapsed tree.
		/// </summary>
		private void OnCollapseAllButtonClicked(object sender, RoutedEventArgs e)
		{
			if (TreeDisplayMode == SymbolBrowserTreeDisplayMode.Tree)
			{
				Hierarchy?.CollapseAllBranches();
				GoToRoot();

				if (!string.IsNullOrEmpty(FolderFilterText))
				{
					OnFolderFilterTextChanged(FolderFilterText, FolderFilterText);
				}
			}
		}

		/// <summary>
		/// A string context is a pinned path: its unpin button removes it without navigating. A
		/// branch context with its pin button pins it. Any other click closes the popup, restores
		/// focus and navigates, sending parentless branches through GoToRoot.
		/// </summary>
		private void OnFoldersListClick(object sender, MouseButtonEventArgs e)
		{
			var dataContext = e.OriginalSource.GetDataContext();
			if (dataContext is string folder)
			{
				if (e.OriginalSourceOrVisualParent<ButtonBase>("_unpinButton") != null)
				{
					_pinnedFolders.Remove(folder);
					return;
				}

				TryCloseFolderListPopup(sender);
				TryFocusCurrentViewItem();

				GoTo(folder);
			}
			else if (dataContext is TreeBranch branch)
			{
				if (e.OriginalSourceOrVisualParent<ButtonBase>("_pinButton") != null)
				{
					AddPinnedFolder(branch);
					return;
				}

				TryCloseFolderListPopup(sender);
				TryFocusCurrentViewItem();

				if (branch.Parent != null)
					GoTo(branch);
				else
					GoToRoot();
			}
		}

		private void AddPinnedFolder(TreeBranch branch)
		{
			branch.ThrowIfNull(nameof(branch));

			// The path is stored relative to CurrentRoot with backslash separators. Empty paths
			// and duplicates are skipped.
			var path = GetBranchPath(branch, CurrentRoot, '\\');
			if (!string.IsNullOrEmpty(path) && !_pinnedFolders.Contains(path))
			{
				_pinnedFolders.Add(path);
			}
		}

		private void OnPathMenuItemClick(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource.GetDataContext() is TreeBranch selectedItem)
			{
				e.Handled = true;
				GoTo(selectedItem);
			}
		}

		private void OnPathButtonClick(object sender, MouseButtonEventArgs e)
		{
			// An ellipsis item opens a menu of the hidden branches; any other breadcrumb item
			// navigates straight to its branch.
			if (e.OriginalSource is FrameworkElement fe && fe.DataContext is BranchAndWidth branch)
			{
				if (branch.IsElipsis == true)
				{
					var allBranches = BranchToListConverter.Get(branch.Branch);
					if (allBranches.IsNonEmpty())
					{
						var targetControl = fe as Control;
						var menu = ContextMenuService.GetContextMenu(fe);
						// The menu is built once and cached on the element through
						// ContextMenuService, so later clicks reuse it.
						if (menu == null)
						{
							menu = new ContextMenu();
							var count = 0;
							foreach (var item in allBranches)
							{
								// Each item is indented 8 px per position, and with the Marlett
								// font available every item after the first gets a glyph before
								// its name. For example, the third item (count 2) gets a margin of
								// 8 plus the glyph, or 16 without the font.
								if (count > 0 && __marlettFontFamily != null)
								{
									var iconPanel = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(8 * (count - 1), 0, 0, 0) };
									iconPanel.Children.Add(new TextBlock() { Text = "8", FontFamily = __marlettFontFamily, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
									iconPanel.Children.Add(new TextBlock() { Text = item.Name, Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
									menu.Items.Add(new MenuItem() { DataContext = item, Header = iconPanel  });

									count++;
								}
								else
								{
									menu.Items.Add(new MenuItem() { DataContext = item, Header = new TextBlock() { Text = item.Name, Margin = new Thickness(8 * count++, 0, 0, 0) }});
								}
							}

							menu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnPathMenuItemClick));

							ContextMenuService.SetContextMenu(fe, menu);
						}

						menu.PlacementTarget = fe;
						menu.Placement = PlacementMode.Bottom;
						menu.IsOpen = true;

						if (targetControl != null)
						{
							// Shows the toggled background while the menu is open. The closed
							// handler clears it and unsubscribes itself, so handlers do not pile
							// up across openings.
							targetControl.SetValue(Control.BackgroundProperty, Theming.Theme.ButtonElement.ToggledBackground.Brush);
							RoutedEventHandler? onClosed = null;
							onClosed = (s, args) =>
							{
								targetControl.ClearValue(Control.BackgroundProperty);
								menu.Closed -= onClosed;
							};
							menu.Closed += onClosed;
						}
						return;
					}
				}

				GoTo(branch.Branch);
			}
		}

		private SlidingAnimator? TryGetSlider()
		{
			// Returns null when the slider template has no element named "Slider".
			return _sliderView?.Template.FindName("Slider", _sliderView) as SlidingAnimator;
		}

		private void SlideLeftToRight()
		{
			TryGetSlider()?.TrySlideLeftToRight();
		}

		private void SlideRightToLeft()
		{
			TryGetSlider()?.TrySlideRightToLeft();
		}

		private void TrySelectSliderViewItem(TreeBranch? branch)
		{
			if (_sliderView != null)
			{
				TrySelectListBoxItem(_sliderView, branch, true);
			}
		}

		private void TrySelectFirstSliderViewItem()
		{
			if (_sliderView != null)
			{
				var first = _sliderView.Items.Count > 0 ? _sliderView.Items[0] : null;
				TrySelectListBoxItem(_sliderView, first, true);
			}
		}

		private void TryFocusListBoxItem(ListBox? listBox, object? item = null)
		{
			if (listBox == null)
			{
				return;
			}

			var currentItem = item ?? listBox.SelectedItem;
			if (currentItem == null)
			{
				return;
			}

			// Focus moves only if the keyboard focus is already inside the list, so selection
			// changes do not steal focus from elsewhere. An item with no container yet is scrolled
			// into view and laid out, and the lookup is retried.
			if (listBox.IsKeyboardFocusWithin || listBox.IsKeyboardFocused)
			{
				var container = listBox.ItemContainerGenerator.ContainerFromItem(currentItem) as ListBoxItem;
				if (container == null)
				{
					listBox.ScrollIntoView(currentItem);
					listBox.UpdateLayout();

					container = listBox.ItemContainerGenerator.ContainerFromItem(currentItem) as ListBoxItem;
				}

				if (container?.IsSelected == true && container.Focusable)
				{
					// Focusing the slider clears the first-item flag, just as GoToParent does.
					if (listBox == _sliderView)
						_allowSelectFirstInSliderView = false;

					container.Focus();
				}
			}
		}

		private void TrySelectListBoxItem(ListBox listBox, object? item, bool focus = true)
		{
			// A null item leaves the current selection unchanged.
			if (item != null)
			{
				listBox.SelectedItem = item;
				listBox.ScrollIntoView(item);

				if (focus)
				{
					TryFocusListBoxItem(listBox);
				}
			}
		}

		private void TrySelectTreeViewItem(object? item, bool focus = true)
		{
			if (item != null && _treeView != null)
			{
				// Maps the hierarchy item to its entry in the tree list before selecting it.
				var listBoxItem = Hierarchy.GetTreeViewItem(item);
				TrySelectListBoxItem(_treeView, listBoxItem, focus);
			}
		}

		/// <summary>
		/// Takes the depth of the item at index, then scans backward for the first BranchReference
		/// the predicate accepts with that depth. It stops early when the depth is at or below the
		/// threshold. Tree items must be BranchReference or LeafReference, because of the cast.
		/// </summary>
		private void TrySelectParentInTreeView(int index, int? depthThreshold, Func<BranchReference, int, bool> predicate)
		{
			if (index < 0 || _treeView == null)
			{
				return;
			}

			var currentView = _treeView.Items[index];
			var depth = currentView is BranchReference branchRef ? branchRef.Depth : ((LeafReference)currentView).Depth;

			if (depthThreshold.HasValue && depth <= depthThreshold.Value)
			{
				return;
			}

			for (int i = index - 1; i >= 0; --i)
			{
				if (_treeView.Items[i] is BranchReference b && predicate(b, depth))
				{
					TrySelectTreeViewItem(b, true);
					break;
				}
			}
		}

		private bool TryNavigateBackInTreeView(ListBox treeView)
		{
			if (treeView == null)
			{
				return false;
			}

			var index = treeView.SelectedIndex;
			if (index < 0)
			{
				return false;
			}

			// An open branch collapses and stays selected. Anything else moves to the nearest
			// earlier branch of smaller depth, its parent: a leaf at depth 3 goes to the closest
			// preceding branch of depth 2 or less. Returns true whenever a selection exists.
			if (treeView.Items[index] is BranchReference b && b.IsOpen == true)
			{
				ToggleExpanded(b.Branch, false);
				TrySelectTreeViewItem(b, true);
			}
			else
			{
				TrySelectParentInTreeView(index, null, (bRef, depth) => bRef.Depth < depth);
			}

			return true;
		}

		private bool TryDrillDownOrSelectInTreeView(ListBox? treeView, bool select)
		{
			if (treeView == null)
			{
				return false;
			}
			// A selected branch is expanded. Otherwise, when select is true, an add request is
			// raised for each selected leaf.
			if (treeView.SelectedItem is BranchReference branchRef)
			{
				ToggleExpanded(branchRef.Branch, true);
				TrySelectTreeViewItem(branchRef);
				return true;
			}

			if (select)
			{
				foreach (var lItem in SelectedTreeViewItems!)
				{
					OnAddLeafRequested(lItem.Leaf);
				}
				return true;
			}

			return false;
		}

	}
}
