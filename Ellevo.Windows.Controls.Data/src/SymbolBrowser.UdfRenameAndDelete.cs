/*
 * Renames and deletes user-defined formulas and folders in the symbol browser, and declares the
 * template part names, handler delegates and routed event argument types the control uses. Each
 * operation first checks its input and gets a UserDefinedSymbolsFacet from DataSource. It then
 * awaits the facet's server call and refreshes the affected tree branch. Failures are reported
 * through MessageDialog and give false. The rename methods show a Synchronizing status while the
 * call runs and then wait for the tree view to rebuild its item containers. Folder deletion goes
 * through ShowDeleteFolderDialogAsync, which asks the user to confirm before calling
 * DeleteFormulaFolderAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Ellevo.Windows.Controls.Data
{
    public partial class SymbolBrowser : Control
    {
        /// <summary>
        /// Element names for the control's template parts, following the WPF PART_ naming
        /// convention; any change here must be matched by the element name in the template.
        /// </summary>
        private static class TemplatePartNames
        {
            public const string SliderViewListBox = "PART_SliderViewListBox";
            public const string TreeViewListBox = "PART_TreeViewListBox";
            public const string FolderResultsBox = "PART_FolderResultsBox";
            public const string SearchResultsListBox = "PART_SearchResultsListBox";
            public const string SettingsPopup = "PART_SettingsPopup";
            public const string NewFormulaButton = "PART_NewFormulaButton";
            public const string NewFolderButton = "PART_NewFolderButton";
            public const string HomeButton = "PART_HomeButton";
            public const string BackButton = "PART_BackButton";
            public const string PathControl = "PART_PathControl";
            public const string FoldersListPopup = "PART_FoldersListPopup";
            public const string ToggleTreeView = "PART_ToggleTreeView";
            public const string CollapseAllButton = "PART_CollapseAllButton";
            public const string ToggleSliderView = "PART_ToggleSliderView";
            public const string SearchFilterTextBox = "PART_SearchFilterTextBox";
            public const string EditButton = "PART_EditButton";
            public const string DeleteButton = "PART_DeleteButton";
            public const string RefreshButton = "PART_RefreshButton";
        }


        /// <summary>
        /// Gives true only when the facet reports success and the refresh has finished. The current
        /// name is compared without its namespace, and the new name only after the UDF prefix has
        /// been ensured, so entering the same name with or without the prefix sends nothing.
        /// </summary>
        private async Task<bool> RenameFormulaAsync(
            UserDefinedFormulaSymbolTreeLeaf formula,
            string newName)
        {
            if (formula == null)
            {
                return false;
            }

            var currentFormulaName = FormulaUtilities.StripNamespace(formula.Symbol);
            var newFormulaName = FormulaUtilities.EnsureUdfPrefix(newName);

            if (currentFormulaName == newFormulaName)
            {
                return false;
            }

            // With no facet this returns false without telling the user, unlike
            // ShowDeleteFolderDialogAsync, which shows a message.
            if (DataSource.AsFacet<UserDefinedSymbolsFacet>() is not { } facet)
            {
                return false;
            }

            try
            {
                try
                {
                    // The finally block below resets this to Success whether the call succeeds,
                    // returns false or throws.
                    this.OpeningPathStatusValue = SynchronizationStatus.Synchronizing;

                    // GetValueOrDefault turns a null result into false, so a missing answer counts
                    // as a failed rename. A null Visibility is sent as Private.
                    if (!(await facet.RenameFormula(
                            currentFormulaName,
                            newFormulaName,
                            formula.Visibility ?? UserDefinedFormulaVisibility.Private,
                            formula.Id)).GetValueOrDefault())
                    {
                        return false;
                    }
                }
                finally
                {
                    this.OpeningPathStatusValue = SynchronizationStatus.Success;
                }

                // This runs outside the inner try, after the status is already back to Success. An
                // exception here still reaches the catch below and is shown as a rename failure.
                await RefreshAndWaitForContainersAsync(CurrentBranch);

                return true;
            }
            catch (Exception e)
            {
                MessageDialog.Show(
                    Window.GetWindow(this),
                    "Failed to rename formula \"" + formula.Symbol + "\" to \"" + newFormulaName + "\"." +
                    "\n\nError message:\n" + e.Message,
                    "Rename MarketScript Formula",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }
        }

        // Refreshes the node and waits until the tree view has generated its containers again.
        private async Task RefreshAndWaitForContainersAsync(object? node)
        {
            // The task is completed only from the StatusChanged handler. The method therefore
            // returns only after the generator's status changes to ContainersGenerated at some
            // point after subscription.
            var tcs = new TaskCompletionSource<bool>();

            var generator = _treeView.ItemContainerGenerator;
            EventHandler onStatusChanged = (sender, _) =>
            {
                if (((ItemContainerGenerator)sender).Status == GeneratorStatus.ContainersGenerated)
                {
                    // TrySetResult is used because the status can reach ContainersGenerated more
                    // than once, and a second SetResult would throw.
                    tcs.TrySetResult(true);
                }
            };
            // The handler is subscribed before TryRefresh so that a status change raised during
            // the refresh itself is not missed.
            generator.StatusChanged += onStatusChanged;

            try
            {
                TryRefresh(node);

                await tcs.Task;
            }
            finally
            {
                // The handler is removed even if the refresh throws, so it does not stay attached
                // to the generator.
                generator.StatusChanged -= onStatusChanged;
            }
        }

        /// <summary>
        /// A null folder, a folder with a null or empty OriginalId, or an unchanged name gives
        /// false with no message. Names are compared with ==, so a change only in letter case
        /// counts as a rename.
        /// </summary>
        private async Task<bool> RenameFolderAsync(SymbolTreeBranch folder, string newName)
        {
            if (folder is null or { OriginalId: null or { Length: 0 } }
                || folder.Name == newName)
            {
                return false;
            }

            // The request is refused only when a sibling under the same parent already has the new
            // name and is a UDF node; a sibling with that name that is not a UDF node does not
            // block it.
            if (folder.Parent.ChildBranches.FirstOrDefault(b => b.Name == newName) is { } newParentFolder
                && IsUdfNode(newParentFolder))
            {
                MessageDialog.Show(
                    Window.GetWindow(this),
                    "The folder '" + newName + "' already exists.",
                    "Rename folder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }

            if (DataSource.AsFacet<UserDefinedSymbolsFacet>() is not { } facet)
            {
                return false;
            }

            try
            {
                // The parent is refreshed afterwards because its child list holds the renamed
                // folder.
                var parentBranch = folder.Parent;

                try
                {
                    this.OpeningPathStatusValue = SynchronizationStatus.Synchronizing;

                    if (!(await facet.RenameFolder(Suid.FromString(folder.OriginalId).Value, newName)).GetValueOrDefault())
                    {
                        return false;
                    }
                }
                finally
                {
                    this.OpeningPathStatusValue = SynchronizationStatus.Success;
                }

                await RefreshAndWaitForContainersAsync(parentBranch);

                return true;
            }
            catch (Exception e)
            {
                MessageDialog.Show(
                    Window.GetWindow(this),
                    "Failed to rename folder \"" + folder.Name + "\" to \"" + newName + "\"." +
                    "\n\nError message:\n" + e.Message,
                    "Rename MarketScript Folder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }
        }

        /// <summary>
        /// The caller must make sure OriginalId holds a valid id, because this method does not
        /// check it. Cancellation gives false silently, a SynchronizationStatusErrorException shows
        /// its message, and any other exception reaches the caller.
        /// </summary>
        private async Task<bool> DeleteFormulaFolderAsync(
            UserDefinedSymbolsFacet facet,
            SymbolTreeBranch folder,
            bool deleteAll = false)
        {
            try
            {
                // The messenger is disposed when the try block exits, after its result has been
                // awaited.
                using var messenger = facet.DeleteFolder(Suid.FromString(folder.OriginalId).Value, deleteAll);

                {
                    if (!(await messenger).GetValueOrDefault())
                    {
                        return false;
                    }
                }

                // The branch is refreshed only when the parent supports explicit refresh. Awaiting
                // the parent then waits for that refresh; otherwise true is returned with no
                // refresh here.
                if (folder.Parent is WithExplicitRefresh explicitRefreshParent)
                {
                    explicitRefreshParent.ExplicitRefreshSafe();
                    RefreshSpecialUdfParentBranch(folder.OriginalId, facet);

                    await folder.Parent;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
            }
            catch (SynchronizationStatusErrorException e)
            {
                // A null exception message is replaced so the dialog always has text to show.
                var extraInfo = e.Message ?? "(details not available)";
                MessageDialog.Show(
                    Window.GetWindow(this),
                    "Failed to delete selected folder:\n\n" + extraInfo,
                    "Delete folder",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return false;
        }

        /// <summary>
        /// Returns the facet's result, with null read as false. Only the facet is checked for null,
        /// so the formula must be non-null.
        /// </summary>
        private async Task<bool> DeleteFormulaAsync(
            UserDefinedSymbolsFacet facet,
            UserDefinedFormulaSymbolTreeLeaf formula)
        {
            if (facet == null)
            {
                return false;
            }

            try
            {
                {
                    // The inner block scopes the messenger, so it is disposed right after its
                    // result is awaited and returned.
                    using var messenger = facet.DeleteFormula(
                        FormulaUtilities.StripNamespace(formula.Symbol),
                        formula.Visibility ?? UserDefinedFormulaVisibility.Private,
                        formula.Id);

                    return (await messenger).GetValueOrDefault();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (SynchronizationStatusErrorException e)
            {
                MessageDialog.Show(
                    Window.GetWindow(this),
                    "Failed to delete selected formula with message:" + Environment.NewLine + Environment.NewLine +
                    (e.Message ?? "<n/a>"),
                    this.BrandedProductName + ": Delete Formula...",
                    MessageBoxButton.OK);
            }

            return false;
        }

        /// <summary>
        /// Asks for confirmation, with No as the default button, then deletes the folder with
        /// deleteAll set to false. Unlike the rename methods, this shows a message when the data
        /// source has no UDF facet.
        /// </summary>
        private async Task<bool> ShowDeleteFolderDialogAsync(SymbolTreeBranch folder)
        {
            if (folder is null or { OriginalId: null or { Length: 0 } })
            {
                return false;
            }

            if (DataSource.AsFacetSafe<UserDefinedSymbolsFacet>() is not { } facet)
            {
                MessageDialog.Show(
                    Window.GetWindow(this),
                    "Operations for working with User Defined Formulas are not supported.",
                    "Delete folder",
                    MessageBoxButton.OK);
                return false;
            }

            string message = "Are you sure you wish to permanently delete folder '" + folder.Name + "'?";

            if (MessageBoxResult.Yes != MessageDialog.Show(
                Window.GetWindow(this),
                message,
                "Delete folder",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No))
            {
                return false;
            }

            // The refreshing status token is disposed when this block exits, including by the
            // early return, so it covers both the delete and the branch refreshes.
            using (this.GetRefreshingStatusToken())
            {
                // Gives true only when the delete succeeds and the folder also implements
                // WithParentId. A successful delete of any other folder still falls through to
                // false.
                if (await this.DeleteFormulaFolderAsync(facet, folder, false)
                    && folder is WithParentId childOfBranch)
                {
                    RefreshSpecialParentBranch<SymbolTreeBranch>(
                        childOfBranch,
                        SpecialNodeType.Udf);

                    // This is called again here even though DeleteFormulaFolderAsync already calls
                    // it when the parent supports explicit refresh.
                    RefreshSpecialUdfParentBranch(
                        folder.OriginalId,
                        facet);

                    return true;
                }
            }

            return false;
        }

        public delegate void CancelFiltersHandler(object sender, RoutedEventArgs args);

        public delegate void CancelSearchRequestEventHandler(
            object sender,
            CancelSearchRequestEventArgs args);
    }

    /// <summary>
    /// Routed event arguments whose CancelSymbolSearch flag a handler can set. The routed event
    /// itself is chosen by whoever creates them.
    /// </summary>
    public class CancelSearchRequestEventArgs : RoutedEventArgs
    {
        public CancelSearchRequestEventArgs(RoutedEvent routedEvent, object source)
            : base(routedEvent, source)
        {
        }

        public bool CancelSymbolSearch { get; set; }
    }

    public class ShowRevisionHistoryRequestedEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Always bound to ShowRevisionHistoryRequestedEvent, and the symbol must not be null.
        /// </summary>
        public ShowRevisionHistoryRequestedEventArgs(object source, SymbolTreeLeaf symbol)
            : base(SymbolBrowser.ShowRevisionHistoryRequestedEvent, source)
        {
            ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));
            this.Symbol = symbol;
        }

        /// <summary>
        /// Get-only; it is set once in the constructor.
        /// </summary>
        public SymbolTreeLeaf Symbol { get; }
    }
}
