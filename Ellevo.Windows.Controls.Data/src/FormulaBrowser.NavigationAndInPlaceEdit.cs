/*
 * Handles keyboard navigation, selection and in-place editing of names and descriptions in the
 * formula browser's tree view. A selection request turns an item into a branch id and loads that
 * branch through the facet. It then finds the matching TreeViewItem and selects, scrolls to and
 * focuses it, while tree selection changes feed back into SelectedItem and CurrentBranch. An
 * in-place edit swaps an item's header template for an edit template and attaches key and focus
 * handlers to the TextBox inside it. On Return or loss of focus it runs the change through
 * HandleFacetOperation, then detaches the handlers and restores the header. SymbolEditMode stays
 * set while an editor is open, and the tree's key handler ignores every key during that time.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Presentation;
using Ellevo.Windows.Native;
using static System.FormattableString;
using AsyncOperation =
    System.Func<Ellevo.Data.UserDefinedSymbolsFacet, System.Threading.Tasks.Task<Ellevo.Data.SynchronizationStatus>>;

namespace Ellevo.Windows.Controls.Data
{
    public partial class FormulaBrowser : Control
    {
        /// <summary>
        /// Loads the branch named by branchId through the facet and, once EnsureLoaded reports
        /// success, looks up the container for item inside _treeView. Returns null when no branch
        /// comes back or EnsureLoaded returns false, so callers treat null as "not reachable".
        /// </summary>
        async Task<TreeViewItem> TryGetTreeViewItemAsync(UserDefinedSymbolsFacet facet, Suid? branchId, object item, bool allowExpand, CancellationToken? cancellationToken)
        {
            var branch = await facet.TryGetUdfBranchAsync(branchId, cancellationToken);
            if (branch != null && await Ellevo.Data.SymbolTreeHelpers.EnsureLoaded(branch, cancellationToken))
            {
                return SymbolTreeHelpers.GetTreeViewItem(_treeView, branch, item, allowExpand);
            }
            return null;
        }

        /// <summary>
        /// Chooses which branch to search: an item with its own Id is looked up by that Id,
        /// otherwise an item with a ParentId is looked up by its parent. WithId is tested first, so
        /// an item matching both uses its own Id; any other item yields false and a null id.
        /// </summary>
        static bool TryGetBranchId(object item, out Suid? branchId)
        {
            if (item is WithId withId)
            {
                branchId = withId.Id;
                return true;
            }

            if (item is WithParentId withParentId)
            {
                branchId = withParentId.ParentId;
                return true;
            }
            branchId = null;
            return false;
        }

        /// <summary>
        /// Async selection for an item whose container may not exist until its branch is loaded.
        /// Returns false when the item, tree or facet is missing, when no branch id can be derived,
        /// or when no container is found.
        /// </summary>
        protected internal async Task<bool> TrySelectTreeViewItemAsync(object item, bool scrollIntoView = true, bool focus = true, bool allowExpand = true)
        {
            if (item == null || _treeView == null)
            {
                return false;
            }
            var facet = Facet;
            if (facet == null)
            {
                return false;
            }

            if (TryGetBranchId(item, out var branchId))
            {
                try
                {
                    // Registered marks the load in progress; the finally block sets Succeeded
                    // whether the lookup finds a container, returns null or throws.
                    RefreshStatusValue = SynchronizationStatus.Registered;
                    var treeItem = await TryGetTreeViewItemAsync(facet, branchId, item, allowExpand, null);
                    if (treeItem != null)
                    {
                        return TrySelectTreeViewItem(treeItem, scrollIntoView, focus);
                    }
                }
                finally
                {
                    RefreshStatusValue = SynchronizationStatus.Succeeded;
                }
            }

            return false;
        }

        /// <summary>
        /// Synchronous counterpart that needs the branch at hand and loads nothing, so it only
        /// finds items that GetTreeViewItem can reach right now.
        /// </summary>
        protected internal bool TrySelectTreeBranchItem(object item, SymbolTreeBranch branchItem, bool scrollIntoView = true, bool focus = true, bool allowExpand = true)
        {
            if (item != null && branchItem != null)
            {
                var treeItem = SymbolTreeHelpers.GetTreeViewItem(_treeView, branchItem, item, allowExpand);
                if (treeItem != null)
                {
                    return TrySelectTreeViewItem(treeItem, scrollIntoView, focus);
                }
            }
            return false;
        }

        /// <summary>
        /// A branch is selected by passing it both as the item to find and as the branch to search
        /// in.
        /// </summary>
        protected internal bool TrySelectTreeBranch(SymbolTreeBranch branchItem, bool scrollIntoView = true, bool focus = true, bool allowExpand = true) =>
            TrySelectTreeBranchItem(branchItem, branchItem, scrollIntoView, focus, allowExpand);

        /// <summary>
        /// Selection comes first, then scrolling, then focus; focus is skipped for non-focusable
        /// items. Returns true for any non-null item, even when scrolling or focusing had no
        /// effect.
        /// </summary>
        bool TrySelectTreeViewItem(TreeViewItem treeItem, bool scrollIntoView = true, bool focus = true)
        {
            if (treeItem == null)
            {
                return false;
            }

            treeItem.IsSelected = true;

            if (scrollIntoView)
            {
                treeItem.BringIntoView();
            }

            if (focus && treeItem.Focusable)
            {
                treeItem.Focus();
            }

            return true;
        }

        /// <summary>
        /// Search results win only when the search string has non-whitespace text and the results
        /// list is visible. Otherwise a visible tree supplies SelectedItem, and with neither
        /// visible it is cleared; for example, a search string of spaces falls through to the tree.
        /// </summary>
        void UpdateSelectedItem()
        {
            if (!String.IsNullOrWhiteSpace(SearchString) && _searchResults != null && _searchResults.IsVisible)
            {
                SelectedItem = TryGetSearchResultsSelectedItem();
            }
            else if (_treeView != null && _treeView.IsVisible)
            {
                SelectedItem = TryGetTreeViewSelectedItem();
            }
            else
            {
                SelectedItem = null;
            }
        }

        object TryGetTreeViewSelectedItem()
        {
            return _treeView?.SelectedItem;
        }
        
        object TryGetSearchResultsSelectedItem()
        {
            return _searchResults?.SelectedItem;
        }

        /// <summary>
        /// Moves selection one level up. When the parent control is not a TreeViewItem (a top-level
        /// item, or no parent), the root is selected instead.
        /// </summary>
        void SelectTreeViewItemParent(TreeViewItem treeItem)
        {
            if (GetTreeViewItemParentControl(treeItem) is TreeViewItem parent)
            {
                TrySelectTreeViewItem(parent);
            }
            else
            {
                GoToRoot();
            }
        }

        /// <summary>
        /// Left or Back on an open folder collapses it and keeps it selected, so a second press
        /// moves to the parent. Returns true whenever the tree exists, so the key is consumed even
        /// at the top.
        /// </summary>
        bool TryNavigateBackInTreeView()
        {
            if (_treeView == null)
            {
                return false;
            }
            if (_treeView.SelectedItem is SymbolTreeBranchAdapter folder && folder.IsOpen)
            {
                ToggleExpanded(folder, false);
            }
            else
            {
                SelectTreeViewItemParent(_currentTreeItem);
            }
            return true;
        }

        /// <summary>
        /// On a folder, Right or Return first opens it; on an already open folder it moves
        /// selection to the first child and does nothing when the folder is empty. On a non-folder,
        /// Return asks to add each selected tree item as a leaf, while Right returns false and
        /// leaves the key unhandled.
        /// </summary>
        bool TryDrillDownOrSelectInTreeView(bool select)
        {
            if (_treeView == null)
            {
                return false;
            }
            if (_treeView.SelectedItem is SymbolTreeBranchAdapter branchAdapter)
            {
                if (!branchAdapter.IsOpen)
                {
                    ToggleExpanded(branchAdapter, true);
                }
                else
                {
                    var firstChild = branchAdapter.Children.FirstOrDefault();
                    if (firstChild != null)
                    {
                        TrySelectTreeBranchItem(firstChild, branchAdapter);
                    }
                }
                return true;
            }
            if (select)
            {
                foreach (var treeViewItem in SelectedTreeViewItems)
                {
                    OnAddLeafRequested(treeViewItem);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Opens and selects the branch, but moves focus only when the tree already holds keyboard
        /// focus, so navigating from elsewhere leaves focus where it is.
        /// </summary>
        protected internal void GoTo(SymbolTreeBranch branch)
        {
            if (branch != null)
            {
                SetCurrentBranch(branch, true);
                TrySelectTreeBranch(branch, focus: _treeView != null && _treeView.IsKeyboardFocusWithin);
            }
        }

        /// <summary>
        /// Does nothing when the current branch is the root or has no parent. CurrentBranch is set
        /// to the parent before the selection moves up from _currentTreeItem.
        /// </summary>
        public void GoToParent()
        {
            var currentBranch = CurrentBranch;
            if (currentBranch == CurrentRoot)
            {
                return;
            }

            if (currentBranch?.Parent != null)
            {
                SetCurrentBranch(currentBranch.Parent, true);
                SelectTreeViewItemParent(_currentTreeItem);
            }
        }

        /// <summary>
        /// CurrentBranch is assigned after the selection, so it ends as the root whatever the
        /// selection-change handler set in between.
        /// </summary>
        public void GoToRoot(bool scrollIntoView = true, bool focus = true)
        {
            var branch = CurrentRoot;
            if (branch != null)
            {
                TrySelectTreeBranchItem(branch, branch, scrollIntoView, focus);
                CurrentBranch = branch;
            }
        }

        /// <summary>
        /// Splits a backslash-separated path into segments, for example "A\B" into "A" and "B",
        /// before opening it; null is ignored.
        /// </summary>
        void GoTo(string folderPath)
        {
            if (folderPath != null)
            {
                OpenFolder(folderPath.Split('\\'));
            }
        }

        /// <summary>
        /// Records the newly current branch with its open state only when the branch actually
        /// changes. A branch that is not an adapter is recorded as null.
        /// </summary>
        void OnCurrentBranchChanged(SymbolTreeBranch newBranch, SymbolTreeBranch oldBranch)
        {
            if (newBranch != oldBranch)
            {
                _lastUsedBranch = GetLastUsedBranch(newBranch);
            }
        }

        /// <summary>
        /// For adapter branches, an explicit expanded value sets IsOpen and null toggles it.
        /// CurrentBranch receives the branch only as UserDefinedFormulaSymbolTreeBranch, so any
        /// other branch type sets it to null.
        /// </summary>
        void SetCurrentBranch(SymbolTreeBranch branch, bool? expanded = null)
        {
            if (branch is SymbolTreeBranchAdapter searchBranch)
            {
                if (expanded != null)
                {
                    searchBranch.IsOpen = expanded.Value;
                }
                else
                {
                    searchBranch.IsOpen = !searchBranch.IsOpen;
                }
            }
            CurrentBranch = branch as UserDefinedFormulaSymbolTreeBranch;
        }

        /// <summary>
        /// When a last-used folder is given and differs from the current branch's folder, or the
        /// current branch has no folder, that folder is opened and rootBranch is ignored. Otherwise
        /// CurrentBranch becomes rootBranch, which may be null.
        /// </summary>
        void SetInitialCurrentBranch(LastAccessedBranch? lastUsedBranch, UserDefinedFormulaSymbolTreeBranch rootBranch = null)
        {
            if (lastUsedBranch != null)
            {
                var currentBranchPath = SymbolTreeHelpers.TryGetBranchFolder(CurrentBranch, '\\');
                if (currentBranchPath == null || !SymbolTreeFolder.Equals(lastUsedBranch.Value.Path, currentBranchPath.Value))
                {
                    OpenFolder(lastUsedBranch.Value.Path);
                    return;
                }
            }
            CurrentBranch = rootBranch;
        }

        /// <summary>
        /// Only adapter branches carry an open state to remember; every other branch gives null.
        /// </summary>
        LastAccessedBranch? GetLastUsedBranch(SymbolTreeBranch branch)
        {
            switch (branch)
            {
                case SymbolTreeBranchAdapter source:
                    return new LastAccessedBranch(branch, source.IsOpen);
                default:
                    return null;
            }
        }

        /// <summary>
        /// SelectedItem is refreshed on every change, even handled ones. If the event is unhandled,
        /// CurrentBranch then follows the selection. A selected folder becomes current with its
        /// open state passed back unchanged. A selected leaf makes the folder around
        /// _currentTreeItem current and open, or makes the root current when that item's parent is
        /// the tree itself.
        /// </summary>
        void OnTreeViewSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            UpdateSelectedItem();

            if (!e.Handled && _treeView != null)
            {
                var newValue = e.NewValue;
                if (newValue == null)
                {
                    return;
                }
                switch (newValue)
                {
                    case SymbolTreeBranchAdapter folder:
                        SetCurrentBranch(folder, folder.IsOpen);
                        break;
                    default:
                        var parent = GetTreeViewItemParentControl(_currentTreeItem);
                        if (parent != null && parent != _treeView)
                        {
                            switch (parent.DataContext)
                            {
                                case SymbolTreeBranchAdapter folder:
                                    SetCurrentBranch(folder, true);
                                    break;
                            }
                        }
                        else if (CurrentRoot != null)
                        {
                            SetCurrentBranch(CurrentRoot, true);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Records the cut state and dims the item to half opacity. Passing on as false records no
        /// item and restores full opacity; the same item is returned to allow chaining.
        /// </summary>
        TreeViewItem SetCutMode(TreeViewItem treeItem, bool on = true)
        {
            CutInformation = new CutInformation(on, on ? treeItem : null);
            if (treeItem != null)
            {
                treeItem.Opacity = on ? 0.5 : 1;
                treeItem.UpdateLayout();
            }
            return treeItem;
        }

        /// <summary>
        /// Template application and layout are forced so the edit TextBox exists in the visual tree
        /// before the unbounded-depth search. The template must contain a TextBox, since the result
        /// is used without a null check.
        /// </summary>
        TextBox EnterEditMode(TreeViewItem treeItem, DataTemplate template)
        {
            treeItem.HeaderTemplate = template;

            treeItem.ApplyTemplate();
            treeItem.UpdateLayout();

            var textBox = treeItem.FindVisualChild<TextBox>(Int32.MaxValue);
            // managed select all and focus
            textBox.SelectAll(); // managed select all
            textBox.Focus(); // set focus

            SymbolEditMode = true;

            return textBox;
        }

        /// <summary>
        /// Leaves get the formula-name editor; everything else, including folders, gets the
        /// folder-name editor.
        /// </summary>
        void EnterNameEditMode(TreeViewItem treeItem)
        {
            if (treeItem.DataContext is SymbolTreeLeaf)
            {
                EnterFormulaNameEditMode(treeItem);
            }
            else
            {
                EnterFolderNameEditMode(treeItem);
            }
        }

        void EnterFormulaNameEditMode(TreeViewItem treeItem)
        {
            EnterNameEditMode(
                treeItem,
                "FormulaEditModeDataTemplate",
                EditSymbolTreeFormulaNamePreviewKeyDownAsync,
                EditSymbolTreeFormulaNameLostFocus);
        }

        void EnterFolderNameEditMode(TreeViewItem treeItem)
        {
            EnterNameEditMode(
                treeItem,
                "FolderEditModeItemTemplate",
                EditSymbolTreeFolderNamePreviewKeyDownAsync,
                EditSymbolTreeFolderNameLostFocus);
        }

        /// <summary>
        /// The template is found by resource key. The handlers attached here must be the same
        /// delegates later passed to ResetNameEditMode, or they cannot be removed and will fire
        /// again.
        /// </summary>
        void EnterNameEditMode(TreeViewItem treeItem, string editModeTemplateName, KeyEventHandler previewKeyDownHandler, KeyboardFocusChangedEventHandler lostKeyboardFocusHandler)
        {
            var template = FindResource(editModeTemplateName) as DataTemplate;
            var renameBox = EnterEditMode(treeItem, template);
            renameBox.PreviewKeyDown += previewKeyDownHandler;
            renameBox.LostKeyboardFocus += lostKeyboardFocusHandler;
        }

        /// <summary>
        /// An async void wrapper lets this be an event handler. It passes itself and its lost-focus
        /// partner so the shared logic can detach both.
        /// </summary>
        async void EditSymbolTreeFormulaNamePreviewKeyDownAsync(object sender, KeyEventArgs e)
        {
            await EditSymbolTreeItemNamePreviewKeyDownAsync(
                sender,
                e,
                RenameSymbolTreeFormulaItemAsync,
                EditSymbolTreeFormulaNamePreviewKeyDownAsync,
                EditSymbolTreeFormulaNameLostFocus);
        }

        async void EditSymbolTreeFolderNamePreviewKeyDownAsync(object sender, KeyEventArgs e)
        {
            await EditSymbolTreeItemNamePreviewKeyDownAsync(
                sender,
                e,
                RenameSymbolTreeFolderItemAsync,
                EditSymbolTreeFolderNamePreviewKeyDownAsync,
                EditSymbolTreeFolderNameLostFocus);
        }

        /// <summary>
        /// Reacts only to unhandled Return or Escape, and e.Handled is set before any await because
        /// the event finishes routing when the handler first yields. Return detaches the lost-focus
        /// handler before renaming so focus leaving the box during the await cannot start a second
        /// rename. Escape skips the rename; both keys end by restoring the header and refocusing
        /// the item.
        /// </summary>
        async Task EditSymbolTreeItemNamePreviewKeyDownAsync(
            object sender,
            KeyEventArgs e,
            Func<TextBox, TreeViewItem, Task> renameOperation,
            KeyEventHandler previewKeyDownHandler,
            KeyboardFocusChangedEventHandler lostKeyboardFocusHandler)
        {
            if (e.Handled || e.Key != Key.Return && e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            var renameBox = sender as TextBox;
            var originalSource = e.OriginalSourceOrVisualParent<TreeViewItem>(this);
            if (originalSource != null)
            {
                if (e.Key == Key.Return)
                {
                    if (renameBox != null)
                    {
                        renameBox.LostKeyboardFocus -= lostKeyboardFocusHandler;
                    }

                    await renameOperation(renameBox, originalSource);
                }

                ResetNameEditMode(originalSource, renameBox, previewKeyDownHandler, lostKeyboardFocusHandler);
                originalSource.Focus();
            }
        }

        async void EditSymbolTreeFormulaNameLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            await EditSymbolTreeItemNameLostFocus(
                sender,
                e,
                RenameSymbolTreeFormulaItemAsync,
                EditSymbolTreeFormulaNamePreviewKeyDownAsync,
                EditSymbolTreeFormulaNameLostFocus);
        }

        async void EditSymbolTreeFolderNameLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            await EditSymbolTreeItemNameLostFocus(
                sender,
                e,
                RenameSymbolTreeFolderItemAsync,
                EditSymbolTreeFolderNamePreviewKeyDownAsync,
                EditSymbolTreeFolderNameLostFocus);
        }

        /// <summary>
        /// Loss of focus commits the edit. The handler detaches itself before awaiting the rename
        /// so it runs once, then restores the header without moving focus back.
        /// </summary>
        async Task EditSymbolTreeItemNameLostFocus(
            object sender,
            KeyboardFocusChangedEventArgs e,
            Func<TextBox, TreeViewItem, Task> renameOperation,
            KeyEventHandler previewKeyDownHandler,
            KeyboardFocusChangedEventHandler lostKeyboardFocusHandler)
        {
            var originalSource = e.OriginalSourceOrVisualParent<TreeViewItem>(this);
            if (originalSource != null)
            {
                e.Handled = true; // needed
                var renameBox = sender as TextBox;
                if (renameBox != null)
                {
                    renameBox.LostKeyboardFocus -= lostKeyboardFocusHandler;
                }

                await renameOperation(renameBox, originalSource);
                ResetNameEditMode(originalSource, renameBox, previewKeyDownHandler, lostKeyboardFocusHandler);
            }
        }

        /// <summary>
        /// Clearing the local HeaderTemplate value, rather than assigning another template, lets
        /// the item fall back to its normal header. Resetting SymbolEditMode re-enables the tree's
        /// key handling.
        /// </summary>
        void ResetNameEditMode(
            TreeViewItem treeItem,
            TextBox renameBox,
            KeyEventHandler previewKeyDownHandler,
            KeyboardFocusChangedEventHandler lostKeyboardFocusHandler)
        {
            if (renameBox != null)
            {
                renameBox.PreviewKeyDown -= previewKeyDownHandler;
                renameBox.LostKeyboardFocus -= lostKeyboardFocusHandler;
            }
            treeItem.ClearValue(HeaderedItemsControl.HeaderTemplateProperty);
            SymbolEditMode = false;
        }

        /// <summary>
        /// The typed name gets the UDF prefix, and an unchanged name returns without calling the
        /// facet. When the leaf's parent is not CurrentBranch, the parent is found under
        /// CurrentRoot without loading and used for the refresh. OnFormulaChanged runs only when
        /// the operation yields a new leaf.
        /// </summary>
        async Task RenameSymbolTreeFormulaItemAsync(TextBox renameBox, TreeViewItem treeItem)
        {
            var currentBranch = CurrentBranch;
            var editedLeaf = treeItem.DataContext as UserDefinedFormulaSymbolTreeLeaf;
            if (editedLeaf != null)
            {
                var newFormulaName = FormulaUtilities.EnsureUdfPrefix(renameBox.Text);
                if (String.Equals(newFormulaName, editedLeaf.Symbol))
                {
                    return;
                }

                if (currentBranch.Id != editedLeaf.ParentId)
                {
                    currentBranch = CurrentRoot?.FindChildNoLoad(editedLeaf.ParentId);
                }
                var newLeaf = await HandleFacetOperation("rename formula",
                    facet => DoApplyFormulaModification(facet, editedLeaf, newFormulaName),
                    res => RefreshCopyFormula(currentBranch, res));
                if (newLeaf != null)
                {
                    OnFormulaChanged(editedLeaf, newLeaf);
                }
            }
        }

        /// <summary>
        /// Renames CurrentBranch rather than the item's own data context, and refreshes under that
        /// branch's parent. The box text is read inside the lambda, at the moment the operation
        /// invokes it.
        /// </summary>
        async Task RenameSymbolTreeFolderItemAsync(TextBox renameBox, TreeViewItem treeItem)
        {
            var currentBranch = CurrentBranch;
            await HandleFacetOperation("rename folder",
                facet => DoApplyFolderModification(facet, currentBranch, renameBox.Text),
                res => RefreshCopyFolder(currentBranch.Parent, res));
        }

        /// <summary>
        /// Uses the same edit mechanics as name editing, with the description template and fixed
        /// description handlers.
        /// </summary>
        void EnterDescriptionEditMode(TreeViewItem treeItem)
        {
            var templateName = "FormulaDescriptionEditModeDataTemplate";
            var template = FindResource(templateName) as DataTemplate;
            var renameBox = EnterEditMode(treeItem, template);
            renameBox.PreviewKeyDown += EditSymbolTreeDescriptionPreviewKeyDown;
            renameBox.LostKeyboardFocus += EditSymbolTreeDescriptionLostFocus;
        }

        void ResetDescriptionEditMode(TreeViewItem treeItem, TextBox renameBox)
        {
            if (renameBox != null)
            {
                renameBox.PreviewKeyDown -= EditSymbolTreeDescriptionPreviewKeyDown;
                renameBox.LostKeyboardFocus -= EditSymbolTreeDescriptionLostFocus;
            }
            treeItem.ClearValue(HeaderedItemsControl.HeaderTemplateProperty);
            SymbolEditMode = false;
        }

        /// <summary>
        /// Commits the description when focus leaves the box; EditDescriptionSymbolTreeItem
        /// detaches this handler before it awaits anything.
        /// </summary>
        async void EditSymbolTreeDescriptionLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var originalSource = e.OriginalSourceOrVisualParent<TreeViewItem>(this);
            if (originalSource != null)
            {
                e.Handled = true; // needed
                var renameBox = sender as TextBox;
                await EditDescriptionSymbolTreeItem(renameBox, originalSource);
                ResetDescriptionEditMode(originalSource, renameBox);
            }
        }

        /// <summary>
        /// Return commits and Escape cancels; in both cases e.Handled is set before awaiting, the
        /// header is restored and focus returns to the item.
        /// </summary>
        async void EditSymbolTreeDescriptionPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }
            if (e.Key != Key.Return && e.Key != Key.Escape)
            {
                return;
            }
            e.Handled = true;
            var renameBox = sender as TextBox;
            var originalSource = e.OriginalSourceOrVisualParent<TreeViewItem>(this);
            if (originalSource != null)
            {
                if (e.Key == Key.Return)
                {
                    await EditDescriptionSymbolTreeItem(renameBox, originalSource);
                }
                ResetDescriptionEditMode(originalSource, renameBox);
                originalSource.Focus();
            }
        }

        /// <summary>
        /// The lost-focus handler is detached first, so neither an early return nor a focus change
        /// during the await can commit twice. An unchanged description calls nothing. The change is
        /// sent as a copy of the leaf, and whether that copy sits directly under the subtree root
        /// is computed before the call.
        /// </summary>
        async Task EditDescriptionSymbolTreeItem(TextBox renameBox, TreeViewItem treeItem)
        {
            renameBox.LostKeyboardFocus -= EditSymbolTreeDescriptionLostFocus;
            var currentBranch = CurrentBranch;
            var editedLeaf = treeItem.DataContext as UserDefinedFormulaSymbolTreeLeaf;
            if (editedLeaf != null)
            {
                var newDescription = renameBox.Text;
                if (editedLeaf.Description == newDescription)
                {
                    return;
                }

                var modifiedLeaf = new UserDefinedFormulaLeaf(editedLeaf) { Description = newDescription };
                var isDirectRootChild = IsSubtreeRootDirectChild(modifiedLeaf);
                if (currentBranch.Id != editedLeaf.ParentId)
                {
                    currentBranch = CurrentRoot.FindChildNoLoad(editedLeaf.ParentId);
                }
                var resultLeaf = await HandleFacetOperation("modify formula",
                    facet => DoModifyFormula(facet, modifiedLeaf, null, isDirectRootChild),
                    res => RefreshCopyFormula(currentBranch, res));
                if (resultLeaf != null)
                {
                    OnFormulaChanged(editedLeaf, resultLeaf);
                }
            }
        }

        /// <summary>
        /// Ignores every key while an edit box is open. Ctrl+C, Ctrl+V and Ctrl+X return without
        /// setting e.Handled; Ctrl with any other key falls through to the plain-key switch below.
        /// </summary>
        async void OnTreeViewPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled || SymbolEditMode)
            {
                return;
            }
            
            if (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control))
            {
                switch (e.Key)
                {
                    case Key.C:
                        CopySelectedToClipboard();
                        return;
                    case Key.V:
                        PasteFromClipboard();
                        return;
                    case Key.X:
                        // Cut first copies the selection, then marks and dims the container under
                        // the key event.
                        var originalSource = e.OriginalSourceOrVisualParent<TreeViewItem>(sender);
                        if (originalSource != null)
                        {
                            CopySelectedToClipboard();
                            SetCutMode(originalSource);
                        }
                        return;
                }
            }

            switch (e.Key)
            {
                case Key.Back:
                case Key.Left:
                case Key.BrowserBack:
                    e.Handled = TryNavigateBackInTreeView();
                    break;
                case Key.Return:
                case Key.Right:
                    e.Handled = TryDrillDownOrSelectInTreeView(e.Key == Key.Return);
                    break;
                case Key.F3:
                    e.Handled = true;
                    OnSearchFilterTextChanged(); // force filter update
                    SelectNext();
                    break;
                // e.Handled is set before the await, since the key event has finished routing once
                // the handler yields.
                case Key.Delete:
                    e.Handled = true;
                    await DeleteTreeItem(SelectedItem);
                    break;
                case Key.F2:
                    e.Handled = true;
                    if (_currentTreeItem != null)
                    {
                        EnterNameEditMode(_currentTreeItem);
                    }
                    break;
                // Refreshes a selected branch directly, or the parent branch of a selected formula
                // leaf; any other item is ignored.
                case Key.F5:
                    e.Handled = true;
                    if (_currentTreeItem != null)
                    {
                        if (_currentTreeItem.DataContext is SymbolTreeBranch branch)
                        {
                            await TryRefresh(branch);
                        }
                        else if (_currentTreeItem.DataContext is UserDefinedFormulaSymbolTreeLeaf leaf)
                        {
                            await RefreshFormulasParentBranch(leaf);
                        }
                    }
                    break;
            }
        }
    }
}
