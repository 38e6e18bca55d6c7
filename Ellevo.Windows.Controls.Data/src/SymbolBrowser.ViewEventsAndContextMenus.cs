/*
 * Handles input for the SymbolBrowser control: keys and mouse buttons on the sliding list view and
 * the tree view, right-click context menus for leaves and branches, switching between tree and
 * slider display, and building a symbol search request. The two context menus are each built once
 * and reused. Each time one opens, its items are walked and shown, hidden or enabled according to
 * their tags and the clicked node. The menu is then shown modally, and the tag of the chosen item
 * decides the action. Keys and double clicks lead to GoTo, GoToParent or OnAddLeafRequested. Most
 * handlers set Handled so the routed event stops there.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
	public partial class SymbolBrowser : Control
	{
		/// <summary>
		/// Reapplies the current folder filter text for a branch. If the branch is already Idle
		/// this happens at once; otherwise it happens when the branch later reports Idle. Nothing
		/// is done while the filter text is null or empty.
		/// </summary>
		void QueueFolderSearch(SymbolTreeBranch branch)
		{
			// Runs on every property change of the waited-on branch but acts only once Status is
			// Idle. It then unsubscribes itself, so the filter is reapplied a single time per
			// queued wait.
			void OnBranchPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (sender is SymbolTreeBranch branch && branch.Status == SynchronizationStatus.Idle)
				{
					branch.PropertyChanged -= OnBranchPropertyChanged;
					// The same text is passed as both old and new value, which makes the filter
					// run again even though the text did not change.
					OnFolderFilterTextChanged(FolderFilterText, FolderFilterText);
				}
			}

			if (string.IsNullOrEmpty(FolderFilterText))
				return;

			if (branch == null)
			{
				TraceExt.TraceError("Folder search queue failed. Branch is null");
				return;
			}
			if (branch.Status == SynchronizationStatus.Idle)
			{
				OnFolderFilterTextChanged(FolderFilterText, FolderFilterText);
			}
			else
			{
				branch.PropertyChanged += OnBranchPropertyChanged;
			}
		}

		/// <summary>
		/// A null expand is passed straight to Hierarchy.ToggleExpanded. The open state it returns
		/// is fed back through SetCurrentBranch only when the toggled branch is the current one. A
		/// null branch is ignored.
		/// </summary>
		void ToggleExpanded(SymbolTreeBranch branch, bool? expand = default)
		{
			if (branch != null)
			{
				var opened = Hierarchy.ToggleExpanded(branch, expand);

				if (branch == CurrentBranch)
				{
					SetCurrentBranch(branch, opened);
				}
			}
		}

		void OnSliderViewSelectionChanged(object sender, SelectionChangedEventArgs args)
		{
			// The selected item is updated first, then the list's selection is mirrored into
			// _selectedItems.
			UpdateSelectedItem();
			OnSelectionChanged(sender, args);
		}

		void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
		{
			// Only a visible list is mirrored, so the hidden one of the two views cannot overwrite
			// the selection. Clearing and refilling inside SuppressUpdatesSection leaves
			// _selectedItems holding exactly the list's current selection.
			if (sender is ListBox list && list.Visibility == Visibility.Visible)
			{
				using (_selectedItems.SuppressUpdatesSection())
				{
					_selectedItems.Clear();
					list.SelectedItems.OfType<object>().Iter(_selectedItems.Add);
				}
			}
		}


		void OnSlidingViewPreviewKeyDown(object sender, KeyEventArgs e)
		{
			// An event already handled further down the tree is left alone.
			if (e.Handled)
			{
				return;
			}
			switch (e.Key)
			{
				// Right arrow steps into the item the key came from, which is found by walking up
				// from the original source to its ListBoxItem.
				case Key.Right:
					var firstSelected = VisualTreeUtils.SourceOrVisualParent<ListBoxItem>(e.OriginalSource);
					if (firstSelected != null)
					{
						e.Handled = true;
						GoTo(firstSelected.DataContext as SymbolTreeBranch);
					}
					break;
				// Enter on a branch navigates into it. On any other item, every currently selected
				// slider item is added, not just the focused one.
				case Key.Enter:
					var curItem = VisualTreeUtils.SourceOrVisualParent<ListBoxItem>(e.OriginalSource);
					if (curItem != null)
					{
						e.Handled = true;
						var branch = curItem.DataContext as SymbolTreeBranch;
						if (branch != null)
						{
							GoTo(branch);
						}
						else
						{
							foreach (var leaf in SelectedSliderViewItems)
							{
								OnAddLeafRequested(leaf);
							}
						}
					}
					break;
				// Back, Left and the browser Back key all move up one level.
				case Key.Back:
				case Key.Left:
				case Key.BrowserBack:
					e.Handled = true;
					GoToParent();
					break;
				case Key.Delete:
					// Handled is set only when the delete actually succeeds, so an unhandled
					// Delete keeps routing.
					e.Handled = TryHandleDeleteLeaf(LeafFromContext(VisualTreeUtils.GetDataContext(VisualTreeUtils.OriginalSourceOrVisualParent<ListBoxItem>(e, sender))));
					break;
				case Key.F2:
					var sourceItem = VisualTreeUtils.OriginalSourceOrVisualParent<ListBoxItem>(e, sender);
					e.Handled = TryHandleRenameCommand(sourceItem);
					break;
				default:
					// F5 or Ctrl+R refreshes the current branch. A branch that is not IRefreshable
					// reaches TryRefresh as null through the as cast.
					if (e.Key == Key.F5 || KeyboardHelpers.Is(e.Key, ModifierKeys.Control, Key.R))
					{
						e.Handled = TryRefresh(CurrentBranch as IRefreshable);
					}
					break;
			}
		}

		void OnSlidingViewPreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.Handled)
			{
				return;
			}
			// XButton1, the mouse back button, moves up one level like the Back key.
			if (e.XButton1 == MouseButtonState.Pressed)
			{
				e.Handled = true;
				GoToParent();
			}
			else if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount >= 2)
			{
				// A double click on PART_EditButton is swallowed here, before the item under it
				// can act on the same double click.
				var editClicked = VisualTreeUtils.SourceOrVisualParent<ButtonBase>(e.OriginalSource, "PART_EditButton");
				if (editClicked != null)
				{
					// a double click on the Edit button is left to the button itself
					e.Handled = true;

					return;
				}

				var item = VisualTreeUtils.SourceOrVisualParent<ListBoxItem>(e.OriginalSource);
				if (item != null)
				{
					// Double-clicking a branch enters it and clears the folder filter.
					// Double-clicking a leaf adds it.
					if (item.DataContext is SymbolTreeBranch branch)
					{
						GoTo(branch);
						ResetFolderFilter();
					}
					else if (item.DataContext is SymbolTreeLeaf leaf)
					{
						OnAddLeafRequested(leaf);
					}
					// The event is marked handled for any list item, even when its DataContext is
					// neither a branch nor a leaf.
					e.Handled = true;
				}
			}
		}

		void OnSliderViewItemContainerGeneratorStatusChanged(object sender, EventArgs e)
		{
			// Reacts only to the slider view's own generator once its containers exist, and only
			// while the one-shot flag is set.
			if (_allowSelectFirstInSliderView && sender is ItemContainerGenerator generator && generator == _sliderView.ItemContainerGenerator && generator.Status == GeneratorStatus.ContainersGenerated)
			{
				// The flag is cleared before selecting, so later generator status changes do not
				// select the first item again.
				_allowSelectFirstInSliderView = false;
				TrySelectFirstSliderViewItem();
			}
		}

		ModalContextMenu EnsureLeafContextMenu()
		{
			// Built once and cached. Only Select starts visible; every other item and separator
			// starts collapsed until GetPreparedLeafItemContextMenu shows it for a given leaf.
			// Items are found later by their Tag.
			if (_leafContextMenu == null)
			{
				_leafContextMenu = new ModalContextMenu();
				_leafContextMenu.Items.Add(new MenuItem
				{
					Header = new TextBlock { Text = "Select", FontWeight = FontWeights.Bold },
					MinWidth = 120,
					InputGestureText = "Enter",
					Tag = __selectMenuItemTag
				});
				_leafContextMenu.Items.Add(new Separator
				{
					Tag = __editingSegmentSeparatorTag,
					Visibility = Visibility.Collapsed
				});
				_leafContextMenu.Items.Add(new MenuItem
				{
					Header = "Edit",
					Tag = __editMenuItemTag,
					Visibility = Visibility.Collapsed
				});
				_leafContextMenu.Items.Add(new MenuItem
				{
					Header = "Rename",
					InputGestureText = "F2",
					Tag = __renameMenuItemTag,
					Visibility = Visibility.Collapsed
				});
				_leafContextMenu.Items.Add(new MenuItem
				{
					Header = "Export",
					Tag = __udfExportMenuItemTag,
					Visibility = Visibility.Collapsed
				});
				_leafContextMenu.Items.Add(new Separator
				{
					Tag = __openInDataHubManagerSeparatorTag,
					Visibility = Visibility.Collapsed
				});
				_leafContextMenu.Items.Add(new MenuItem
				{
					Header = "Open in Data Hub Manager",
					Tag = __openInDataHubManagerTag,
					Visibility = Visibility.Collapsed
				});
				_leafContextMenu.Items.Add(new Separator
				{
					Tag = __revisionHistorySegmentSeparatorTag,
					Visibility = Visibility.Collapsed
				});
				_leafContextMenu.Items.Add(new MenuItem
				{
					Header = "Revision History",
					Tag = __revisionHistoryMenuItemTag,
					Visibility = Visibility.Collapsed
				});
				_leafContextMenu.Items.Add(new Separator
				{
					Tag = __deleteSegmentSeparatorTag,
					Visibility = Visibility.Collapsed
				});
				_leafContextMenu.Items.Add(new MenuItem
				{
					Header = "Delete",
					InputGestureText = "Del",
					Tag = __deleteMenuItemTag,
					Visibility = Visibility.Collapsed
				});
			}
			return _leafContextMenu;
		}

		void ToggleDisplayMode(SymbolBrowserTreeDisplayMode mode)
		{
			// The two toggle buttons are kept mutually exclusive with the chosen mode, and the
			// filter is then reapplied for the new view.
			TreeDisplayMode = mode;
			if (_toggleTreeView != null)
			{
				_toggleTreeView.IsChecked = mode == SymbolBrowserTreeDisplayMode.Tree;
			}
			if (_toggleSliderView != null)
			{
				_toggleSliderView.IsChecked = mode == SymbolBrowserTreeDisplayMode.Slider;
			}
			OnFilterInputsChanged();
		}

		void OnToggleTreeView(object sender, RoutedEventArgs args)
		{
			// Marked handled so the click does not route past the toggle button.
			args.Handled = true;
			ToggleDisplayMode(SymbolBrowserTreeDisplayMode.Tree);
		}

		void OnToggleSliderView(object sender, RoutedEventArgs args)
		{
			args.Handled = true;
			ToggleDisplayMode(SymbolBrowserTreeDisplayMode.Slider);
		}

		ModalContextMenu GetPreparedLeafItemContextMenu(SymbolTreeLeaf leaf)
		{
			// Returns null for a null leaf, or when the shared menu is already open modally,
			// because one menu instance serves every leaf.
			if (leaf == null)
			{
				return null;
			}

			var menu = EnsureLeafContextMenu();
			if (menu.IsModal)
			{
				return null;
			}

			var editable = IsSymbolBrowserLeafEditable.GetValue(leaf);
			var deletable = IsSymbolBrowserLeafDeletable.GetValue(leaf);
			// Revision history is shown when allowed, unless the leaf is a private user-defined
			// formula. A plain leaf shows it; a UDF leaf with Private visibility hides it.
			var showRevHist = AllowRevisionHistory &&
				(!(leaf is UserDefinedFormulaSymbolTreeLeaf udfLeaf) || udfLeaf.Visibility != UserDefinedFormulaVisibility.Private);
			var udfLeaf1 = leaf is UserDefinedFormulaSymbolTreeLeaf;
			var dataHubLeaf = leaf is DataHubLeaf;
			foreach (var item in menu.Items.OfType<FrameworkElement>())
			{
				var tag = VisualTreeUtils.TryGetTag(item);
				// Edit and Rename become visible for any editable leaf but are enabled only for
				// UDF leaves, so an editable non-UDF leaf shows them greyed out.
				if (tag == __editMenuItemTag || tag == __renameMenuItemTag)
				{
					item.IsEnabled = editable && udfLeaf1;
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(editable);
				}
				else if (tag == __deleteMenuItemTag || tag == __deleteSegmentSeparatorTag)
				{
					item.IsEnabled = deletable;
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(deletable);
				}
				else if (tag == __editingSegmentSeparatorTag)
				{
					// The separator above the editing group appears if the leaf is editable,
					// deletable or both.
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(editable || deletable);
				}
				else if (tag == __udfExportMenuItemTag)
				{
					item.IsEnabled = udfLeaf1;
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(udfLeaf1);
				}
				else if (tag == __openInDataHubManagerTag || tag == __openInDataHubManagerSeparatorTag)
				{
					item.IsEnabled = dataHubLeaf;
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(dataHubLeaf);
				}
				else if (tag == __revisionHistoryMenuItemTag)
				{
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(showRevHist);
				}
				else if (tag == __revisionHistorySegmentSeparatorTag)
				{
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(showRevHist);
				}
			}
			return menu;
		}

		/// <summary>
		/// Returns true when a chosen action was handled. Open in Data Hub Manager launches the
		/// manager but still falls through and returns false, as does closing the menu without a
		/// choice.
		/// </summary>
		bool TryHandleLeafContextMenu(SymbolTreeLeaf leaf, FrameworkElement item)
		{
			var menu = GetPreparedLeafItemContextMenu(leaf);
			if (menu != null)
			{
				menu.PlacementTarget = item;
				menu.Placement = PlacementMode.MousePoint;
				if (menu.TryShowModal(out var menuItem) && menuItem != null)
				{
					if (menuItem.Tag == __selectMenuItemTag)
					{
						OnAddLeafRequested(leaf);
						return true;
					}
					if (menuItem.Tag == __editMenuItemTag)
					{
						TryHandleEdit(leaf);
						return true;
					}
					if (menuItem.Tag == __renameMenuItemTag)
					{
						HandleRenameUdfSymbol((ListBoxItem)item);
						return true;
					}
					if (menuItem.Tag == __deleteMenuItemTag)
					{
						// Delete reports the result of the delete attempt instead of always
						// returning true.
						return TryHandleDeleteLeaf(leaf);
					}
					if (menuItem.Tag == __udfExportMenuItemTag)
					{
						HandleExportUdfLeaf((UserDefinedFormulaSymbolTreeLeaf)leaf);
						return true;
					}
					if (menuItem.Tag == __openInDataHubManagerTag)
					{
						OpenInDataHubManager(leaf);
					}
					else if (menuItem.Tag == __revisionHistoryMenuItemTag)
					{
						HandleRevisionHistory(leaf);
						return true;
					}
				}
			}
			return false;
		}

		ModalContextMenu EnsureBranchContextMenu()
		{ 
			// Built once and cached like the leaf menu. Expand, Refresh, Rename, the Data Hub
			// entry and its separator start visible; the rest start collapsed until
			// GetPreparedBranchItemContextMenu sets them.
			if (_branchContextMenu == null)
			{
				_branchContextMenu = new ModalContextMenu();
				_branchContextMenu.Items.Add(new MenuItem
				{
					Header = new TextBlock { Text = "Expand", FontWeight = FontWeights.Bold },
					MinWidth = 120,
					Tag = __toggleExpandedMenuItemTag
				});
				_branchContextMenu.Items.Add(new MenuItem
				{
					Header = "Refresh",
					InputGestureText = "F5",
					Tag = __refreshMenuItemTag
				});
				_branchContextMenu.Items.Add(new Separator
				{
					Tag = __editingSegmentSeparatorTag,
					Visibility = Visibility.Collapsed
				});
				_branchContextMenu.Items.Add(new MenuItem
				{
					Header = "Rename",
					InputGestureText = "F2",
					Tag = __renameMenuItemTag
				});
				_branchContextMenu.Items.Add(new MenuItem
				{
					Header = "Export",
					Tag = __udfExportMenuItemTag,
					Visibility = Visibility.Collapsed
				});
				_branchContextMenu.Items.Add(new Separator
				{
					Tag = __deleteSegmentSeparatorTag,
					Visibility = Visibility.Collapsed
				});
				_branchContextMenu.Items.Add(new MenuItem
				{
					Header = "Delete",
					InputGestureText = "Del",
					Tag = __deleteMenuItemTag,
					Visibility = Visibility.Collapsed
				});
				_branchContextMenu.Items.Add(new Separator
				{
					Tag = __openInDataHubManagerSeparatorTag
				});
				_branchContextMenu.Items.Add(new MenuItem
				{
					Header = "Open in Data Hub Manager",
					Tag = __openInDataHubManagerTag
				});
			}
			return _branchContextMenu;
		}

		ModalContextMenu GetPreparedBranchItemContextMenu(SymbolTreeBranch branch, BranchReference branchRef, FrameworkElement targetItem)
		{
			if (branch == null)
			{
				return null;
			}

			var menu = EnsureBranchContextMenu();
			if (menu.IsModal)
			{
				return null;
			}

			var udfBranch = (WithUdfProperties)branch;
			var udfNode = IsUdfNode(branch);
			// Folder management needs a UDF node whose CanCreateFolder is true. Rename, delete and
			// add-folder also require the user to be permissioned on the branch.
			var manageable = udfNode && udfBranch.CanCreateFolder;
			foreach (var item in menu.Items.OfType<FrameworkElement>())
			{
				var tag = VisualTreeUtils.TryGetTag(item);
				if (tag == __toggleExpandedMenuItemTag)
				{
					// The expand item appears only when a list row was right-clicked. A tree row
					// carries a BranchReference and reads Collapse or Expand by its open state. A
					// slider row has none and reads Open.
					if (targetItem is ListBoxItem)
					{
						var menuItem = (MenuItem)item;
						var tb = (TextBlock)menuItem.Header;
						if (branchRef != null)
						{
							tb.Text = branchRef.IsOpen ? "Collapse" : "Expand";
						}
						else
						{
							tb.Text = "Open";
						}
						item.Visibility = Visibility.Visible;
					}
					else
					{
						item.Visibility = Visibility.Collapsed;
					}
				}
				else if (tag == __refreshMenuItemTag)
				{
					item.IsEnabled = branch is IRefreshable;
					// Refresh is shown only for tree rows, where a BranchReference exists and the
					// target is a ListBoxItem. It is enabled only for refreshable branches.
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(branchRef != null && targetItem is ListBoxItem);
				}
				else if (tag == __openInDataHubManagerTag || tag == __openInDataHubManagerSeparatorTag)
				{
					// The Data Hub entry and its separator are visible only for branches carrying
					// the DataHubNode attribute.
					item.Visibility = SymbolTreeNodeAttributes.HasAttribute<SymbolTreeNodeAttributes.DataHubNodeAttribute>(branch)
						? Visibility.Visible : Visibility.Collapsed;
				}
				else if (tag == __newItemsSegmentSeparatorTag)
				{
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(udfNode && targetItem is ListBoxItem);
				}
				else if (tag == __addFolderMenuItemTag)
				{
					item.IsEnabled = branch.IsUserPermissioned && manageable;
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(udfNode);
				}
				else if (tag == __editingSegmentSeparatorTag)
				{
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(udfNode);
				}
				else if (tag == __renameMenuItemTag)
				{
					item.IsEnabled = branch.IsUserPermissioned && manageable;
					// Rename needs a concrete row to edit in place, so it stays hidden when the
					// menu targets the list itself.
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(udfNode && targetItem is ListBoxItem);
				}
				else if (tag == __deleteMenuItemTag || tag == __deleteSegmentSeparatorTag)
				{
					item.IsEnabled = branch.IsUserPermissioned && manageable;
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(udfNode);
				}
				else if (tag == __udfExportMenuItemTag)
				{
					item.Visibility = SimpleVisibleCollapsedConverter.Convert(udfNode);
				}
			}
			return menu;
		}

		void OpenInDataHubManager(object node)
		{
			// A leaf opens the manager on its parent branch, looked up through Hierarchy. If
			// Hierarchy is null or the parent is not found, nothing is launched. A branch opens
			// with no leaf, and any other node type is ignored.
			SymbolTreeBranch branch;
			switch (node)
			{
				case SymbolTreeLeaf leaf when Hierarchy?.TryGetBranch(leaf.ParentId) is SymbolTreeBranch parentBranch:
					branch = parentBranch;
					DataHubManagerLauncher.Launch(Window.GetWindow(this), DataSource, branch, leaf);
					break;
				case SymbolTreeBranch branch1:
					DataHubManagerLauncher.Launch(Window.GetWindow(this), DataSource, branch1, null);
					break;
			}
		}

		bool TryHandleBranchContextMenu(SymbolTreeBranch branch, FrameworkElement item, SymbolBrowserTreeDisplayMode? mode)
		{
			// A tree row's DataContext is a BranchReference. In the slider view it is not, so
			// branchRef is null there.
			var branchRef = item.DataContext as BranchReference;
			var menu = GetPreparedBranchItemContextMenu(branch, branchRef, item);
			if (menu != null)
			{
				menu.PlacementTarget = item;
				menu.Placement = PlacementMode.MousePoint;
				if (menu.TryShowModal(out var menuItem) && menuItem != null)
				{
					var tag = VisualTreeUtils.TryGetTag(menuItem);
					if (tag == __toggleExpandedMenuItemTag)
					{
						// In tree mode the branch is set to the opposite of its current open
						// state; in slider mode it is entered. With no mode nothing happens, but
						// the click still counts as handled.
						if (mode == SymbolBrowserTreeDisplayMode.Tree && branchRef != null)
						{
							ToggleExpanded(branchRef.Branch, !branchRef.IsOpen);
						}
						else if (mode == SymbolBrowserTreeDisplayMode.Slider)
						{
							GoTo(branch);
						}

						return true;
					}
					if (tag == __refreshMenuItemTag)
					{
						TryRefresh(branch);
						return true;
					}
					else if (tag == __openInDataHubManagerTag || tag == __openInDataHubManagerSeparatorTag)
					{
						// Like the leaf menu, the Data Hub action falls through and returns false.
						OpenInDataHubManager(branch);
					}
					else if (tag == __addFolderMenuItemTag)
					{
						TryHandleCreateFolder(branch);
						return true;
					}
					else if (tag == __renameMenuItemTag && item is ListBoxItem renameTarget)
					{
						HandleRenameUdfFolder(renameTarget);
						return true;
					}
					else if (tag == __deleteMenuItemTag)
					{
						HandleDeleteBranch(branch);
						return true;
					}
					else if (tag == __udfExportMenuItemTag)
					{
						HandleExportUdfBranch(branch);
						return true;
					}
				}
			}
			return false;
		}

		void OnTreeItemPreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (e.Handled)
			{
				return;
			}
			// Context menus open on right-button release.
			if (e.ChangedButton == MouseButton.Right)
			{
				var item = VisualTreeUtils.OriginalSourceOrVisualParent<ListBoxItem>(e, this);
				if (item != null)
				{
					SymbolBrowserTreeDisplayMode? mode = default;

					// The clicked row is selected first in whichever view raised the event, so the
					// menu acts on a row that is shown as selected.
					if (sender == _treeView)
					{
						mode = SymbolBrowserTreeDisplayMode.Tree;
						TrySelectListBoxItem(_treeView, item.DataContext, true);
					}
					else if (sender == _sliderView)
					{
						mode = SymbolBrowserTreeDisplayMode.Slider;
						TrySelectListBoxItem(_sliderView, item.DataContext, true);
					}
					// Match dispatches on the row's DataContext, sending branches to the branch
					// menu and leaves to the leaf menu.
					e.Handled = Match(item.DataContext, item,
						(branch, listItem) => TryHandleBranchContextMenu(branch, listItem, mode),
						TryHandleLeafContextMenu);
				}
				else if (sender == _sliderView)
				{
					// A right click on empty slider space opens the branch menu for the current
					// branch, with the list itself as target, so the row-only items are hidden.
					var branch = CurrentBranch;
					if (branch != null)
					{
						e.Handled = Match(branch, _sliderView, (currentBranch, list) => TryHandleBranchContextMenu(currentBranch, list, SymbolBrowserTreeDisplayMode.Slider), TryHandleLeafContextMenu);
					}
				}
			}
		}

		void OnSearchResultsMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.Handled)
			{
				return;
			}

			var item = VisualTreeUtils.SourceOrVisualParent<ListBoxItem>(e.OriginalSource);
			if (item != null)
			{
				// A double click on a search result adds it only when it is a leaf, though any
				// result row marks the event handled.
				if (item.DataContext is SymbolTreeLeaf leaf)
				{
					OnAddLeafRequested(leaf);
				}
				e.Handled = true;
			}
		}

		void OnSettingsPopupPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Handled)
			{
				return;
			}
			// Escape closes the settings popup and is consumed even when the popup field is null.
			if (e.Key == Key.Escape)
			{
				e.Handled = true;
				if (_settingsPopup != null)
				{
					_settingsPopup.IsOpen = false;
				}
			}
		}

		CustomPopupPlacement[] CustomPreferencesPopupPositioningCallback(Size popupSize, Size targetSize, Point offset)
		{
			// Two placements, listed in order of preference, both align the popup's right edge
			// with the target's right edge. For a 200-wide target and a 150-wide popup, x is 50.
			// The first candidate sits below the target at y equal to the target height; the
			// second sits at the target's top.
			return new[]
			{
				new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width, targetSize.Height), PopupPrimaryAxis.Horizontal),
				new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width, 0), PopupPrimaryAxis.Horizontal)
			};
		}

		SymbolSearchResult TryGetSymbolSearch(string searchString)
		{
			// Returns null when there is no root provider or the search string is null or empty.
			if (RootProvider is { } provider && !string.IsNullOrEmpty(searchString))
			{
				// The trimmed text is sent only when the second part returned by DisectSearchText
				// is non-empty. Otherwise the text sent is null.
				if (DataHubUtil.DisectSearchText(searchString).Item2 is { Length: > 0 })
				{
					searchString = searchString.Trim();
				}
				else
				{
					searchString = null;
				}
				// SearchCriteria is passed to the provider as a plain integer mask.
				var searchTypeMask = (int)SearchCriteria;
				string branchIdsToSearch = null;
				// Branch ids are sent only when the search is limited to the current branches;
				// otherwise null is passed.
				if (UseCurrentBranchToLimitSearch)
				{
					var branches = GetCurrentBranchesForSearch();
					branchIdsToSearch = GetIdsFromSelectedBranches(branches);
				}

				return provider.SymbolSearch(DataSource, searchString, searchTypeMask, branchIdsToSearch);
			}
			return default;
		}
	}
}
