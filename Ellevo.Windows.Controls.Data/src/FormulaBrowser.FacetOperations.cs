namespace Ellevo.Windows.Controls.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using QuadeRex;
    using Ellevo.Data;
    using Ellevo.Data.TorriRix;
    using Ellevo.Presentation;

    public partial class FormulaBrowser : System.Windows.Controls.Control
    {
        public async Task DeleteTreeItem(object item)
        {
            if (item is UserDefinedFormulaSymbolTreeLeaf leaf)
            {
                await TryDeleteFormula(leaf);
            }
            else if (item is UserDefinedFormulaSymbolTreeBranch branch)
            {
                await TryDeleteFolder(branch);
            }
        }

        private async Task<UserDefinedFormulaSymbolTreeBranch> RefreshMoveFolder(SymbolTreeBranch currentBranch, SymbolTreeBranch dragedParent, Suid? folderId)
        {
            if (folderId == null)
            {
                return null;
            }

            await TryRefresh(currentBranch);
            await TryRefresh(dragedParent);
            var newBranch = currentBranch.ChildBranches
                .OfType<UserDefinedFormulaSymbolTreeBranch>()
                .FirstOrDefault(x => x.Id == folderId);

            TrySelectTreeBranchItem(newBranch, currentBranch, true, true, true);

            return newBranch;
        }

        private async Task<UserDefinedFormulaSymbolTreeBranch> RefreshCopyFolder(SymbolTreeBranch currentBranch, Suid? folderId)
        {
            if (folderId == null)
            {
                return null;
            }

            await TryRefresh(currentBranch);
            var newBranch = currentBranch.ChildBranches
                .OfType<UserDefinedFormulaSymbolTreeBranch>()
                .FirstOrDefault(x => x.Id == folderId);

            TrySelectTreeBranchItem(newBranch, currentBranch, true, true, true);

            return newBranch;
        }

        private async Task<UserDefinedFormulaSymbolTreeLeaf> RefreshMoveFormula(SymbolTreeBranch currentBranch, UserDefinedFormulaSymbolTreeLeaf leaf, string newSymbol)
        {
            if (newSymbol == null)
            {
                return null;
            }

            await TryRefresh(currentBranch);
            await RefreshFormulasParentBranch(leaf);
            var newLeaf = currentBranch.ChildLeaves.OfType<UserDefinedFormulaSymbolTreeLeaf>()
                .FirstOrDefault(x => FormulaUtilities.StripNamespace(x.Symbol) == FormulaUtilities.StripNamespace(newSymbol));

            TrySelectTreeBranchItem(newLeaf, currentBranch, true, true, true);

            return newLeaf;
        }

        private async Task<UserDefinedFormulaSymbolTreeLeaf> RefreshCopyFormula(SymbolTreeBranch currentBranch, string newSymbol)
        {
            if (newSymbol == null)
            {
                return null;
            }

            await TryRefresh(currentBranch);
            var newLeaf = currentBranch.ChildLeaves.OfType<UserDefinedFormulaSymbolTreeLeaf>()
                .FirstOrDefault(x => FormulaUtilities.StripNamespace(x.Symbol) == FormulaUtilities.StripNamespace(newSymbol));

            TrySelectTreeBranchItem(newLeaf, currentBranch, true, true, true);

            return newLeaf;
        }

        private async Task<UserDefinedFormulaSymbolTreeBranch> RefreshDeleteFolder(UserDefinedFormulaSymbolTreeBranch branch)
        {
            if (branch == null)
            {
                return null;
            }

            await TryRefresh(branch.Parent);
            return branch;
        }

        private async Task<UserDefinedFormulaSymbolTreeLeaf> RefreshDeleteFormula(UserDefinedFormulaSymbolTreeLeaf leaf)
        {
            if (leaf == null)
            {
                return null;
            }

            await RefreshFormulasParentBranch(leaf);
            return leaf;
        }

        private async Task<R> HandleFacetOperation<T, R>(string operationDescription, Func<UserDefinedSymbolsFacet, Task<T>> operation, Func<T, Task<R>> onResultSet = null)
        {
            var retValue = default(R);
            var connection = (UserDefinedSymbolsFacet) Facet;

            if (connection == null)
            {
                return retValue;
            }

            try
            {
                RefreshStatusValue = SynchronizationStatus.Synchronizing;
                var result = await operation(connection);

                if (!Window.GetWindow(this).IsClosedOrClosing())
                {
                    var assignment = onResultSet?.Invoke(result);
                    if (assignment != null)
                    {
                        retValue = await assignment;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return default(R);
            }
            catch (SynchronizationStatusErrorException e)
            {
                var buttons = new List<string> { "OK" };
                var message = $"Failed to {operationDescription} with message: {e.Message ?? "<n/a>"}";

                var window = Window.GetWindow(this);
                if (!window.IsClosedOrClosing())
                {
                    MessageDialog.Show(window, "MarketScript Studio", message, buttons, Orientation.Horizontal);
                }
                return default(R);
            }
            finally
            {
                RefreshStatusValue = SynchronizationStatus.Synchronized;
                if (!Window.GetWindow(this).IsClosedOrClosing())
                {
                    if (TreeViewVisibility == Visibility.Visible)
                    {
                        if (_treeView?.IsKeyboardFocusWithin != true)
                        {
                            _treeView?.Focus();
                        }
                    }
                    else if (SearchResultsVisibility == Visibility.Visible)
                    {
                        if (_searchResults?.IsKeyboardFocusWithin != true)
                        {
                            _searchResults?.Focus();
                        }
                    }
                    _nameGenerator.Reset();
                }
            }

            return retValue;
        }

#if FORMULA_BROWSER_5_REPOSITORY // the same jobs over the facet build from FormulaBrowser.xaml.cs, FormulaBrowser.HelpersAndNestedTypes.cs and FormulaBrowser.CreateAndRename.cs
        private async Task<string> HandleRenameFormula(
            UserDefinedSymbolsFacet connection,
            UserDefinedFormulaSymbolTreeLeaf formula,
            string newName)
        {
            var previousSymbol = formula.Symbol;
            formula.Symbol = newName;
            formula.Transfer = ItemTransferState.Update;

            await connection.RepositoryCache.Repository.Upsert(formula);

            formula.Transfer = ItemTransferState.None;
            return previousSymbol;
        }

        private async Task<Suid?> HandleRenameFolder(
            UserDefinedSymbolsFacet connection,
            UserDefinedFormulaSymbolTreeBranch folder,
            string newName)
        {
            folder.Name = newName;
            folder.Transfer = ItemTransferState.Update;

            await connection.RepositoryCache.Repository.Upsert(folder);

            folder.Transfer = ItemTransferState.None;
            return ((WithId) folder).Id;
        }

        private async Task<string> HandleModifyFormula(
            UserDefinedSymbolsFacet connection,
            UserDefinedFormulaSymbolTreeLeaf formula,
            Suid? parentId = null,
            bool isDirectRootChild = false)
        {
            var previousSymbol = formula.Symbol;
            if (isDirectRootChild)
            {
                var homeBranch = await connection.RepositoryCache.Repository.GetHome();
                parentId = ((WithId) homeBranch).Id.Value;
            }

            if (formula.Transfer != ItemTransferState.Insert)
            {
                formula.Transfer = ItemTransferState.Update;
            }
            formula.ParentId = parentId;

            await connection.RepositoryCache.Repository.Upsert(formula);
            formula.Transfer = ItemTransferState.None;
            return previousSymbol;
        }

        private async Task<string> HandleCreateFormula(
            UserDefinedSymbolsFacet connection,
            UserDefinedFormulaSymbolTreeLeaf formula,
            Suid? parentId)
        {
            if (parentId == null)
            {
                var branch = await connection.RepositoryCache.Repository.GetHome();
                parentId = ((Ellevo.Data.TorriRix.UserDefinedFormulaSymbolTreeBranch)branch).Id;
            }

            formula.ParentId = parentId.Value;
            formula.Transfer = ItemTransferState.Insert;

            await connection.RepositoryCache.Repository.Upsert(formula);
            formula.Transfer = ItemTransferState.None;

            return formula.ParentId.ToString();
        }

        private async Task<Suid?> TryCreateFolder(UserDefinedSymbolsFacet connection, string folderName, string description, UserDefinedFormulaSymbolTreeBranch parent, UserDefinedFormulaVisibility? visibility)
        {
            if (parent == null)
            {
                var branch = await connection.RepositoryCache.Repository.GetHome();
                parent = branch as UserDefinedFormulaSymbolTreeBranch;
            }

            var isDirectRootChild = ((WithId) parent).Id == connection.TreeCache.MyFormulas().Home.StoredInstanceId;
            Suid? newFolderId;

            if (isDirectRootChild && visibility != UserDefinedFormulaVisibility.All)
            {
                newFolderId = null;
            }
            else
            {
                var newFolder = new Ellevo.Data.TorriRix.UserDefinedFormulaSymbolTreeBranch(
                    null,
                    folderName,
                    description)
                {
                    Transfer = ItemTransferState.Insert,
                    ParentId = ((WithId) parent).Id
                };


                await connection.RepositoryCache.Repository.Upsert(newFolder);
                parent.ChildBranches.Add(newFolder);
                newFolderId = newFolder.Id;
            }

            return newFolderId;
        }
#endif

#if FORMULA_BROWSER_5_COPIES // HandleCopyFolder and TryCopyFormula build from FormulaBrowser.HelpersAndNestedTypes.cs
        private async Task<string> TryCopyFormula(
            UserDefinedSymbolsFacet connection, 
            UserDefinedFormulaSymbolTreeLeaf formula, 
            Suid? parentId, 
            UserDefinedFormulaVisibility? visibility)
        {
            var uniqueSymbol = await _nameGenerator.FindUniqueFormulaName(Facet, formula.Symbol, visibility);

            if (string.IsNullOrEmpty(uniqueSymbol))
            {
                return null;
            }

            var formulaCopy = new Ellevo.Data.TorriRix.UserDefinedFormulaLeaf(formula)
            {
                Symbol = uniqueSymbol,
                Visibility = visibility
            };

            var result = await HandleCreateFormula(connection, formulaCopy, parentId);
            return result;
        }
#endif

        private async Task<string> TryMoveFormula(
            UserDefinedSymbolsFacet connection,
            UserDefinedFormulaSymbolTreeLeaf formula,
            Suid? parentId,
            UserDefinedFormulaVisibility? visibility)
        {
            var result = await DoModifyFormula(connection, formula, parentId, visibility == UserDefinedFormulaVisibility.All);
            return result;
        }

#if FORMULA_BROWSER_5_REPOSITORY // the same jobs over the facet build from FormulaBrowser.xaml.cs, FormulaBrowser.HelpersAndNestedTypes.cs and FormulaBrowser.CreateAndRename.cs
        private async Task<UserDefinedFormulaSymbolTreeLeaf> HandleDeleteFormula(
            UserDefinedSymbolsFacet connection,
            UserDefinedFormulaSymbolTreeLeaf formula)
        {
            formula.Transfer = ItemTransferState.Delete;
            await connection.RepositoryCache.Repository.Upsert(formula);
            formula.Transfer = ItemTransferState.None;

            return formula;
        }
#endif

        private async Task<UserDefinedFormulaSymbolTreeLeaf> TryDeleteFormula(UserDefinedFormulaSymbolTreeLeaf formula)
        {
            var window = Window.GetWindow(this);
            if (window.IsClosedOrClosing())
            {
                return null;
            }

            var buttons = new List<string> { "YES", "NO" };
            var message = $@"Are you sure you wish to permanently delete formula ""{FormulaUtilities.StripNamespace(formula.Symbol)}""?";
            var result = MessageDialog.Show(window, "Delete Formula", message, buttons, Orientation.Horizontal);

            if (result == 0)
            {
                var returnValue = await HandleFacetOperation(
                    "delete formula",
                    facet => TryDeleteFormula(facet, formula),
                    res => RefreshDeleteFormula(res));

                if (returnValue != null)
                {
                    OnFormulaChanged(formula, null);
                }

                return returnValue;
            }

            return null;
        }

#if FORMULA_BROWSER_5_REPOSITORY // the same jobs over the facet build from FormulaBrowser.xaml.cs, FormulaBrowser.HelpersAndNestedTypes.cs and FormulaBrowser.CreateAndRename.cs
        private async Task<UserDefinedFormulaSymbolTreeBranch> HandleDeleteFolder(
            UserDefinedSymbolsFacet connection,
            UserDefinedFormulaSymbolTreeBranch folder)
        {
            folder.Transfer = ItemTransferState.Delete;
            await connection.RepositoryCache.Repository.Upsert(folder);
            folder.Transfer = ItemTransferState.None;

            return folder;
        }
#endif

        private async Task<UserDefinedFormulaSymbolTreeBranch> TryDeleteFolder(UserDefinedFormulaSymbolTreeBranch folder)
        {
            if (!((WithId)folder).Id.HasValue)
            {
                return null;
            }

            var window = Window.GetWindow(this);
            if (window.IsClosedOrClosing())
            {
                return null;
            }

            var buttons = new List<string> { "YES", "NO" };
            var message = $@"Are you sure you wish to permanently delete folder ""{folder.Name}""?";
            var result = MessageDialog.Show(window, "Delete Folder", message, buttons, Orientation.Horizontal);

            if (result == 0)
            {
                var returnValue = await HandleFacetOperation(
                    "delete folder",
                    facet => TryDeleteFolder(facet, folder),
                    res => RefreshDeleteFolder(res));

                return returnValue;
            }

            return null;
        }

#if FORMULA_BROWSER_5_COPIES // HandleCopyFolder and TryCopyFormula build from FormulaBrowser.HelpersAndNestedTypes.cs
        private async Task<Suid?> HandleCopyFolder(
            UserDefinedSymbolsFacet connection,
            UserDefinedFormulaSymbolTreeBranch branch,
            string branchNewName, 
            Suid? parentId,
            UserDefinedFormulaVisibility? visibility)
        {
            var parentFolder = parentId != null
                ? (await connection.RepositoryCache.Repository.GetFormulaFolderById(parentId.Value)) as UserDefinedFormulaSymbolTreeBranch
                : null;
            var folder = await TryCreateFolder(connection, branchNewName, string.Empty, parent: parentFolder, visibility: visibility);
            if (folder == null)
            {
                return null;
            }

            var branchFormulas = branch.ChildLeaves.OfType<UserDefinedFormulaSymbolTreeLeaf>();
            var branchFolders = branch.ChildBranches.OfType<UserDefinedFormulaSymbolTreeBranch>();

            foreach (var formula in branchFormulas)
            {
                await TryCopyFormula(connection, formula, folder.Value, visibility);
            }

            var newFolder = (await connection.RepositoryCache.Repository.GetFormulaFolderById(folder.Value)) as UserDefinedFormulaSymbolTreeBranch;
            foreach (var childFolder in branchFolders)
            {
                await TryCopyFolder(connection, childFolder, newFolder, visibility);
            }

            return folder;
        }
#endif

        private async Task<Suid?> TryCopyFolder(
            UserDefinedSymbolsFacet connection,
            UserDefinedFormulaSymbolTreeBranch branch,
            UserDefinedFormulaSymbolTreeBranch parentBranch,
            UserDefinedFormulaVisibility? visibility)
        {
            var matchingBranch = parentBranch.ChildBranches.FirstOrDefault(x => x.Name == branch.Name) as UserDefinedFormulaSymbolTreeBranch;

            if (matchingBranch != null)
            {
                var uniqueName = await UdfNodeNameGenerator.FindUniqueFolderName(parentBranch, branch.Name);

                if (string.IsNullOrEmpty(uniqueName))
                {
                    return null;
                }

                var window = Window.GetWindow(this);
                if (window.IsClosedOrClosing())
                {
                    return null;
                }

                var buttons = new List<string> { @"Merge folder", $@"Rename to ""{uniqueName}""" };
                var message = $@"This destination already contains a folder named ""{branch.Name}"".";
                var result = MessageDialog.Show(window, "Copy Folder", message, buttons, Orientation.Vertical);

                if (result == 0)
                {
                    var formulas = branch.ChildLeaves.OfType<UserDefinedFormulaSymbolTreeLeaf>();
                    var folders = branch.ChildBranches.OfType<UserDefinedFormulaSymbolTreeBranch>();
                    await HandleMergeFolder(connection, matchingBranch, visibility, formulas, folders);
                    return matchingBranch.Id;
                }
                else if (result == 1)
                {
                    return await HandleCopyFolder(connection, branch, uniqueName, parentBranch.Id, visibility);
                }

                return null;
            }
            else
            {
                var returnValue = await HandleCopyFolder(connection, branch, branch.Name, parentBranch.Id, visibility);
                return returnValue;
            }   
        }

        private async Task<UserDefinedFormulaSymbolTreeBranch> HandleMergeFolder(
            UserDefinedSymbolsFacet connection, 
            UserDefinedFormulaSymbolTreeBranch parentBranch, 
            UserDefinedFormulaVisibility? visibility,
            IEnumerable<UserDefinedFormulaSymbolTreeLeaf> leaves,
            IEnumerable<UserDefinedFormulaSymbolTreeBranch> branches)
        {
            foreach (var formula in leaves)
            {
                await TryCopyFormula(connection, formula, parentBranch.Id, visibility);
            }

            foreach (var childFolder in branches)
            {
                await TryCopyFolder(connection, childFolder, parentBranch, visibility);
            }

            return parentBranch;
        }

#if FORMULA_BROWSER_5_REPOSITORY // the same jobs over the facet build from FormulaBrowser.xaml.cs, FormulaBrowser.HelpersAndNestedTypes.cs and FormulaBrowser.CreateAndRename.cs
        private async Task<Suid?> HandleMoveFolder(
            UserDefinedSymbolsFacet connection,
            UserDefinedFormulaSymbolTreeBranch branch,
            string branchNewName,
            Suid? parentId,
            UserDefinedFormulaVisibility? visibility)
        {
            var connectionType = connection;
            var previousParentId = ((WithId) branch).StoredInstanceId.Value;
            var newParentId = parentId != null 
                ? parentId.Value
                : (await connectionType.RepositoryCache.Repository.GetHome()).Id.Value;

            var parentFolder = await connection.RepositoryCache.Repository.GetFormulaFolderById(newParentId);
            ((WithId) branch).StoredInstanceId = null;
            branch.Name = branchNewName;
            branch.Transfer = ItemTransferState.Insert;
            branch.ParentId = newParentId;

            parentFolder.ChildBranches.Add(branch);

            await (branch.ParentId == null
                ? connection.RepositoryCache.Repository.Upsert(branch)
                : connection.RepositoryCache.Repository.Upsert(branch));
            var newFolderId = ((WithId) branch).Id.Value;

            var formulaTransaction = new List<string>();
            formulaTransaction = formulaTransaction
                .Concat(branch.ChildLeaves.OfType<UserDefinedFormulaSymbolTreeLeaf>().Select(x => x.Symbol))
                .Concat(branch.ChildBranches.OfType<UserDefinedFormulaSymbolTreeBranch>().Select(x => x.Name)).ToList();

            foreach (var childSymbol in formulaTransaction)
            {
                await connection.RepositoryCache.Repository.Move(previousParentId, newFolderId, childSymbol, true);
            }

            ((WithId) branch).StoredInstanceId = previousParentId;
            await HandleDeleteFolder(connection, branch);
            return newFolderId;
        }
#endif

        private async Task<Suid?> TryMoveFolder(
            UserDefinedSymbolsFacet connection,
            UserDefinedFormulaSymbolTreeBranch branch,
            UserDefinedFormulaSymbolTreeBranch parentBranch,
            UserDefinedFormulaVisibility? visibility)
        {
            var matchingBranch = parentBranch.ChildBranches.FirstOrDefault(x => x.Name == branch.Name) as UserDefinedFormulaSymbolTreeBranch;

            if (matchingBranch != null)
            {
                var uniqueName = await UdfNodeNameGenerator.FindUniqueFolderName(parentBranch, branch.Name);

                if (string.IsNullOrEmpty(uniqueName))
                {
                    return null;
                }

                var window = Window.GetWindow(this);
                if (window.IsClosedOrClosing())
                {
                    return null;
                }

                var buttons = new List<string> { @"Merge folder", $@"Rename to ""{uniqueName}""" };
                var message = $@"This destination already contains a folder named ""{branch.Name}"".";
                var result = MessageDialog.Show(window, "Move Folder", message, buttons, Orientation.Vertical);

                if (result == 0)
                {
                    var formulas = branch.ChildLeaves.OfType<UserDefinedFormulaSymbolTreeLeaf>();
                    var folders = branch.ChildBranches.OfType<UserDefinedFormulaSymbolTreeBranch>();
                    // move each formula
                    foreach (var formula in formulas)
                    {
                        await TryMoveFormula(connection, formula, matchingBranch.Id, visibility);
                    }

                    // move each child folder, passing the newly merged branch as the folders new merged parent
                    foreach (var childFolder in folders)
                    {
                        await TryMoveFolder(connection, childFolder, matchingBranch, visibility);
                    }

                    // delete the original folder that no longer needs to exist in the tree
                    await TryDeleteFolder(connection, branch);
                    return matchingBranch.Id;
                }
                else if (result == 1)
                {
                    return await DoApplyFolderModification(connection, branch, uniqueName, parentBranch.Id, visibility);
                }

                return null;
            }
            else
            {
                var result = await DoApplyFolderModification(connection, branch, branch.Name, parentBranch.Id, visibility);
                return result;
            }
        }

        private static void OnShowTreeLeavesChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((FormulaBrowser) obj).OnShowTreeLeavesChanged();
        }

        private static void OnSearchStringChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((FormulaBrowser)obj).OnSearchStringChanged(args.OldValue as string, args.NewValue as string);
        }
    }
}
