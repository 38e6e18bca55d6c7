/*
 * Hosts a templated WPF control for browsing user defined formula folders. The static constructor
 * registers its dependency properties, routed events and class-wide command bindings once. Each
 * time the template is applied, the control wires the tree view, search result list, home button
 * and path control. The starting branch comes from the last branch used on the calling thread, or
 * from a lazily built root adapter over the facet's tree. Two private status values, one for
 * opening a path and one for refreshing, are merged into one public status object. The path
 * control navigates either by clicking a folder or, for an ellipsis entry, by picking a folder
 * from a popup menu of the full path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using Ellevo.Data;
using QuadeRex.Collections;
using QuadeRex.Functional;
using Ellevo.Data.TorriRix;
using Ellevo.Presentation;
using Ellevo.Theming;
using Ellevo.Windows.Controls;
using System.Windows.Media.Animation;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Browser for user defined formulae. The user can navigate, search and create/edit symbols. The search feature is derived from
    /// <see cref="SymbolBrowser"/>.
    /// </summary>
    [TemplatePart(Name = "PART_FormulaTreeView", Type = typeof(TreeView))]
    [TemplatePart(Name = "PART_SearchResultsListBox", Type = typeof(ListBox))]
    [TemplatePart(Name = "PART_HomeButton", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_PathControl", Type = typeof(ItemsControl))]
    [TemplatePart(Name = "PART_SearchFilterTextBox", Type = typeof(Border))]
    public partial class FormulaBrowser : Control
    {
        public static readonly DependencyProperty SearchStringProperty;

        public static readonly DependencyProperty CurrentBranchProperty;

        private static readonly DependencyProperty SearchFilterTextProperty;

        public static readonly DependencyProperty SymbolEditModeProperty;

        public static readonly DependencyProperty SymbolSearchModeProperty;

        /// <summary>
        /// Key-based registration makes OpeningPathStatus and SelectedItem read-only outside this
        /// class; only code holding the key can set them.
        /// </summary>
        private static readonly DependencyPropertyKey OpeningPathStatusPropertyKey;
        public static readonly DependencyProperty OpeningPathStatusProperty;

        private static readonly DependencyPropertyKey SelectedItemPropertyKey;
        public static readonly DependencyProperty SelectedItemProperty;

        public static readonly DependencyProperty ShowTreeLeavesProperty;

        static FormulaBrowser()
        {
            // Points the default style key at this type so the theme's FormulaBrowser style and
            // template are found; without it the control would take the plain Control style and
            // have none of the template parts.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FormulaBrowser), new FrameworkPropertyMetadata(typeof(FormulaBrowser)));

            var propertyHelper = default(PropertyHelper<FormulaBrowser>);
            // Each Register call fills the static field passed by ref, and read-only registrations
            // fill both a key and its public property. SymbolSearchMode inherits down the element
            // tree, so elements inside the template see the mode set on the browser.
            // ShowTreeLeaves is tied to OnShowTreeLeavesChanged.
            propertyHelper
                .Register<string>(ref SearchStringProperty, nameof(SearchString), FrameworkPropertyMetadataOptions.None, OnSearchStringChanged)
                .Register<UserDefinedFormulaSymbolTreeBranch>(ref CurrentBranchProperty, nameof(CurrentBranch), null, FrameworkPropertyMetadataOptions.None, OnCurrentBranchChanged)
                .Register<string>(ref SearchFilterTextProperty, nameof(SearchFilterText), string.Empty, FrameworkPropertyMetadataOptions.None, OnSearchFilterTextChanged)
                .RegisterReadOnly<WithSynchronizationStatus>(ref OpeningPathStatusPropertyKey, ref OpeningPathStatusProperty, nameof(OpeningPathStatus), (WithSynchronizationStatus)null)
                .RegisterReadOnly<object>(ref SelectedItemPropertyKey, ref SelectedItemProperty, nameof(SelectedItem), (object)null)
                .Register<bool>(ref SymbolEditModeProperty, nameof(SymbolEditMode), false)
                .RegisterAttached<bool>(ref ShowTreeLeavesProperty, nameof(ShowTreeLeaves), true, FrameworkPropertyMetadataOptions.None, OnShowTreeLeavesChanged)
                .RegisterAttached<bool>(ref SymbolSearchModeProperty, nameof(SymbolSearchMode), false, FrameworkPropertyMetadataOptions.Inherits);

            // Class handler: a TreeViewItem.Selected event bubbling up from any item inside any
            // FormulaBrowser reaches OnTreeViewItemSelectionChanged, without any per-instance
            // subscription.
            EventManager.RegisterClassHandler(typeof(FormulaBrowser), TreeViewItem.SelectedEvent, new RoutedEventHandler(OnTreeViewItemSelectionChanged));

            // Each command gets a binding with only an Executed handler; with no CanExecute
            // handler, WPF treats such a binding as able to execute whenever the command routes to
            // it.
            var commandBinding = new CommandBinding(FormulaBrowserCommands.CutCommand);
            commandBinding.Executed += OnCutCommandExecuted;

            var copyCommandBinding = new CommandBinding(FormulaBrowserCommands.CopyCommand);
            copyCommandBinding.Executed += OnCopyCommandExecuted;

            var deleteCommandBinding = new CommandBinding(FormulaBrowserCommands.DeleteCommand);
            deleteCommandBinding.Executed += OnDeleteCommandExecuted;

            var renameCommandBinding = new CommandBinding(FormulaBrowserCommands.RenameCommand);
            renameCommandBinding.Executed += OnRenameCommandExecuted;

            var editDescriptionCommandBinding = new CommandBinding(FormulaBrowserCommands.EditDescriptionCommand);
            editDescriptionCommandBinding.Executed += OnEditDescriptionCommandExecuted;

            var pasteCommandBinding = new CommandBinding(FormulaBrowserCommands.PasteCommand);
            pasteCommandBinding.Executed += OnPasteCommandExecuted;

            var editFormulaCommandBinding = new CommandBinding(FormulaBrowserCommands.EditFormulaCommand);
            editFormulaCommandBinding.Executed += OnEditFormulaCommandExecuted;

            var toggleCommandBinding = new CommandBinding(FormulaBrowserCommands.ToggleExpandCommand);
            toggleCommandBinding.Executed += OnToggleExpandCommandExecuted;

            var refreshCommandBinding = new CommandBinding(FormulaBrowserCommands.RefreshFolderCommand);
            refreshCommandBinding.Executed += OnRefreshFolderCommandExecuted;

            var newFormulaCommandBinding = new CommandBinding(FormulaBrowserCommands.NewFormulaCommand);
            newFormulaCommandBinding.Executed += OnNewFormulaCommandExecuted;

            var newFolderCommandBinding = new CommandBinding(FormulaBrowserCommands.NewFolderCommand);
            newFolderCommandBinding.Executed += OnNewFolderCommandExecuted;

            var revisionHistoryCommandBinding = new CommandBinding(FormulaBrowserCommands.ShowRevisionHistoryCommand);
            revisionHistoryCommandBinding.Executed += OnShowRevisionHistoryCommandExecuted;

            var exportCommandBinding = new CommandBinding(FormulaBrowserCommands.ExportCommand);
            exportCommandBinding.Executed += OnExportCommandExecuted;

            var importCommandBinding = new CommandBinding(FormulaBrowserCommands.ImportCommand);
            importCommandBinding.Executed += OnImportCommandExecuted;

            // Register our class with the command manager to handle the command bindings.
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), editFormulaCommandBinding);
            // Class-level bindings apply to every FormulaBrowser instance and are consulted when a
            // command routes through the control, so no instance needs its own CommandBindings.
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), commandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), copyCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), deleteCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), renameCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), editDescriptionCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), pasteCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), toggleCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), refreshCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), newFormulaCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), newFolderCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), revisionHistoryCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), exportCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(FormulaBrowser), importCommandBinding);
        }

        public FormulaBrowser()
        {
            // UpdateGlobalStatusValue casts OpeningPathStatus to SynchronizationDummy, so this
            // instance must stay in place; the private setter keeps outside code from replacing
            // it. Starting at Cached means no work is shown as pending.
            OpeningPathStatus = new SynchronizationDummy() { Status = SynchronizationStatus.Cached };
            _nameGenerator = new UdfNodeNameGenerator();
        }

        public SymbolTreeBranchAdapter CurrentRoot
        {
            get
            {
                // The adapter is built once, on the first access that finds a
                // UserDefinedSymbolsFacet, and then cached. While the facet is absent or of
                // another type, the getter returns null and tries again on the next access.
                // ShowLeaves is copied at creation; later changes arrive through
                // OnShowTreeLeavesChanged.
                if (_rootBranchAdapter == null && Facet is UserDefinedSymbolsFacet udfFacet)
                    _rootBranchAdapter = new SymbolTreeBranchAdapter(udfFacet.UserDefinedSymbolsTreeRoot, null) {ShowLeaves = this.ShowTreeLeaves};

                return _rootBranchAdapter;
            }
        }

        /// <summary>
        /// Only this class or subclasses can set the branch; each change goes through
        /// OnCurrentBranchChanged, registered in the static constructor.
        /// </summary>
        public UserDefinedFormulaSymbolTreeBranch CurrentBranch { get => GetValue(CurrentBranchProperty) as UserDefinedFormulaSymbolTreeBranch; protected set => SetValue(CurrentBranchProperty, value); }

        public bool ShowTreeLeaves
        {
            get => (bool) GetValue(ShowTreeLeavesProperty);
            set => SetValue(ShowTreeLeavesProperty, value);
        }

        public bool SymbolSearchMode
        {
            get => (bool) GetValue(SymbolSearchModeProperty);
            set => SetValue(SymbolSearchModeProperty, value);
        }

        public bool SymbolEditMode
        {
            get => (bool) GetValue(SymbolEditModeProperty);
            set => SetValue(SymbolEditModeProperty, value);
        }

        public object SelectedItem { get => GetValue(SelectedItemProperty); private set => SetValue(SelectedItemPropertyKey, value); }

        public string SearchString { get => GetValue(SearchStringProperty) as string; set => SetValue(SearchStringProperty, value); }

        public string SearchFilterText { get => (string) GetValue(SearchFilterTextProperty); set => SetValue(SearchFilterTextProperty, value); }

        /// <summary>
        /// These wrappers let code run before the template is applied: setters do nothing while the
        /// part is absent, and the visibility getters then report Collapsed.
        /// </summary>
        private object SearchResultsDataContext { get => _searchResults?.DataContext; set { if (_searchResults != null) _searchResults.DataContext = value; } }

        private Visibility SearchResultsVisibility { get => _searchResults?.Visibility ?? Visibility.Collapsed; set { if (_searchResults != null) _searchResults.Visibility = value; } }

        private Visibility TreeViewVisibility { get => _treeView?.Visibility ?? Visibility.Collapsed; set { if (_treeView != null) _treeView.Visibility = value; } }

        protected IEnumerable<UserDefinedFormulaSymbolTreeLeaf> SelectedTreeViewItems => GetSelectedItems<UserDefinedFormulaSymbolTreeLeaf>(_treeView);
        protected IEnumerable<UserDefinedFormulaSymbolTreeLeaf> SelectedSearchResults => GetSelectedItems<UserDefinedFormulaSymbolTreeLeaf>(_searchResults);

        private CutInformation CutInformation { get; set; }

        public event AddFormulaRequestedEventHandler AddFormulaRequested
        {
            add { AddHandler(AddFormulaRequestedEvent, value); }
            remove { RemoveHandler(AddFormulaRequestedEvent, value); }
        }

        /// <summary>
        /// Bubbles, so a containing window or panel can handle an add-formula request raised from
        /// any nested browser.
        /// </summary>
        public static readonly RoutedEvent AddFormulaRequestedEvent = EventManager.RegisterRoutedEvent("AddFormulaRequested", RoutingStrategy.Bubble, typeof(AddFormulaRequestedEventHandler), typeof(FormulaBrowser));

        /// <summary>
        /// The preview flag is passed to the event args unchanged; the leaf is not checked for null
        /// here.
        /// </summary>
        protected virtual void OnAddLeafRequested(UserDefinedFormulaSymbolTreeLeaf leaf, bool preview = false)
        {
            // Wrap our leaf in an event and raise it
            RaiseEvent(new AddFormulaRequestedEventArgs(leaf, preview));
        }

        public event FormulaChangedEventHandler FormulaChanged
        {
            add { AddHandler(FormulaChangedEvent, value); }
            remove { RemoveHandler(FormulaChangedEvent, value); }
        }

        public static readonly RoutedEvent FormulaChangedEvent = EventManager.RegisterRoutedEvent("FormulaChanged", RoutingStrategy.Bubble, typeof(FormulaChangedEventHandler), typeof(FormulaBrowser));

        public event ShowRevisionHistoryRequestedHandler ShowRevisionHistoryRequested
        {
            add { AddHandler(ShowRevisionHistoryRequestedEvent, value); }
            remove { RemoveHandler(ShowRevisionHistoryRequestedEvent, value); }
        }

        /// <summary>
        /// AddOwner shares SymbolBrowser's routed event rather than registering a new one, so a
        /// handler added through either owner's field receives requests raised by both controls.
        /// </summary>
        public static readonly RoutedEvent ShowRevisionHistoryRequestedEvent = SymbolBrowser.ShowRevisionHistoryRequestedEvent.AddOwner(typeof(FormulaBrowser));

        protected virtual void OnFormulaChanged(UserDefinedFormulaSymbolTreeLeaf oldFormula, UserDefinedFormulaSymbolTreeLeaf newFormula)
        {
            RaiseEvent(new FormulaChangedEventArgs(oldFormula, newFormula));  
        }

        private ButtonBase HomeButton
        {
            get => _homeButton;
            set
            {
                // Moving the Click subscription from the old button to the new one means a
                // re-applied template leaves no handler on a discarded button. It also means the
                // same button is never subscribed twice.
                if (!ReferenceEquals(value, _homeButton))
                {
                    if (_homeButton != null)
                        _homeButton.Click -= OnHomeButtonClick;

                    _homeButton = value;

                    if (_homeButton != null)
                        _homeButton.Click += OnHomeButtonClick;
                }
            }
        }

        private void UpdateGlobalStatusValue()
        {
            // Started outranks Final, which outranks Cached, across the two sources. Example: if
            // opening a path is Final while a refresh is Started, the shared status becomes
            // Started; only when both are Cached does it become Cached.
            if (_openingPathStatusValue == SynchronizationStatus.Started || _refreshingStatusValue == SynchronizationStatus.Started)
                ((SynchronizationDummy) OpeningPathStatus).Status = SynchronizationStatus.Started;
            else if (_openingPathStatusValue == SynchronizationStatus.Final || _refreshingStatusValue == SynchronizationStatus.Final)
                ((SynchronizationDummy) OpeningPathStatus).Status = SynchronizationStatus.Final;
            else
                ((SynchronizationDummy) OpeningPathStatus).Status = SynchronizationStatus.Cached;
        }

        private SynchronizationStatus _openingPathStatusValue = SynchronizationStatus.Cached;

        private SynchronizationStatus OpeningPathStatusValue
        {
            get => _openingPathStatusValue;
            set
            {
                // The equality check skips recomputing when nothing changed; any real change
                // immediately updates the merged public status.
                if (value != _openingPathStatusValue)
                {
                    _openingPathStatusValue = value;
                    UpdateGlobalStatusValue();
                }
            }
        }

        private SynchronizationStatus _refreshingStatusValue = SynchronizationStatus.Cached;

        private SynchronizationStatus RefreshStatusValue
        {
            get => _refreshingStatusValue;
            set
            {
                if (value != _refreshingStatusValue)
                {
                    _refreshingStatusValue = value;
                    UpdateGlobalStatusValue();
                }
            }
        }

        public WithSynchronizationStatus OpeningPathStatus
        {
            get => GetValue(OpeningPathStatusProperty) as WithSynchronizationStatus;
            private set => SetValue(OpeningPathStatusPropertyKey, value);
        }
        private DateTime _lastSearchTimestamp = DateTime.Now;
        private System.Windows.Threading.DispatcherTimer _searchTimer;
        private ItemsControl _pathControl;
        private ListBox _searchResults;
        private TreeView _treeView;
        private ButtonBase _homeButton;
        private PathOpener _currentPathOpener;
        private TreeViewItem _currentTreeItem;
        private readonly UdfNodeNameGenerator _nameGenerator;
        private SymbolTreeBranchAdapter _rootBranchAdapter;
        private ObjectAnimationUsingKeyFrames _hideAnimation;
        private Border _searchBox;
        private ItemsControl _branchDropLocation;
        private SymbolTreeBranch _dragOverBranch;
        private System.Threading.Timer _dragExpandBranchTimer;

        private PathOpener CurrentPathOpener
        {
            get => _currentPathOpener;
            set
            {
                // Replacing an opener disposes the previous one first, so at most one path-opening
                // operation stays live here. Assigning null marks opening as Cached, and assigning
                // a new opener marks it Started. Reassigning the same opener does nothing.
                if (!ReferenceEquals(value, _currentPathOpener))
                {
                    _currentPathOpener?.Dispose();
                    _currentPathOpener = value;
                    OpeningPathStatusValue = _currentPathOpener != null ? SynchronizationStatus.Started : SynchronizationStatus.Cached;
                }
            }
        }

        /// <summary>
        /// ThreadStatic makes this one value shared by every FormulaBrowser on the same thread,
        /// while other threads keep separate values. Each thread starts with null.
        /// </summary>
        [ThreadStatic]
        private static LastAccessedBranch? _lastUsedBranch;

        /// <summary>
        /// Although this is an instance method, it clears the shared static value. Every browser on
        /// this thread then falls back to a LastAccessedBranch over the root on its next first
        /// template application.
        /// </summary>
        public void ResetLastUsedBranch()
            => _lastUsedBranch = null;

        private static readonly FontFamily __marlettFontFamily = new FontFamily("Marlett");

        public async Task<string> FindUniqueFormulaName(string symbol, UserDefinedFormulaVisibility formulaVisibility)
        {
            // Passes the current Facet and both arguments through to the per-instance name
            // generator and returns its result unchanged.
            var formulaName = await _nameGenerator.FindUniqueFormulaName(Facet, symbol, formulaVisibility);
            return formulaName;
        }

        public UserDefinedSymbolsFacet Facet => this.GetUdfFacet();

        /// <summary>Reloads a folder of the tree and waits until it is loaded again; null for no folder.</summary>
        private async Task<SymbolTreeBranch> TryRefresh(SymbolTreeBranch branch)
        {
            // A null branch short-circuits to null without awaiting anything.
            if (branch == null)
                return null;

            // An explicit refresh is preferred over IRefreshable. A branch supporting neither is
            // not reloaded, but it is still awaited below.
            if (branch is WithExplicitRefresh explicitRefresh)
                explicitRefresh.ExplicitRefreshSafe();
            else
                (branch as IRefreshable)?.Refresh();

            // Awaiting EnsureLoaded means callers get the branch back only after its contents are
            // available again.
            await branch.EnsureLoaded();
            return branch;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Each template part is optional: a template lacking one leaves the field null and its
            // handlers unattached, and the null-safe wrappers above absorb that.
            _treeView = GetTemplateChild("PART_FormulaTreeView") as TreeView;
            if (_treeView != null)
            {
                _treeView.PreviewKeyDown += OnTreeViewPreviewKeyDown;
                _treeView.PreviewTextInput += OnTreePreviewTextInput;
                _treeView.PreviewMouseDown += OnTreeViewPreviewMouseDown;
                _treeView.SelectedItemChanged += OnTreeViewSelectionChanged;

                // The tree is both a drag source and a drop target; the location, check and drop
                // handlers are registered with ItemsControlDragDropHelper for it.
                TrySetupDragSourceForList(_treeView, OnTreeViewDragInitiated);

                ItemsControlDragDropHelper.SetIsDropTarget(_treeView, true);
                ItemsControlDragDropHelper.AddDropLocationHandler(_treeView, OnSymbolTreeDragDropLocation);
                ItemsControlDragDropHelper.AddDropCheckHandler(_treeView, OnSymbolTreeDropCheck);
                ItemsControlDragDropHelper.AddDropHandler(_treeView, OnSymbolTreeDrop);
            }

            _searchResults = GetTemplateChild("PART_SearchResultsListBox") as ListBox;
            if (_searchResults != null)
            {
                _searchResults.SelectionChanged += OnSearchResultsSelectionChanged;
                _searchResults.KeyDown += OnSearchBoxKeyDown;
                _searchResults.PreviewMouseDown += OnSearchResultsPreviewMouseDown;

                TrySetupDragSourceForList(_searchResults, OnSearchResultsDragInitiated);
            }

            HomeButton = GetTemplateChild("PART_HomeButton") as ButtonBase;
            
            _pathControl = GetTemplateChild("PART_PathControl") as ItemsControl;
            if (null != _pathControl)
            {
                _pathControl.PreviewMouseUp += OnPathButtonClick;
            }

            // Rebinds the search list to a search built from the current SearchString, because the
            // list may not have existed when the string was set.
            SearchResultsDataContext = TryGetSymbolSearch(SearchString);

            // Only an application that finds a facet and no current branch picks a starting
            // branch; a later re-application keeps the existing CurrentBranch. The start is the
            // thread's last used branch, or otherwise a LastAccessedBranch over the root.
            if (Facet != null && CurrentBranch == null)
            {
                var root = CurrentRoot;
                SetInitialCurrentBranch(_lastUsedBranch ?? new LastAccessedBranch(root, true), root);
                var newBranch = CurrentBranch;
                TrySelectTreeBranchItem(newBranch, newBranch, true, true, true);
                // The starting branch is expanded only when a root adapter exists.
                ToggleExpanded(newBranch, root != null); // By default, the tree shows the root branch expanded
            }

            _searchBox = GetTemplateChild("PART_SearchFilterTextBox") as Border;

            // Runs after all parts are assigned, so the selection is computed against the new tree
            // and list.
            UpdateSelectedItem();

            Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // On the browser's own unload, both user defined subtree roots are explicitly
            // refreshed when they support it. An absent facet or root turns these calls into
            // no-ops through the null-conditionals.
            if (ReferenceEquals(this, sender))
            {
                var userSymbolsSubtreeRoot = Facet?.UserDefinedSymbolsSubtreeRoot;
                var userCurveSubtreeRoot = Facet?.UserDefinedCurveSubtreeRoot;

                (userSymbolsSubtreeRoot as WithExplicitRefresh)?.ExplicitRefreshSafe();
                (userCurveSubtreeRoot as WithExplicitRefresh)?.ExplicitRefreshSafe();
            }
        }

        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            base.OnContextMenuOpening(e);

            ItemsControl link = VisualTreeUtils.OriginalSourceOrVisualParent<TreeViewItem>(e, this);
            // Opening the menu outside any item falls back to the tree itself, whose data context
            // then decides the checks below.
            if (link == null)
                link = _treeView;

            if (link != null && link.DataContext is SymbolTreeBranch)
            {
                // A folder whose data context is the root adapter (flagged inLimbo here) cannot be
                // copied, cut, deleted or renamed. Entries are set both ways, so a value left on a
                // shared menu by an earlier opening does not persist.
                bool inLimbo = link.DataContext == CurrentRoot;
                var menuItems = link.ContextMenu;

                // Entries are found by their Tag text; a menu without a given tag leaves that
                // action untouched.
                var cp = menuItems.Items.OfType<MenuItem>().FirstOrDefault(x => x.Tag?.ToString() == "COPY");
                if (cp != null)
                    cp.IsEnabled = !inLimbo;

                var cu = menuItems.Items.OfType<MenuItem>().FirstOrDefault(x => x.Tag?.ToString() == "CUT");
                if (cu != null)
                    cu.IsEnabled = !inLimbo;

                var de = menuItems.Items.OfType<MenuItem>().FirstOrDefault(x => x.Tag?.ToString() == "DELETE");
                if (de != null)
                    de.IsEnabled = !inLimbo;

                var re = menuItems.Items.OfType<MenuItem>().FirstOrDefault(x => x.Tag?.ToString() == "RENAME");
                if (re != null)
                    re.IsEnabled = !inLimbo;
            }
        }

        private void OnShowTreeLeavesChanged()
        {
            // Pushes the new ShowTreeLeaves value into the root adapter. If none exists yet,
            // reading CurrentRoot may create one, which copies the current value anyway.
            var rootAdapter = CurrentRoot;
            if (rootAdapter != null)
                rootAdapter.ShowLeaves = this.ShowTreeLeaves;
        }

        private void OnPathMenuItemClick(object sender, RoutedEventArgs e)
        {
            // Clicks from items of the path popup bubble to this menu-level handler. Each item
            // carries its branch as DataContext, and marking the event handled stops further
            // routing.
            var b = VisualTreeUtils.GetDataContext(e.OriginalSource) as SymbolTreeBranch;
            if (b != null)
            {
                e.Handled = true;
                GoTo(b);
            }
        }

        private void OnPathButtonClick(object sender, MouseButtonEventArgs e)
        {
            // Listens on PreviewMouseUp of the whole path control, so the original source may be
            // an element inside a path button. Its inherited DataContext identifies which
            // BranchAndWidth was clicked.
            var button = e.OriginalSource as FrameworkElement;
            if (button != null)
            {
                var target = button.DataContext as BranchAndWidth;
                if (target != null)
                {
                    // An ellipsis entry stands for hidden folders: instead of navigating, it opens
                    // a menu listing the full path of its branch.
                    if (target.IsElipsis)
                    {
                        var fullPath = BranchToListConverter.Get(target.Branch);
                        // With an empty path, the click falls through to GoTo on the entry's own
                        // branch.
                        if (fullPath.IsNonEmpty())
                        {
                            var menu = ContextMenuService.GetContextMenu(button);
                            // The menu is built on the first click and stored on the button, so
                            // later clicks reuse it rather than rebuilding it.
                            if (menu == null)
                            {
                                menu = new ContextMenu();
                                // The counter i tracks how many entries have been added and drives
                                // the indent. Example for a path of three folders: the first gets
                                // no arrow and margin 0, the second an arrow with margin
                                // 8*(1-1)=0, and the third an arrow with margin 8.
                                int i = 0;
                                foreach (var branch in fullPath)
                                {
                                    // If we have more than one folder, lets add a marlett arrow from the start from the 2nd folder down.
                                    if (i > 0 && __marlettFontFamily != null)
                                    {
                                        var p = new StackPanel()
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Margin = new Thickness(8 * (i - 1), 0, 0, 0)
                                        };
                                        p.Children.Add(new TextBlock()
                                        {
                                            Text = "8",
                                            FontFamily = __marlettFontFamily,
                                            FontSize = 12,
                                            VerticalAlignment = VerticalAlignment.Center,
                                        });
                                        p.Children.Add(new TextBlock()
                                        {
                                            Text = branch.Name,
                                            Margin = new Thickness(2, 0, 0, 0),
                                            VerticalAlignment = VerticalAlignment.Center
                                        });

                                        menu.Items.Add(new MenuItem() { DataContext = branch, Header = p });
                                        i++;
                                    }
                                    else
                                    {
                                        // The margin uses i before the post-increment, so the
                                        // first entry sits at 0 and the counter moves to 1 for the
                                        // next entry.
                                        menu.Items.Add(new MenuItem() { DataContext = branch, Header = new TextBlock() { Text = branch.Name, Margin = new Thickness(8 * (i++), 0, 0, 0) } });
                                    }
                                }
                                // One handler on the menu catches Click from every item, so the
                                // items need no handlers of their own.
                                menu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnPathMenuItemClick));
                                ContextMenuService.SetContextMenu(button, menu);
                            }
                            // Placement is set on every opening, including for a reused menu.
                            menu.PlacementTarget = button;
                            menu.Placement = PlacementMode.Bottom;
                            menu.IsOpen = true;

                            var btn = button as Control;
                            if (btn != null)
                            {
                                // Shows the button as toggled while the menu is open. The closed
                                // handler clears the local value and then removes itself, so each
                                // opening adds one handler and leaves none behind.
                                btn.SetValue(Control.BackgroundProperty, Theme.ButtonElement.ToggledBackground.Brush);
                                RoutedEventHandler closedHandler = null;
                                closedHandler = (object popup, RoutedEventArgs args) =>
                                {
                                    btn.ClearValue(Control.BackgroundProperty);
                                    menu.Closed -= closedHandler;
                                };
                                menu.Closed += closedHandler;
                            }
                            
                            // Returning here stops the click from also navigating to the ellipsis
                            // entry's branch.
                            return;
                        }
                    }
                    // Ordinary entries, and ellipsis entries with an empty path, navigate straight
                    // to their branch.
                    GoTo(target.Branch);
                }
            }
        }
    }
}
