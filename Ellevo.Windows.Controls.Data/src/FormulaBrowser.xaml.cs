/*
 * Renames and relocates user-defined formulas and folders in the browser's tree through a
 * UserDefinedSymbolsFacet connection. ModifyFormula finds the formula's parent branch, runs
 * DoModifyFormula through HandleFacetOperation, refreshes the copy in that branch, and raises the
 * change notification on success. One folder path rebuilds a folder under a new parent by creating
 * it, moving its contents and deleting the old folder; the other renames in place, offering a
 * merge or a unique name when a sibling already has that name. Formula renames find a unique name
 * and ask before using an altered one, and every dialog is skipped, with null returned, when the
 * window is closed or closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Presentation;

// ReSharper disable InconsistentNaming

namespace Ellevo.Windows.Controls.Data
{
    public partial class FormulaBrowser
    {
        async Task<string> DoModifyFormula(UserDefinedSymbolsFacet connection, UserDefinedFormulaSymbolTreeLeaf formula,
                                           Suid? parentId, bool isDirectRootChild)
        {
            // An explicit parentId wins; otherwise a direct root child targets null, else the
            // original parent, else the current one. Example: parentId null, isDirectRootChild
            // false, OriginalParentId null, ParentId P gives P.
            var targetParentId = parentId ?? (isDirectRootChild ? null : formula.OriginalParentId ?? formula.ParentId);
            var modifyResult = await connection.ModifyFormula(formula, formula.Id, targetParentId, isDirectRootChild);
            // Only a true result counts as success; false or null yields null.
            return modifyResult == true ? formula.Symbol : null;
        }

        public async Task<UserDefinedFormulaSymbolTreeLeaf> ModifyFormula(UserDefinedFormulaSymbolTreeLeaf leaf)
        {
            var isSubTreeRootChild = IsSubtreeRootDirectChild(leaf);
            // Uses the same parent rule as DoModifyFormula to locate the branch without loading
            // children; if none is found, no modification is attempted and null is returned.
            var parentBranch = CurrentRoot?.FindChildNoLoad(isSubTreeRootChild ? null : leaf.OriginalParentId ?? leaf.ParentId);
            UserDefinedFormulaSymbolTreeLeaf result = null;
            if (parentBranch != null)
            {
                result = await HandleFacetOperation<string, UserDefinedFormulaSymbolTreeLeaf>("modify formula",
                    facet => DoModifyFormula(facet, leaf, null, isSubTreeRootChild),
                    symbol => RefreshCopyFormula(parentBranch, symbol));
            }
            // The change notification is raised only when the facet operation produced a refreshed
            // leaf.
            if (result != null)
                OnFormulaChanged(leaf, result);
            return result;
        }

        async Task<Suid?> DoApplyFolderModification(UserDefinedSymbolsFacet connection, UserDefinedFormulaSymbolTreeBranch branch,
            string branchNewName, Suid? parentId, UserDefinedFormulaVisibility? visibility)
        {
            // Refuses to recreate a folder inside itself.
            if (branch.Id == parentId)
                return null;

            // Visibility falls back to Local when none is given.
            var newId = await connection.CreateFolder(branchNewName, branch.Description, parentId, visibility ?? UserDefinedFormulaVisibility.Local);

            if (newId != null)
            {
                foreach (var formula in branch.ChildLeaves.OfType<UserDefinedFormulaSymbolTreeLeaf>())
                    await TryMoveFormula(connection, formula, newId, visibility);

                // Recurses so each subfolder is recreated under the new folder with its own name
                // and the same visibility, moving its formulas before deleting it.
                foreach (var childFolder in branch.ChildBranches.OfType<UserDefinedFormulaSymbolTreeBranch>())
                    await DoApplyFolderModification(connection, childFolder, childFolder.Name, newId, visibility);

                // The old folder is deleted only after its formulas and subfolders have been
                // moved.
                await TryDeleteFolder(connection, branch);
            }
            return newId;
        }

        async Task<Suid?> DoApplyFolderModification(UserDefinedSymbolsFacet connection, UserDefinedFormulaSymbolTreeBranch folder, string newName)
        {
            // A folder with a null Id is treated as not renameable.
            if (folder.Name == newName || folder.Id == null)
                return null;        // no change at all
            // A conflict exists when a sibling under the same parent already has the requested
            // name.
            var newFolder = folder.Parent.ChildBranches.FirstOrDefault(
                branch => branch.Name == newName
            ) as UserDefinedFormulaSymbolTreeBranch;
            if (newFolder != null)
            {
                var uniqueNameInTargetFolder =
                    await UdfNodeNameGenerator.FindUniqueFolderName(folder.Parent as UserDefinedFormulaSymbolTreeBranch, newName);
                if (string.IsNullOrEmpty(uniqueNameInTargetFolder))
                    return null;
                var window = Window.GetWindow(this);
                if (WindowHelpers.IsClosedOrClosing(window))
                    return null;
                var multiChoice = new List<string>
                {
                    "Merge folder",
                    "Rename to \"" + uniqueNameInTargetFolder + "\"",
                };
                var content = $"This destination already contains a folder named \"{newName}\".";
                var result = MessageDialog.Show(window, "Rename Folder", content, multiChoice, Orientation.Vertical);
                // Choice 0 merges into the existing sibling, choice 1 renames to the unique name,
                // any other result cancels.
                if (result == 0)
                {
                    foreach (var formula in folder.ChildLeaves.OfType<UserDefinedFormulaSymbolTreeLeaf>())
                        await TryMoveFormula(connection, formula, newFolder.Id, newFolder.Visibility);
                    foreach (var childBranch in folder.ChildBranches.OfType<UserDefinedFormulaSymbolTreeBranch>())
                        await TryMoveFolder(connection, childBranch, newFolder, newFolder.Visibility);
                    await TryDeleteFolder(connection, folder);
                    return newFolder.Id;
                }
                else if (result == 1)
                    newName = uniqueNameInTargetFolder;
                else
                    return null;
            }
            // Reached when there was no conflict or the unique name was chosen; Id is non-null
            // because of the check at the top.
            var operationResult = await connection.RenameFolder(folder.Id.Value, newName);
            if (operationResult == true)
                return folder.Id;
            return null;
        }

        async Task<string> DoApplyFormulaModification(UserDefinedSymbolsFacet connection, UserDefinedFormulaSymbolTreeLeaf formula, string newName)
        {
            newName = FormulaUtilities.EnsureUdfPrefix(newName);
            // Compares against the symbol's parsed name, or the raw symbol when it does not parse.
            var unprefixedName = UserDefinedFormulaName.TryParse(formula.Symbol)?.SymbolName ?? formula.Symbol;
            if (unprefixedName == newName)
                return null;        // no change at all

            var uniqueNameInTargetFolder =
                await _nameGenerator.FindUniqueFormulaName(Facet, newName, formula.Visibility);
            if (string.IsNullOrEmpty(uniqueNameInTargetFolder))
                return null;

            var window = Window.GetWindow(this);
            if (WindowHelpers.IsClosedOrClosing(window))
                return null;
            // The user is asked only when the generator had to change the name; "YES" is index 0.
            if (newName != uniqueNameInTargetFolder)
            {
                var multiChoice = new List<string> { "YES", "NO" };
                var msg = $"There is already formula with name \"{newName}\". Do you want to rename to \"{uniqueNameInTargetFolder}\"?";
                var result = MessageDialog.Show(window, "Rename Formula", msg, multiChoice, Orientation.Horizontal);
                if (result != 0)
                    return null;
            }

            // The old name is passed unprefixed, and visibility defaults to Local when unset.
            var ioresult = await connection.RenameFormula(unprefixedName, uniqueNameInTargetFolder, formula.Visibility ?? UserDefinedFormulaVisibility.Local, formula.Id);
            return ioresult == true ? uniqueNameInTargetFolder : null;
        }
    }
}
