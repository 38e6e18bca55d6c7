using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;

#nullable enable

namespace Ellevo.Windows.Controls.Data
{
	using TreeBranch = Ellevo.Data.SymbolTreeBranch;
	using TreeFolder = Ellevo.Data.SymbolTreeFolder;

	/// <summary>
	/// The class core of the symbol browser: its properties, routed events, template parts and state;
	/// the behaviour is in SymbolBrowser.cs, SymbolBrowser.ViewEventsAndContextMenus.cs, SymbolBrowser.NestedTypesAndUdfCreation.cs and SymbolBrowser.UdfRenameAndDelete.cs.
	/// </summary>
	[TemplatePart(Name = "PART_TreeViewListBox", Type = typeof(ListBox))]
	[TemplatePart(Name = "PART_SliderViewListBox", Type = typeof(ListBox))]
	[TemplatePart(Name = "PART_SearchResultsListBox", Type = typeof(ListBox))]
	[TemplatePart(Name = "PART_FolderResultsBox", Type = typeof(ListBox))]
	public partial class SymbolBrowser : Control
	{
		#region Dependency properties and routed events

		public static readonly DependencyProperty DataSourceProperty;
		public static readonly DependencyProperty RootProviderProperty;
		public static readonly DependencyProperty TreeDisplayModeProperty;
		public static readonly DependencyProperty AllowSelectionDragProperty;
		public static readonly DependencyProperty AllowRevisionHistoryProperty;
		public static readonly DependencyProperty SearchStringProperty;
		public static readonly DependencyProperty SearchCriteriaProperty;
		public static readonly DependencyProperty FolderFilterTextProperty;
		public static readonly DependencyProperty FilterProperty;
		public static readonly DependencyProperty UseCurrentBranchToLimitSearchProperty;
		public static readonly DependencyProperty SelectedItemProperty;
		public static readonly DependencyProperty CurrentBranchProperty;
		public static readonly DependencyProperty CurrentBranchExpandedProperty;
		public static readonly DependencyProperty BrandedProductNameProperty;
		public static readonly DependencyProperty HierarchyProperty;
		public static readonly DependencyProperty SearchResultsRawProperty;
		public static readonly DependencyProperty FolderSearchResultsProperty;

		public static readonly RoutedEvent AddSymbolRequestedEvent = EventManager.RegisterRoutedEvent(
			"AddSymbolRequested", RoutingStrategy.Bubble, typeof(AddSymbolRequestedEventHandler), typeof(SymbolBrowser));

		public static readonly RoutedEvent ShowRevisionHistoryRequestedEvent = EventManager.RegisterRoutedEvent(
			"ShowRevisionHistoryRequested", RoutingStrategy.Bubble, typeof(ShowRevisionHistoryRequestedHandler), typeof(SymbolBrowser));

		public static readonly RoutedEvent CancelFiltersEvent = EventManager.RegisterRoutedEvent(
			"CancelFilters", RoutingStrategy.Bubble, typeof(CancelFiltersHandler), typeof(SymbolBrowser));

		static SymbolBrowser()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(SymbolBrowser), new FrameworkPropertyMetadata(typeof(SymbolBrowser)));
			default(PropertyHelper<SymbolBrowser>)
				.Register<MarketConnection>(ref DataSourceProperty, nameof(DataSource), FrameworkPropertyMetadataOptions.Inherits, OnDataSourceOrRootProviderChanged)
				.Register(ref RootProviderProperty, nameof(RootProvider), SymbolBrowserTreeRootProviders.SymbolTreeProvider, FrameworkPropertyMetadataOptions.None, OnDataSourceOrRootProviderChanged)
				.Register(ref TreeDisplayModeProperty, nameof(TreeDisplayMode), SymbolBrowserTreeDisplayMode.Slider)
				.Register(ref AllowSelectionDragProperty, nameof(AllowSelectionDrag), true)
				.Register(ref AllowRevisionHistoryProperty, nameof(AllowRevisionHistory), false)
				.Register<string>(ref SearchStringProperty, nameof(SearchString))
				.Register(ref SearchCriteriaProperty, nameof(SearchCriteria), SearchMode.SearchInSymbol)
				.Register<string>(ref FolderFilterTextProperty, nameof(FolderFilterText), FrameworkPropertyMetadataOptions.None,
					(d, e) => ((SymbolBrowser)d).OnFolderFilterTextChanged((string)e.OldValue, (string)e.NewValue))
				.Register<object>(ref FilterProperty, nameof(Filter))
				.Register(ref UseCurrentBranchToLimitSearchProperty, nameof(UseCurrentBranchToLimitSearch), false)
				.Register<object>(ref SelectedItemProperty, nameof(SelectedItem))
				.Register<TreeBranch>(ref CurrentBranchProperty, nameof(CurrentBranch))
				.Register(ref CurrentBranchExpandedProperty, nameof(CurrentBranchExpanded), false)
				.Register(ref BrandedProductNameProperty, nameof(BrandedProductName), "TorriRix")
				.Register<HierarchicalCollection>(ref HierarchyProperty, nameof(Hierarchy))
				.Register<SymbolSearchResult>(ref SearchResultsRawProperty, nameof(SearchResultsRaw))
				.Register(ref FolderSearchResultsProperty, nameof(FolderSearchResults), FolderSearchResult.EmptyResult);
		}

		public SymbolBrowser()
		{
			_selectedItems = new SuppressableObservableCollection<object>();
			OpeningPathStatus = new SynchronizationDummy();
		}

		/// <summary>The market connection whose symbol tree is browsed.</summary>
		public MarketConnection? DataSource
		{
			get => (MarketConnection?)GetValue(DataSourceProperty);
			set => SetValue(DataSourceProperty, value);
		}

		/// <summary>Which tree of the data source is browsed.</summary>
		public ISymbolBrowserTreeRootProvider? RootProvider
		{
			get => (ISymbolBrowserTreeRootProvider?)GetValue(RootProviderProperty);
			set => SetValue(RootProviderProperty, value);
		}

		public SymbolBrowserTreeDisplayMode TreeDisplayMode
		{
			get => (SymbolBrowserTreeDisplayMode)GetValue(TreeDisplayModeProperty);
			set => SetValue(TreeDisplayModeProperty, value);
		}

		public bool AllowSelectionDrag
		{
			get => (bool)GetValue(AllowSelectionDragProperty);
			set => SetValue(AllowSelectionDragProperty, value);
		}

		public bool AllowRevisionHistory
		{
			get => (bool)GetValue(AllowRevisionHistoryProperty);
			set => SetValue(AllowRevisionHistoryProperty, value);
		}

		public string? SearchString
		{
			get => (string?)GetValue(SearchStringProperty);
			set => SetValue(SearchStringProperty, value);
		}

		public SearchMode SearchCriteria
		{
			get => (SearchMode)GetValue(SearchCriteriaProperty);
			set => SetValue(SearchCriteriaProperty, value);
		}

		public string? FolderFilterText
		{
			get => (string?)GetValue(FolderFilterTextProperty);
			set => SetValue(FolderFilterTextProperty, value);
		}

		public object? Filter
		{
			get => GetValue(FilterProperty);
			set => SetValue(FilterProperty, value);
		}

		public bool UseCurrentBranchToLimitSearch
		{
			get => (bool)GetValue(UseCurrentBranchToLimitSearchProperty);
			set => SetValue(UseCurrentBranchToLimitSearchProperty, value);
		}

		/// <summary>The leaf or branch selected in the view that is shown.</summary>
		public object? SelectedItem
		{
			get => GetValue(SelectedItemProperty);
			set => SetValue(SelectedItemProperty, value);
		}

		public TreeBranch? CurrentBranch
		{
			get => (TreeBranch?)GetValue(CurrentBranchProperty);
			private set => SetValue(CurrentBranchProperty, value);
		}

		public bool CurrentBranchExpanded
		{
			get => (bool)GetValue(CurrentBranchExpandedProperty);
			private set => SetValue(CurrentBranchExpandedProperty, value);
		}

		public string BrandedProductName
		{
			get => (string)GetValue(BrandedProductNameProperty);
			set => SetValue(BrandedProductNameProperty, value);
		}

		public event AddSymbolRequestedEventHandler AddSymbolRequested
		{
			add => AddHandler(AddSymbolRequestedEvent, value);
			remove => RemoveHandler(AddSymbolRequestedEvent, value);
		}

		public event ShowRevisionHistoryRequestedHandler ShowRevisionHistoryRequested
		{
			add => AddHandler(ShowRevisionHistoryRequestedEvent, value);
			remove => RemoveHandler(ShowRevisionHistoryRequestedEvent, value);
		}

		public event CancelFiltersHandler CancelFilters
		{
			add => AddHandler(CancelFiltersEvent, value);
			remove => RemoveHandler(CancelFiltersEvent, value);
		}

		/// <summary>The tree as the flat list that PART_TreeViewListBox shows.</summary>
		public HierarchicalCollection? Hierarchy
		{
			get => (HierarchicalCollection?)GetValue(HierarchyProperty);
			private set => SetValue(HierarchyProperty, value);
		}

		/// <summary>The search for <see cref="SearchString"/>, whose results PART_SearchResultsListBox shows.</summary>
		public SymbolSearchResult? SearchResultsRaw
		{
			get => (SymbolSearchResult?)GetValue(SearchResultsRawProperty);
			private set => SetValue(SearchResultsRawProperty, value);
		}

		/// <summary>The loaded folders under the current branch whose name holds <see cref="FolderFilterText"/> (PART_FolderResultsBox).</summary>
		public FolderSearchResult FolderSearchResults
		{
			get => (FolderSearchResult)GetValue(FolderSearchResultsProperty);
			private set => SetValue(FolderSearchResultsProperty, value);
		}

		/// <summary>Selected items of the view that is shown.</summary>
		public ReadOnlyObservableCollection<object> SelectedItems => new ReadOnlyObservableCollection<object>(_selectedItems);

		#endregion

		#region State

		/// <summary>Status of opening a path or refreshing a branch, shown by the template.</summary>
		public WithSynchronizationStatus OpeningPathStatus { get; }

		private SynchronizationStatus OpeningPathStatusValue
		{
			get => _openingPathStatusValue;
			set
			{
				_openingPathStatusValue = value;
				UpdateGlobalStatusValue();
			}
		}

		private int RefreshStatusDepth
		{
			get => _refreshStatusDepth;
			set
			{
				_refreshStatusDepth = value;
				_refreshingStatusValue = value > 0 ? SynchronizationStatus.UnStable : SynchronizationStatus.Stable;
				UpdateGlobalStatusValue();
			}
		}

		private TreeBranch? CurrentRoot => RootProvider is { } provider && DataSource is { } dataSource ? provider.GetRootBranch(dataSource) : null;

		private IEnumerable<LeafReference> SelectedTreeViewItems => _treeView?.SelectedItems.OfType<LeafReference>() ?? EmptyEnumerable<LeafReference>.Instance;

		private IEnumerable<SymbolTreeLeaf> SelectedSliderViewItems => _sliderView?.SelectedItems.OfType<SymbolTreeLeaf>() ?? EmptyEnumerable<SymbolTreeLeaf>.Instance;

		private static void OnDataSourceOrRootProviderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((SymbolBrowser)d).OnEnvironmentChangedInternal(null!);
		}

		private static readonly object __selectMenuItemTag = new object();
		private static readonly object __editMenuItemTag = new object();
		private static readonly object __renameMenuItemTag = new object();
		private static readonly object __deleteMenuItemTag = new object();
		private static readonly object __udfExportMenuItemTag = new object();
		private static readonly object __openInDataHubManagerTag = new object();
		private static readonly object __revisionHistoryMenuItemTag = new object();
		private static readonly object __toggleExpandedMenuItemTag = new object();
		private static readonly object __refreshMenuItemTag = new object();
		private static readonly object __addFolderMenuItemTag = new object();
		private static readonly object __editingSegmentSeparatorTag = new object();
		private static readonly object __deleteSegmentSeparatorTag = new object();
		private static readonly object __newItemsSegmentSeparatorTag = new object();
		private static readonly object __openInDataHubManagerSeparatorTag = new object();
		private static readonly object __revisionHistorySegmentSeparatorTag = new object();

		private static readonly FontFamily? __marlettFontFamily = new FontFamily("Marlett");

		/// <summary>The branch last shown for each tree, so reopening a browser returns to it.</summary>
		private static readonly Dictionary<ISymbolBrowserTreeRootProvider, LastAccessedBranch> __lastUsedBranches = new Dictionary<ISymbolBrowserTreeRootProvider, LastAccessedBranch>();

		private readonly SuppressableObservableCollection<object> _selectedItems;
		private readonly List<string> _pinnedFolders = new List<string>();

		private ListBox? _sliderView;
		private ListBox? _treeView;
		private ListBox? _folderResultsListBox;
		private ListBox? _searchResults;
		private Popup? _settingsPopup;
		private Popup? _foldersListPopup;
		private ButtonBase? _newFormulaButton;
		private ButtonBase? _newFolderButton;
		private ButtonBase? _homeButton;
		private ButtonBase? _backButton;
		private ItemsControl? _pathControl;
		private RadioToggleButton? _toggleTreeView;
		private RadioToggleButton? _toggleSliderView;
		private Button? _collapseAllButton;
		private Button? _pathOpenerCancellationButton;
		private Border? _searchBox;
		private DispatcherTimer? _cancellationTimer;
		private ModalContextMenu? _leafContextMenu;
		private ModalContextMenu? _branchContextMenu;
		private PathOpenerTree? _pathOpenerTree;
		private bool _allowSelectFirstInSliderView = true;
		private SynchronizationStatus _openingPathStatusValue = SynchronizationStatus.Stable;
		private SynchronizationStatus _refreshingStatusValue = SynchronizationStatus.Stable;
		private int _refreshStatusDepth;

		#endregion

		#region Navigation state

		private TreeBranch? GetTreeRoot() => Hierarchy?.Root;

		/// <summary>Names of the folders from below <paramref name="root"/> down to <paramref name="branch"/>.</summary>
		internal static string GetBranchPath(TreeBranch branch, TreeBranch? root, char separator)
		{
			var names = new List<string>();
			for (var b = branch; b != null && !ReferenceEquals(b, root); b = b.Parent)
			{
				names.Add(b.Name);
			}
			names.Reverse();
			return string.Join(separator.ToString(), names);
		}

		/// <summary>Shows <paramref name="branch"/> and remembers it as the last branch of this tree.</summary>
		private void SetCurrentBranch(TreeBranch? branch, bool expanded)
		{
			CurrentBranch = branch;
			CurrentBranchExpanded = expanded;
			if (branch != null && RootProvider is { } provider && GetTreeRoot() is { } root)
			{
				__lastUsedBranches[provider] = new LastAccessedBranch(branch, root, expanded);
			}
		}

		/// <summary>Goes to the branch last shown for this tree, else to the root.</summary>
		private void SetInitialCurrentBranch(LastAccessedBranch? lastBranch, TreeBranch root)
		{
			SetCurrentBranch(root, true);
			if (lastBranch != null)
			{
				CascadeOpenFolder(lastBranch.Segments, (isFolderReached, deepestReachedBranch) =>
				{
					if (deepestReachedBranch != null)
					{
						SetCurrentBranch(deepestReachedBranch, lastBranch.IsExpanded);
						GoTo(deepestReachedBranch);
					}
				});
			}
		}

		/// <summary>Lists the tree of <paramref name="provider"/> in <paramref name="dataSource"/>.</summary>
		private void ResetHierarchyProvider(MarketConnection? dataSource, ISymbolBrowserTreeRootProvider? provider)
		{
			var root = dataSource != null && provider != null ? provider.GetRootBranch(dataSource) : null;
			Hierarchy = root != null ? new HierarchicalCollection(root) : null;
			if (root != null)
			{
				SetInitialCurrentBranch(__lastUsedBranches.TryGetValue(provider!, out var lastBranch) ? lastBranch : null, root);
			}
		}

		/// <summary>
		/// Walks <paramref name="pathSegments"/> (a leading "Home" names the root) down the tree, waiting for folders to load,
		/// and reports whether the folder was reached and the deepest folder that was.
		/// </summary>
		private void CascadeOpenFolder(IEnumerable<string> pathSegments, Action<bool, TreeBranch?> finished)
		{
			var root = GetTreeRoot();
			if (root == null)
			{
				finished(false, null);
				return;
			}

			var segments = pathSegments.ToList();
			if (segments.Count > 0 && segments[0] == "Home")
			{
				segments.RemoveAt(0);
			}

			var opener = new PathOpener(root, segments);
			if (opener.Result is bool isFolderReached)
			{
				var deepestReachedBranch = opener.DeepestReachedBranch;
				opener.Dispose();
				finished(isFolderReached, deepestReachedBranch);
			}
			else
			{
				opener.Finished += (o, reached, deepest) => finished(reached, deepest);
			}
		}

		/// <summary>Shows <paramref name="branch"/>: opens it in the tree view, or slides to it.</summary>
		private void GoTo(TreeBranch? branch)
		{
			if (branch == null)
			{
				return;
			}
			if (TreeDisplayMode == SymbolBrowserTreeDisplayMode.Tree)
			{
				for (var parent = branch.Parent; parent != null; parent = parent.Parent)
				{
					Hierarchy?.ToggleExpanded(parent, true);
				}
				ToggleExpanded(branch, true);
				TrySelectTreeViewItem(branch, true);
			}
			else
			{
				SlideRightToLeft();
				SetCurrentBranch(branch, true);
				TrySelectFirstSliderViewItem();
			}
		}

		/// <summary>Shows the folder at <paramref name="path"/> (folder names separated by '\').</summary>
		private void GoTo(string path)
		{
			OpenFolder(new TreeFolder(path));
		}

		#endregion

		#region Selection, keyboard and search

		/// <summary>The folder or symbol behind a list item (items of the tree view are references to them).</summary>
		private static object? TryGetSelectedItem(object? item) => item switch
		{
			BranchReference branchReference => branchReference.Branch,
			LeafReference leafReference => leafReference.Leaf,
			_ => item,
		};

		private static SymbolTreeLeaf? LeafFromContext(object? dataContext) => TryGetSelectedItem(dataContext) as SymbolTreeLeaf;

		/// <summary>Moves the selection <paramref name="count"/> items down; -1 moves it to the last item.</summary>
		private bool SelectNext(ListBox listBox, int count)
		{
			if (listBox.Items.Count == 0)
			{
				return false;
			}
			int index = count < 0 ? listBox.Items.Count - 1 : Math.Min(listBox.Items.Count - 1, listBox.SelectedIndex + count);
			TrySelectListBoxItem(listBox, listBox.Items[index]);
			return true;
		}

		/// <summary>Moves the selection <paramref name="count"/> items up; -1 moves it to the first item.</summary>
		private bool SelectPrevious(ListBox listBox, int count)
		{
			if (listBox.Items.Count == 0)
			{
				return false;
			}
			int index = count < 0 ? 0 : Math.Max(0, listBox.SelectedIndex - count);
			TrySelectListBoxItem(listBox, listBox.Items[index]);
			return true;
		}

		/// <summary>Asks to add the selected symbol; false when a folder or nothing is selected.</summary>
		private bool TryAddCurrentLeaf(ListBox listBox)
		{
			if (LeafFromContext(listBox.SelectedItem) is { } leaf)
			{
				OnAddLeafRequested(leaf);
				return true;
			}
			return false;
		}

		/// <summary>Opens the selected folder, or, on Return, adds the selected symbol.</summary>
		private void TryExpandCurrentBranch(ListBox listBox, KeyEventArgs e)
		{
			if (ReferenceEquals(listBox, _treeView))
			{
				e.Handled = TryDrillDownOrSelectInTreeView(listBox, e.Key == Key.Return);
			}
			else if (TryGetSelectedItem(listBox.SelectedItem) is TreeBranch branch)
			{
				GoTo(branch);
				e.Handled = true;
			}
			else if (e.Key == Key.Return)
			{
				e.Handled = TryAddCurrentLeaf(listBox);
			}
		}

		/// <summary>Refreshes a folder that can be refreshed.</summary>
		private bool TryRefresh(object? node)
		{
			if (node is IRefreshable refreshable)
			{
				using (GetRefreshingStatusToken())
				{
					refreshable.Refresh();
				}
				return true;
			}
			return false;
		}

		private static bool IsUdfNode(TreeBranch? branch) => branch is UserDefinedFormulaSymbolTreeBranch;

		/// <summary>Searches for <see cref="SearchString"/> now.</summary>
		private void DirectSearch()
		{
			SearchResultsRaw = TryGetSymbolSearch(SearchString!);
		}

		/// <summary>Leaves the search results and shows the tree again.</summary>
		private void CancelSearchResultView()
		{
			SearchString = null;
			SearchResultsRaw = null;
		}

		private void ResetFolderFilter()
		{
			FolderFilterText = null;
		}

		private void OnHomeButtonClick(object sender, RoutedEventArgs e)
		{
			GoToRoot();
		}

		private void OnBackButtonClick(object sender, RoutedEventArgs e)
		{
			if (TreeDisplayMode == SymbolBrowserTreeDisplayMode.Tree && _treeView != null)
			{
				TryNavigateBackInTreeView(_treeView);
			}
			else
			{
				GoToParent();
			}
		}

		private void OnTreeViewSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateSelectedItem();
			OnSelectionChanged(sender, e);
		}

		private void OnSearchResultsSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateSelectedItem();
			OnSelectionChanged(sender, e);
		}

		private void OnTreeViewPreviewKeyDown(object sender, KeyEventArgs e)
		{
			HandleExternalKeyEvent(e);
		}

		/// <summary>As in the sliding view: the back button goes up, a double click opens a folder or adds a symbol.</summary>
		private void OnTreeViewPreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.Handled)
			{
				return;
			}
			if (e.XButton1 == MouseButtonState.Pressed)
			{
				e.Handled = true;
				if (_treeView != null)
				{
					TryNavigateBackInTreeView(_treeView);
				}
			}
			else if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount >= 2)
			{
				var item = VisualTreeUtils.SourceOrVisualParent<ListBoxItem>(e.OriginalSource);
				if (item != null)
				{
					if (item.DataContext is BranchReference branchReference)
					{
						ToggleExpanded(branchReference.Branch, branchReference.IsOpen != true);
						ResetFolderFilter();
					}
					else if (item.DataContext is LeafReference leafReference)
					{
						OnAddLeafRequested(leafReference.Leaf);
					}
					e.Handled = true;
				}
			}
		}

		private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
		{
			HandleExternalKeyEvent(e);
		}

		#endregion

		#region Context menu commands

		/// <summary>Calls <paramref name="onBranch"/> for a folder, <paramref name="onLeaf"/> for a symbol (or their references).</summary>
		private static bool Match(object? dataContext, FrameworkElement item,
			Func<TreeBranch, FrameworkElement, bool> onBranch, Func<SymbolTreeLeaf, FrameworkElement, bool> onLeaf)
		{
			switch (TryGetSelectedItem(dataContext))
			{
				case TreeBranch branch:
					return onBranch(branch, item);
				case SymbolTreeLeaf leaf:
					return onLeaf(leaf, item);
				default:
					return false;
			}
		}

		/// <summary>Deletes a formula after the user confirms; false for a symbol that is not a formula.</summary>
		private bool TryHandleDeleteLeaf(SymbolTreeLeaf? leaf)
		{
			if (leaf is not UserDefinedFormulaSymbolTreeLeaf formula || !formula.IsEditable || DataSource?.AsFacetSafe<UserDefinedSymbolsFacet>() is not { } facet)
			{
				return false;
			}
			_ = DeleteFormulaAsync(facet, formula);
			return true;
		}

		private void HandleDeleteBranch(TreeBranch branch)
		{
			if (IsUdfNode(branch))
			{
				_ = ShowDeleteFolderDialogAsync(branch);
			}
		}

		/// <summary>Asks the owner to show the formula's revisions; when nobody does, shows them in a <see cref="RevisionHistoryWindow"/>.</summary>
		private void HandleRevisionHistory(SymbolTreeLeaf leaf)
		{
			if (this.RaiseRoutedEvent(new ShowRevisionHistoryRequestedEventArgs(this, leaf)))
			{
				return;
			}
			if (leaf is UserDefinedFormulaSymbolTreeLeaf formulaLeaf && DataSource is { } dataSource)
			{
				new RevisionHistoryWindow(dataSource, ((MarketSymbol)formulaLeaf).Symbol, ((UserDefinedFormulaInfo)formulaLeaf).Definition, ((MarketSymbol)formulaLeaf).Description)
				{
					Owner = Window.GetWindow(this)
				}.ShowDialog();
			}
		}

		/// <summary>Editing a symbol's row: a formula can be edited, renamed and deleted when its owner allows it.</summary>
		private static class IsSymbolBrowserLeafEditable
		{
			public static bool GetValue(SymbolTreeLeaf leaf) => leaf.IsEditable;
		}

		private static class IsSymbolBrowserLeafDeletable
		{
			public static bool GetValue(SymbolTreeLeaf leaf) => leaf is UserDefinedFormulaSymbolTreeLeaf && leaf.IsEditable;
		}

		/// <summary>F2 renames the formula or formula folder of the row.</summary>
		private bool TryHandleRenameCommand(ListBoxItem? item)
		{
			if (item == null)
			{
				return false;
			}
			switch (TryGetSelectedItem(item.DataContext))
			{
				case UserDefinedFormulaSymbolTreeLeaf leaf when IsSymbolBrowserLeafEditable.GetValue(leaf):
					HandleRenameUdfSymbol(item);
					return true;
				case TreeBranch branch when IsUdfNode(branch) && branch.IsUserPermissioned && ((WithUdfProperties)branch).CanCreateFolder:
					HandleRenameUdfFolder(item);
					return true;
				default:
					return false;
			}
		}

		/// <summary>Opens the formula in the formula studio.</summary>
		private void TryHandleEdit(SymbolTreeLeaf leaf)
		{
			if (leaf is UserDefinedFormulaSymbolTreeLeaf formula)
			{
				MarketScriptStudio.OpenFormula(formula);
			}
		}

		private async void HandleRenameUdfSymbol(ListBoxItem item)
		{
			if (LeafFromContext(item.DataContext) is UserDefinedFormulaSymbolTreeLeaf formula)
			{
				var dialog = new NamePromptDialog("Rename MarketScript Formula", "New name of the formula:", formula.Symbol, NamePromptMode.SymbolNameChooser)
				{
					Owner = Window.GetWindow(this)
				};
				if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.Result))
				{
					await RenameFormulaAsync(formula, dialog.Result!);
				}
			}
		}

		private async void HandleRenameUdfFolder(ListBoxItem item)
		{
			if (TryGetSelectedItem(item.DataContext) is TreeBranch folder)
			{
				var dialog = new NamePromptDialog("Rename MarketScript Folder", "New name of the folder:", folder.Name, NamePromptMode.SimpleNameChooser)
				{
					Owner = Window.GetWindow(this)
				};
				if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.Result))
				{
					await RenameFolderAsync(folder, dialog.Result!);
				}
			}
		}

		/// <summary>Asks for the name and description of a new folder and creates it in <paramref name="branch"/>.</summary>
		private void TryHandleCreateFolder(TreeBranch branch)
		{
			if (branch is not UserDefinedFormulaSymbolTreeBranch parentBranch || DataSource?.AsFacetSafe<UserDefinedSymbolsFacet>() is not { } facet)
			{
				return;
			}
			var window = Window.GetWindow(this);
			var dialog = new SymbolTreeFolderEditDialog { Owner = window, Title = "New Folder" };
			if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.FolderName))
			{
				return;
			}
			var worker = new MySendTask(async (host, cancellationToken) =>
				await CreateUdfFolderAsync(facet, parentBranch, dialog.FolderName, dialog.FolderDescription, cancellationToken) != null,
				"Creating folder \"" + dialog.FolderName + "\"...");
			if (SendTransactionWindow.HandleSendTransactionRequest(window, worker))
			{
				TryRefresh(branch);
			}
		}

		/// <summary>Asks for the name of a new formula and creates it, empty, in the current formula folder.</summary>
		private async void OnNewFormulaButtonClick(object sender, RoutedEventArgs e)
		{
			if (CurrentBranch is not UserDefinedFormulaSymbolTreeBranch branch || DataSource?.AsFacetSafe<UserDefinedSymbolsFacet>() is not { } facet)
			{
				return;
			}
			var dialog = new NamePromptDialog("New Formula", "Name of the new formula:", null, NamePromptMode.SymbolNameChooser)
			{
				Owner = Window.GetWindow(this)
			};
			if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.Result))
			{
				return;
			}
			var formula = new Ellevo.Data.TorriRix.UserDefinedFormulaLeaf
			{
				Symbol = FormulaUtilities.EnsureUdfPrefix(dialog.Result!),
				Definition = string.Empty,
				Description = string.Empty,
				ParentId = branch.Id,
				SyntaxVersion = 2,
				Visibility = branch.Visibility,
				Namespace = branch.Namespace
			};
			using (GetRefreshingStatusToken())
			{
				if (await CreateUdfFormulaAsync(facet, formula))
				{
					TryRefresh(branch);
				}
			}
		}

		private void HandleExportUdfLeaf(UserDefinedFormulaSymbolTreeLeaf leaf)
		{
			var fileName = TryAskExportFileName(FormulaUtilities.StripNamespace(leaf.Symbol).TrimStart('@'));
			if (fileName != null)
			{
				WriteExportFile(fileName, new[] { UserDefinedFormulaSerialization.ToXml(leaf) });
			}
		}

		private void HandleExportUdfBranch(TreeBranch branch)
		{
			if (branch is not UserDefinedFormulaSymbolTreeBranch folder)
			{
				return;
			}
			var fileName = TryAskExportFileName(folder.Name);
			if (fileName == null)
			{
				return;
			}
			var exportWorker = new UserDefinedFormulaSerialization.BranchXmlExportWorker(folder, "");
			if (SendTransactionWindow.HandleSendTransactionRequest(Window.GetWindow(this), exportWorker))
			{
				WriteExportFile(fileName, exportWorker.Xml.Elements());
			}
		}

		private static string? TryAskExportFileName(string name)
		{
			var dialog = new Microsoft.Win32.SaveFileDialog
			{
				Title = "Export MarketScript",
				Filter = "MarketScript file|*.msf|All files|*.*",
				FileName = name
			};
			return dialog.ShowDialog() == true ? dialog.FileName : null;
		}

		/// <summary>Writes the exported formulas and folders as the formula browser does, for its import.</summary>
		private static void WriteExportFile(string filePath, IEnumerable<System.Xml.Linq.XElement> elements)
		{
			new System.Xml.Linq.XElement("Elements", elements).Save(filePath);
		}

		/// <summary>The folders a search is limited to: those selected in the tree view, else the current folder.</summary>
		private IEnumerable<TreeBranch> GetCurrentBranchesForSearch()
		{
			var selected = TreeDisplayMode == SymbolBrowserTreeDisplayMode.Tree && _treeView != null
				? _treeView.SelectedItems.OfType<BranchReference>().Select(reference => reference.Branch).ToList()
				: new List<TreeBranch>();
			if (selected.Count == 0 && CurrentBranch is { } current)
			{
				selected.Add(current);
			}
			return selected;
		}

		private static string? GetIdsFromSelectedBranches(IEnumerable<TreeBranch> branches)
		{
			var ids = branches.Select(branch => branch.OriginalId).Where(id => !string.IsNullOrEmpty(id)).ToList();
			return ids.Count > 0 ? string.Join(",", ids) : null;
		}

		/// <summary>Refreshes the listed folder that holds <paramref name="child"/>, when it is of the given kind.</summary>
		private void RefreshSpecialParentBranch<T>(WithParentId child, SpecialNodeType nodeType) where T : class, TreeBranch
		{
			if (Hierarchy?.TryGetBranch(child.ParentId) is T parent && IsSpecialNode(parent, nodeType))
			{
				TryRefresh(parent);
			}
		}

		private static bool IsSpecialNode(TreeBranch branch, SpecialNodeType nodeType) => nodeType switch
		{
			SpecialNodeType.Udf => IsUdfNode(branch),
			SpecialNodeType.DataHub => SymbolTreeNodeAttributes.HasAttribute<SymbolTreeNodeAttributes.DataHubNodeAttribute>(branch),
			_ => false,
		};

		/// <summary>Refreshes, in the formula subtrees that the symbol tree also shows, the loaded folder that held the folder <paramref name="originalId"/>.</summary>
		private void RefreshSpecialUdfParentBranch(string originalId, UserDefinedSymbolsFacet facet)
		{
			static TreeBranch? FindLoadedParent(TreeBranch? branch, string id) =>
				branch == null || !branch.IsLoaded ? null
				: branch.ChildBranches.Any(child => child.OriginalId == id) ? branch
				: branch.ChildBranches.Select(child => FindLoadedParent(child, id)).FirstOrDefault(parent => parent != null);

			foreach (var root in new[] { facet.UserDefinedSymbolsSubtreeRoot, facet.UserDefinedCurveSubtreeRoot })
			{
				if (FindLoadedParent(root, originalId) is { } parent)
				{
					TryRefresh(parent);
				}
			}
		}

		#endregion

		#region Item buttons, typing and dragging

		/// <summary>A button in a row: in a folder's row it opens (or, in the tree view, expands) the folder, in a symbol's row it adds the symbol.</summary>
		private void OnSymbolItemButtonClick(object sender, RoutedEventArgs e)
		{
			if (e.Handled || VisualTreeUtils.SourceOrVisualParent<ButtonBase>(e.OriginalSource) is not { } button)
			{
				return;
			}
			switch (button.DataContext)
			{
				case BranchReference branchReference:
					ToggleExpanded(branchReference.Branch, branchReference.IsOpen != true);
					e.Handled = true;
					break;
				case TreeBranch branch:
					GoTo(branch);
					e.Handled = true;
					break;
				case var item when LeafFromContext(item) is { } leaf:
					OnAddLeafRequested(leaf);
					e.Handled = true;
					break;
			}
		}

		/// <summary>Typing in the tree view searches for the text typed.</summary>
		private void OnTreePreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if (!string.IsNullOrWhiteSpace(e.Text) && !char.IsControl(e.Text[0]))
			{
				SearchString = (SearchString ?? string.Empty) + e.Text;
				e.Handled = true;
			}
		}

		private static bool TrySetupDragSourceForList(ListBox? control, bool allowDrag, DragSourceHelper.DragInitiatedEventHandler dragInitiatedHandler)
		{
			if (control == null || !allowDrag)
			{
				return false;
			}
			DragSourceHelper.SetUsePreviewMouseEvents(control, true);
			DragSourceHelper.SetIsDragSource(control, true);
			DragSourceHelper.AddDragInitiatedHandler(control, dragInitiatedHandler);
			return true;
		}

		private void OnSlidingViewDragInitiated(object sender, DragSourceHelper.DragInitiatedEventArgs e) => DoSymbolsDrag(SelectedSliderViewItems, e);

		private void OnTreeViewDragInitiated(object sender, DragSourceHelper.DragInitiatedEventArgs e) => DoSymbolsDrag(SelectedTreeViewItems.Select(reference => reference.Leaf), e);

		private void OnSearchResultsDragInitiated(object sender, DragSourceHelper.DragInitiatedEventArgs e) =>
			DoSymbolsDrag(_searchResults?.SelectedItems.OfType<SymbolTreeLeaf>() ?? EmptyEnumerable<SymbolTreeLeaf>.Instance, e);

		/// <summary>Drags the selected symbols as symbol entities (and their names as text).</summary>
		private static void DoSymbolsDrag(IEnumerable<SymbolTreeLeaf> leaves, DragSourceHelper.DragInitiatedEventArgs e)
		{
			if (e.Handled || e.ContainerElement == null)
			{
				return;
			}
			var entities = leaves.Select(leaf => (SymbolEntity)new SingleSymbolEntity(leaf.Symbol)).ToList();
			if (entities.Count > 0 && SymbolEntityConversions.ToDataObject(entities, true, true) is { } data)
			{
				e.DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Link, null);
				e.Handled = true;
			}
		}

		#endregion

		#region Folder filter

		/// <summary>Lists the loaded folders under the current branch whose name holds <paramref name="newText"/>.</summary>
		private void OnFolderFilterTextChanged(string? oldText, string? newText)
		{
			var root = GetTreeRoot();
			var branch = CurrentBranch ?? root;
			if (string.IsNullOrEmpty(newText) || branch == null)
			{
				FolderSearchResults = FolderSearchResult.EmptyResult;
				return;
			}

			static IEnumerable<TreeBranch> LoadedFolders(TreeBranch parent) =>
				parent.IsLoaded ? parent.ChildBranches.SelectMany(child => LoadedFolders(child).Prepend(child)) : Enumerable.Empty<TreeBranch>();

			var folders = LoadedFolders(branch).Where(folder => folder.Name?.IndexOf(newText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
			FolderSearchResults = new FolderSearchResult(folders, root!);
		}

		/// <summary>Applies the filters again, as after the view or the tree changed.</summary>
		private void OnFilterInputsChanged()
		{
			OnFolderFilterTextChanged(FolderFilterText, FolderFilterText);
		}

		#endregion

		/// <summary>The fields and the start of <see cref="PathOpener"/>, which walks a folder path down the tree.</summary>
		private sealed partial class PathOpener
		{
			private readonly string[] _segments;
			private int _currentSegmentIndex;
			private TreeBranch _currentBranch;

			public PathOpener(TreeBranch symbolTreeRoot, IEnumerable<string> segments)
			{
				_segments = segments.ToArray();
				_currentSegmentIndex = 0;
				_currentBranch = symbolTreeRoot;

				Result = RecurseWhileAvailable();
			}

			public bool? Result { get; private set; }

			public TreeBranch DeepestReachedBranch => _currentBranch;

			public event FinishedHandler? Finished;

			public void Dispose()
			{
				_currentSegmentIndex = -1;
				Finished = null;

				if (_currentBranch != null)
				{
					_currentBranch.PropertyChanged -= OnCurrentBranchPropertyChanged;
					_currentBranch = null!;
				}
			}
		}
	}
}
