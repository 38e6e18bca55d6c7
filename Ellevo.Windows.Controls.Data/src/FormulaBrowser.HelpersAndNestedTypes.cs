/*
 * Supplies the helper half of the formula browser control: static callbacks that forward
 * dependency-property changes to instance handlers, a selection helper, and async operations that
 * look up, copy and delete user-defined formulas and folders through a UserDefinedSymbolsFacet.
 * Folder copies run depth-first (folder first, then its formulas, then its subfolders), and each
 * copied formula's symbol is registered with the instance's name generator. The nested PathOpener
 * walks a symbol tree one folder name at a time and waits on PropertyChanged whenever a branch is
 * not yet stable. LastAccessedBranch records a folder path with its expansion state, and
 * FolderEntity carries a folder id for XML and IDataObject transfer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Point = System.Windows.Point;
using Ellevo.Theming;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Implement a browser to operate on the user defined formulas
    /// </summary>
    [TemplatePart(Name = "PART_FormulaTreeView", Type = typeof (TreeView))]
    [TemplatePart(Name = "PART_SearchResultsListBox", Type = typeof (ListBox))]
    [TemplatePart(Name = "PART_HomeButton", Type = typeof (ButtonBase))]
    [TemplatePart(Name = "PART_PathControl", Type = typeof (ItemsControl))]
    [TemplatePart(Name = "PART_SearchFilterTextBox", Type = typeof(Border))]
    public partial class FormulaBrowser : Control
    {
        private static void OnSearchFilterTextChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((FormulaBrowser) obj).OnSearchFilterTextChanged();
        }

        /// <summary>
        /// Passes the new and old values on as SymbolTreeBranch, so a value of any other type
        /// reaches the instance handler as null.
        /// </summary>
        private static void OnCurrentBranchChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((FormulaBrowser) obj).OnCurrentBranchChanged(
                args.NewValue as SymbolTreeBranch,
                args.OldValue as SymbolTreeBranch);
        }

        /// <summary>
        /// A ListBox yields every selected item of type T. A TreeView yields its one selected item,
        /// passed through AsEnumerable, and only if that item is a T. A null control or any other
        /// control type yields an empty sequence.
        /// </summary>
        private static IEnumerable<T> GetSelectedItems<T>(ItemsControl control)
        {
            if (control != null)
            {
                if (control is ListBox control1)
                {
                    return control1.SelectedItems.OfType<T>();
                }

                if (control is TreeView control2)
                {
                    if (control2.SelectedItem is T)
                    {
                        return ((T) control2.SelectedItem).AsEnumerable();
                    }
                }
            }

            return EmptyEnumerable<T>.Instance;
        }

        /// <summary>
        /// Records the TreeViewItem that raised the event as the current tree item. If the original
        /// source is not a TreeViewItem, the field is set to null.
        /// </summary>
        private static void OnTreeViewItemSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (sender is FormulaBrowser control)
            {
                TreeViewItem item = e.OriginalSource as TreeViewItem;
                control._currentTreeItem = item;
            }
        }

        private static ItemsControl GetTreeViewItemParentControl(TreeViewItem item)
        {
            return ItemsControl.ItemsControlFromItemContainer(item);
        }

        /// <summary>
        /// Returns null when the entity is null or has an empty expression, and throws only for a
        /// null facet. Matching compares namespace-stripped names and requires the visibility to
        /// match as well, so a same-named formula with a different visibility is skipped.
        /// </summary>
        public static async Task<UserDefinedFormulaSymbolTreeLeaf> GetFormulaFromSymbolEntity(UserDefinedSymbolsFacet facet, SymbolEntity entity)
        {
            if (facet == null)
                throw new ArgumentNullException("facet");

            var expression = entity?.Expression;
            if (string.IsNullOrEmpty(expression))
                return null;

            var visibility = entity.GetFormulaVisibility();
            var symbols = await facet.FindFormulas(FormulaUtilities.StripNamespace(expression), true);
            foreach (var symbol in symbols)
            {
                if (FormulaUtilities.StripNamespace(symbol.Symbol) == FormulaUtilities.StripNamespace(expression)
                    && symbol.Visibility == visibility)
                {
                    // A match that is already a UserDefinedFormulaSymbolTreeLeaf is returned as
                    // is. Any other match is wrapped in a new UserDefinedFormulaLeaf.
                    return (symbol as UserDefinedFormulaSymbolTreeLeaf) ?? new UserDefinedFormulaLeaf(symbol);
                }
            }

            return null;
        }

        /// <summary>
        /// Only the top folder takes branchNewName; its subfolders keep their own names. A null
        /// visibility creates folders as Global. Returns the new folder id, or null when creation
        /// fails, and in that case nothing beneath it is copied.
        /// </summary>
        private async Task<Suid?> HandleCopyFolder(UserDefinedSymbolsFacet connection, UserDefinedFormulaSymbolTreeBranch branch, string branchNewName,
            Suid? parentId, UserDefinedFormulaVisibility? visibility)
        {
            var newFolderId = await connection.CreateFolder(branchNewName, branch.Description, parentId, visibility ?? UserDefinedFormulaVisibility.Global);

            if (newFolderId != null)
            {
                // first copy all of the formulas, then recursively copy the folders
                foreach (var formula in branch.ChildLeaves.OfType<UserDefinedFormulaSymbolTreeLeaf>())
                {
                    await TryCopyFormula(connection, formula, newFolderId, visibility);
                }

                foreach (var childFolder in branch.ChildBranches.OfType<UserDefinedFormulaSymbolTreeBranch>())
                {
                    // Each recursive call passes the just-created folder id as the parent, so the
                    // copy mirrors the source hierarchy level by level.
                    await HandleCopyFolder(connection, childFolder, childFolder.Name, newFolderId, visibility);
                }
            }

            return newFolderId;
        }

        private async Task<string> TryCopyFormula(UserDefinedSymbolsFacet connection, UserDefinedFormulaSymbolTreeLeaf formula, Suid? parentId, UserDefinedFormulaVisibility? visibility)
        {
            // The copy takes the requested visibility when one is given and otherwise keeps the
            // source's. Both a false and a null result count as failure.
            var copiedFormula = await connection.CreateFormula(new UserDefinedFormulaLeaf(formula) { Visibility = visibility ?? formula.Visibility }, parentId, true);
            if (copiedFormula != true)
            {
                return null;
            }

            // register name
            this._nameGenerator.AddName(formula.Symbol);

            return formula.Symbol;
        }

        private async Task<UserDefinedFormulaSymbolTreeBranch> TryDeleteFolder(UserDefinedSymbolsFacet connection, UserDefinedFormulaSymbolTreeBranch folder)
        {
            // Requires folder.Id to have a value. On success it returns the same folder instance
            // so callers can tell what was removed; otherwise it returns null.
            var deleted = await connection.DeleteFolder(folder.Id.Value, true);
            if (deleted != true)
            {
                return null;
            }

            return folder;
        }

        private async Task<UserDefinedFormulaSymbolTreeLeaf> TryDeleteFormula(UserDefinedSymbolsFacet connection, UserDefinedFormulaSymbolTreeLeaf formula)
        {
            // Deletes by namespace-stripped symbol. A missing visibility is treated as Global,
            // matching the default used when copying.
            var deleted = await connection.DeleteFormula(FormulaUtilities.StripNamespace(formula.Symbol),
                formula.Visibility ?? UserDefinedFormulaVisibility.Global, formula.Id);
            if (deleted != true)
            {
                return null;
            }

            return formula;
        }

        // Internal auxiliary class to open and select a path in the user defined symbol tree
        private sealed class PathOpener : IDisposable
        {
            private readonly string[] _segments;
            private int _currentSegmentIndex;
            private SymbolTreeBranch _currentBranch;

            /// <summary>
            /// The walk starts in the constructor. If it completes at once, Result is already true
            /// or false and Finished is never raised, so callers must check Result and rely on
            /// Finished only while Result is null.
            /// </summary>
            public PathOpener(SymbolTreeBranch symbolTreeRoot, IEnumerable<string> segments)
            {
                this._segments          = segments.ToArray();
                _currentSegmentIndex    = 0;
                _currentBranch          = symbolTreeRoot;

                Result = RecurseWhileAvailable();
            }

            /// <summary>
            /// null while waiting for a branch, true when every segment was matched, and false when
            /// a segment has no matching child or a branch ends in error.
            /// </summary>
            public bool? Result { get; private set; }
            public SymbolTreeBranch DeepestReachedBranch => _currentBranch;

            public event FinishedHandler Finished;

            // Until folder is reached or a model is lacking
            private bool? RecurseWhileAvailable()
            {
                // is branch of interest not in a stable state => try to update it, 
                // and wait for completion by registering a property changed handler
                if (!_currentBranch.IsStable())
                {
                    var childBranch = _currentBranch.ChildBranches.FirstOrDefault();
                    var childLeaf   = _currentBranch.ChildLeaves  .FirstOrDefault();

                    // Waits for the branch to change and then resumes from the same segment index;
                    // returning null marks the walk as pending.
                    _currentBranch.PropertyChanged += OnCurrentBranchPropertyChanged;
                    return null;
                }

                // is branch of interest also of interest ?
                while (_currentSegmentIndex < _segments.Length)
                {
                    if (_currentBranch.IsStable())
                    {
                        var folderName = _segments[_currentSegmentIndex];
                        var childBranch = _currentBranch.ChildBranches.FirstOrDefault(branch => string.Equals(branch.Name, folderName, StringComparison.OrdinalIgnoreCase));

                        // was it found?
                        if (childBranch == null)
                            return false;

                        _currentBranch = childBranch;
                        _currentSegmentIndex++;
                    }
                    else
                    {
                        var childBranch = _currentBranch.ChildBranches.FirstOrDefault();
                        var childLeaf   = _currentBranch.ChildLeaves  .FirstOrDefault();

                        _currentBranch.PropertyChanged += OnCurrentBranchPropertyChanged;
                        return null;
                    }
                }

                return true;
            }

            /// <summary>
            /// Ignores null, so a walk that has to wait again stays subscribed. A final result is
            /// stored, reported, and then the opener disposes itself even if a Finished handler
            /// throws.
            /// </summary>
            private void TryFinished(bool? result)
            {
                if (result != null)
                {
                    Result = result;

                    try { Finished?.Invoke(this, result.Value, _currentBranch); }
                    finally { Dispose(); }
                }
            }

            private void OnCurrentBranchPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // has disposed?
                if (_currentSegmentIndex < 0)
                    return;

                // monitor current branch or the child branch the process is descending into?
                if (sender == _currentBranch)
                {
                    // is current branch on track to become available, then stop listening on it
                    if (_currentBranch.IsStableOrError())
                        _currentBranch.PropertyChanged -= OnCurrentBranchPropertyChanged;

                    // is branch stable now and/or of interest? => continue with downwards recursion
                    if (_currentBranch.IsStable())
                        TryFinished(RecurseWhileAvailable());
                    else if (_currentBranch.IsStableOrError())
                        TryFinished(false);
                }
                else
                {
                    (sender as INotifyPropertyChanged)?.SafeRemoveHandler(OnCurrentBranchPropertyChanged);
                }
            }

            /// <summary>
            /// Clears Finished and detaches from the branch being watched, and marks the opener as
            /// disposed through the negative index.
            /// </summary>
            public void Dispose()
            {
                _currentSegmentIndex = -1;
                Finished             = null;

                if (_currentBranch != null)
                {
                    _currentBranch.PropertyChanged -= OnCurrentBranchPropertyChanged;
                    _currentBranch                  = null;
                }
            }

            public delegate void FinishedHandler(PathOpener pathOpener, bool isFolderReached, SymbolTreeBranch deepestReachedBranch);
        }

        private struct LastAccessedBranch
        {
            public readonly SymbolTreeFolder    Path;
            public readonly bool                IsExpanded;

            public IEnumerable<string> Segments => Path.Segments;

            public LastAccessedBranch(SymbolTreeFolder path, bool isExpanded)
            {
                Path        = path;
                IsExpanded  = isExpanded;
            }

            /// <summary>
            /// Builds a backslash-separated folder path under an "MV" root, e.g. a branch whose
            /// path is "X\\Y" becomes the folder "MV\\X\\Y".
            /// </summary>
            public LastAccessedBranch(SymbolTreeBranch branch, bool isExpanded)
            {
                string path     = branch.GetBranchPath('\\');
                Path            = new SymbolTreeFolder($"MV\\{path}");
                IsExpanded      = isExpanded;
            }
        }

        [Serializable]
        private class FolderEntity
        {
            private Suid _folderId;

            protected internal const string FolderIdAttributeName = "FolderId";

            /// <summary>
            /// Requires folderInfo.Id to have a value.
            /// </summary>
            public FolderEntity(UserDefinedFormulaFolderInfo folderInfo)
                : this(folderInfo.Id.Value)
            {
            }

            public FolderEntity(Suid folderId)
            {
                _folderId = folderId;
            }

            public Suid FolderId => _folderId;

            /// <summary>
            /// Writes the id as the FolderId attribute, which XDeserialize reads back.
            /// </summary>
            protected void XSerialize(XElement element)
            {
                element.AddAttribute(FolderIdAttributeName, _folderId);
            }

            public static FolderEntity XDeserialize(XElement element)
            {
                // Reads FolderId and dereferences it with Value, so the element must carry that
                // attribute.
                return new FolderEntity(element.GetAttributeAsSuid(FolderIdAttributeName, false).Value);
            }

            public IDataObject ToDataObject()
            {
                // Uses the FolderEntity type as the data format, so a receiver must ask for that
                // same type to get the entity back.
                return new DataObject(typeof (FolderEntity), this);
            }
        }
    }
}
