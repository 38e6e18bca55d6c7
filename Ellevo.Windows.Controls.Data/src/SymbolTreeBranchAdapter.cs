/*
 * Wraps a user-defined formula symbol tree branch for a tree view. Most members pass straight
 * through to the wrapped branch, and the adapter adds view state (open flag, leaf visibility) and
 * a cache of child adapters. It listens to the wrapped branch's PropertyChanged, marks the child
 * cache dirty when ChildBranches changes, raises Children for any child change and forwards every
 * event. Child adapters are rebuilt lazily by name on the next read of ChildBranches, so existing
 * ones keep their state. Refresh and ExplicitRefresh force a Synchronizing status that lasts until
 * the wrapped branch reports a Status change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public class SymbolTreeBranchAdapter : UserDefinedFormulaSymbolTreeBranch, WithTableSupported,
        IEquatable<SymbolTreeBranchAdapter>, IRefreshable, WithExplicitRefresh
    {
        /// <summary>
        /// Child adapters keyed by branch name; the SortedList keeps them in the default string
        /// order of their names and holds each name once.
        /// </summary>
        private readonly SortedList<string, SymbolTreeBranchAdapter> _childBranches;
        private readonly UserDefinedFormulaSymbolTreeBranch _branch;

        private SymbolTreeBranchAdapter _parentBranch;
        private bool _isOpen;
        private bool _showLeaves;
        private bool _branchesDirty;
        private SynchronizationStatus? _forceStatus; // Hack, to support setting Status after explicitly requesting a refresh by calling ExplicitRefresh() on this instance.

        public SymbolTreeBranchAdapter(UserDefinedFormulaSymbolTreeBranch branch, SymbolTreeBranchAdapter parentBranch)
        {
            _branch = branch;
            _branch.PropertyChanged += OnBranchPropertyChanged;
            _parentBranch = parentBranch;
            // Starting dirty makes the first read of ChildBranches build the child cache.
            _branchesDirty = true;
            _childBranches = new SortedList<string, SymbolTreeBranchAdapter>();
        }

        private void OnBranchPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A ChildBranches change invalidates the adapter cache, while a ChildLeaves change
            // needs no rebuild because leaves are read straight from the wrapped branch; both
            // change what Children yields.
            if (e.MatchesWithAny(nameof(ChildBranches), nameof(ChildLeaves)))
            {
                if (e.MatchesWith(nameof(ChildBranches)))
                    _branchesDirty = true;
                FirePropertyChanged(nameof(Children));
            }
            if (e.MatchesWith(nameof(Status)))
            {
                // The wrapped branch now reports its own status, so the override set by Refresh or
                // ExplicitRefresh is dropped, and IsSynchronizing is raised because it derives
                // from Status.
                _forceStatus = null;
                FirePropertyChanged(nameof(IsSynchronizing));
            }
            // Forward the event
            FirePropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Reconciles the cache with the wrapped branch's current children by name. Example: with A
        /// and B cached and the wrapped children named B and C, A is removed, an adapter for C is
        /// added, and B keeps its existing adapter along with its IsOpen state.
        /// </summary>
        private void CheckChildBranchesChanges()
        {
            IEnumerable<SymbolTreeBranch> newChildBranches = _branch.ChildBranches;
            IEnumerable<string> branchNames = newChildBranches.Select(x => x.Name)
                .Distinct(); // Duplicate branch names are not supported
            // ToList materializes the names before any removal, since the deferred Except would
            // otherwise enumerate the SortedList keys while the loop changes them.
            var oldBranches = _childBranches.Keys.Except(branchNames).ToList();
            foreach (string branch in oldBranches)
            {
                _childBranches.Remove(branch);
            }

            var newBranches = branchNames.Except(_childBranches.Keys).ToList();
            foreach (string branchName in newBranches)
            {
                // Where names repeat, only the first branch with that name is used, and a child
                // that is not a UserDefinedFormulaSymbolTreeBranch gets no adapter and so does not
                // appear in ChildBranches.
                if (newChildBranches.FirstOrDefault(x => x.Name == branchName) is UserDefinedFormulaSymbolTreeBranch branch)
                {
                    AddBranch(branch);
                }
            }
            _branchesDirty = false;
        }

        private void AddBranch(UserDefinedFormulaSymbolTreeBranch branch)
        {
            // New children take the current ShowLeaves, so the whole subtree stays consistent.
            SymbolTreeBranchAdapter branchAdapter = new SymbolTreeBranchAdapter(branch, this)
                {ShowLeaves = this.ShowLeaves};
            _childBranches.Add(branch.Name, branchAdapter);
        }


        /// <summary>
        /// Branches come first, then leaves only when ShowLeaves is set; enumerating this can
        /// rebuild the child cache through ChildBranches.
        /// </summary>
        public IEnumerable<object> Children
        {
            get
            {
                foreach (var childBranch in ChildBranches)
                    yield return childBranch;

                if (ShowLeaves)
                    foreach (var childLeaf in ChildLeaves)
                        yield return childLeaf;
            }
        }

        public bool ShowLeaves // Whether to show the leaf symbols in addition to folders (child symbol trees).
        {
            get { return _showLeaves; }
            set
            {
                if (_showLeaves != value)
                {
                    _showLeaves = value;
                    FirePropertyChanged(nameof(Children));
                    // Only adapters already cached are updated here; adapters created later get
                    // the value in AddBranch.
                    foreach (var child in _childBranches.Values)
                        child.ShowLeaves = value;
                }
            }
        }

        public bool IsOpen // Used by a grid/tree view control to keep track of open state.
        {
            get { return _isOpen; }
            set
            {
                if (_isOpen != value)
                {
                    _isOpen = value;
                    FirePropertyChanged(nameof(IsOpen));
                }
            }
        }

        public IEnumerable<SymbolTreeBranchAdapter> TreeSource
        {
            get { return this.AsEnumerable(); }
        }

        public bool CanCreateFormula
        {
            get { return true; }
        }

        public bool CanCreateFolder
        {
            get { return true; }
        }

        #region SymbolTreeBranch Implementation

        public SymbolTreeBranch Parent
        {
            get { return _parentBranch; }
        }

        public IEnumerable<SymbolTreeBranch> ChildBranches
        {
            get
            {
                if (_branchesDirty)
                    CheckChildBranchesChanges();
                // OrderByDescending on a bool puts public UDF folders first; the LINQ sort is
                // stable, so names keep their sorted order within each group.
                return _childBranches.Values.OrderByDescending(x => x.IsPublicUdfFolder);
            }
        }

        public IEnumerable<SymbolTreeLeaf> ChildLeaves
        {
            get { return _branch.ChildLeaves; }
        }

        public DisposableLiveList<SymbolTreeLeaf> GetChildLeavesRecursive(int? depthLimit, int? countLimit)
        {
            return _branch.GetChildLeavesRecursive(depthLimit, countLimit);
        }

        public string Name
        {
            get { return _branch.Name; }
        }

        public string Namespace
        {
            get { return _branch.Namespace; }
        }

        public bool IsLoaded
        {
            get { return _branch.IsLoaded; }
        }

        public bool IsUserPermissioned
        {
            get { return _branch.IsUserPermissioned; }
        }

        #endregion

        #region WithTableSupported impl

        public bool TableSupported
        {
            get { return _branch.TableSupported; }
        }

        #endregion

        #region WithUdfProperties impl

        /// <summary>
        /// The pattern test is false when Visibility is null, and the same holds for
        /// IsCompanyUdfFolder.
        /// </summary>
        public bool IsPublicUdfFolder => _branch.Visibility is UserDefinedFormulaVisibility.PublicFolder;

        public bool IsCompanyUdfFolder => _branch.Visibility is UserDefinedFormulaVisibility.CompanyFolder;

        #endregion

        public bool IsSynchronizing
        {
            get { return Status == SynchronizationStatus.Synchronizing; }
        }

        public SynchronizationStatus Status
        {
            // A forced status, when set, takes precedence over the wrapped branch's status.
            get => _forceStatus ?? _branch.Status;
        }

        public string ErrorMessage
        {
            get { return _branch.ErrorMessage; }
        }

        #region INotifyPropertyChanged Impl

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region IEquatable<> Impl

        /// <summary>
        /// Equality and the hash code both come from the wrapped branch, so two adapters over equal
        /// branches match in sets and dictionaries.
        /// </summary>
        public bool Equals(SymbolTreeBranchAdapter other)
        {
            return _branch.Equals(other._branch);
        }

        public override bool Equals(object obj)
        {
            return obj is SymbolTreeBranchAdapter manager && Equals(manager);
        }

        public override int GetHashCode()
        {
            return _branch.GetHashCode();
        }

        #endregion

        #region WithId impl

        public Suid? Id
        {
            get { return _branch.Id; }
        }

        #endregion

        #region WithParentId Impl

        public Suid? ParentId
        {
            get { return _branch.ParentId; }
        }

        #endregion

        #region WithOriginalId impl

        public string OriginalId
        {
            get { return _branch.OriginalId; }
        }

        #endregion

        #region WithDescription impl

        public string Description
        {
            get { return _branch.Description; }
        }

        #endregion

        #region WithUdfProperties impl

        public UserDefinedFormulaVisibility? Visibility
        {
            get { return _branch.Visibility; }
        }

        #endregion

        #region INodesable impl

        public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => _branch.NodeAttributes;

        #endregion

        #region SymbolTreeBranchInfo impl

        public HashSet<string> Exchanges
        {
            get { return _branch.Exchanges; }
        }

        public HashSet<string> SecurityTypes
        {
            get { return _branch.SecurityTypes; }
        }

        public HashSet<string> DataProviders
        {
            get { return _branch.DataProviders; }
        }

        #endregion

        #region CopyrightItem impl

        public string Copyright
        {
            get { return _branch.Copyright; }
        }

        #endregion
      
        #region IRefreshable impl
        
        // Implemented to force the status to "Synchronizing" right away, since its current state can be lazily evaluated.       
        public void Refresh()
        {
            // No new refresh starts while one is in progress, forced or real, and nothing happens
            // when the wrapped branch is not IRefreshable.
            if (Status != SynchronizationStatus.Synchronizing)
            {
                if (_branch is IRefreshable refreshable)
                {
                    refreshable.Refresh();
                    // The override is set after the call, so a Status event raised during the call
                    // does not clear it; it lasts until the wrapped branch's next Status change.
                    _forceStatus = SynchronizationStatus.Synchronizing;
                    FirePropertyChanged(nameof(Status));
                    FirePropertyChanged(nameof(IsSynchronizing));
                }
            }
        }

        #endregion

        #region WithExplicitRefresh
        
        // Implemented to force the status to "Synchronizing" right away, since its current state can be lazily evaluated.
        public void ExplicitRefresh()
        {
            // Follows the same steps as Refresh, but only when the wrapped branch implements
            // WithExplicitRefresh.
            if (Status != SynchronizationStatus.Synchronizing)
            {
                if (_branch is WithExplicitRefresh explicitRefresh)
                {
                    explicitRefresh.ExplicitRefresh();
                    _forceStatus = SynchronizationStatus.Synchronizing;
                    FirePropertyChanged(nameof(Status));
                    FirePropertyChanged(nameof(IsSynchronizing));
                }
            }
        }

        #endregion
        
        
        private void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        #region Export/Import helpers

        /// <summary>
        /// Any exception from serialization, cancellation included, becomes a null result, so
        /// callers must treat null as a failed export.
        /// </summary>
        public async Task<XElement?> GetAsXML(CancellationToken cancellationToken)
        {
            try
            {
                var xml = await UserDefinedFormulaSerialization.ToXml(_branch, cancellationToken);
                return xml;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public UserDefinedFormulaSerialization.BranchXmlExportWorker MakeBranchXmlExportWorker()
        {
            return new UserDefinedFormulaSerialization.BranchXmlExportWorker(_branch, "");
        }

        #endregion

        /// <summary>
        /// Searches only adapters already cached and never reads ChildBranches, so nothing is
        /// loaded or rebuilt, even when the cache is marked dirty. A null branchId matches this
        /// adapter when its own Id is null.
        /// </summary>
        public SymbolTreeBranchAdapter? FindChildNoLoad(Suid? branchId)
        {
            if (branchId == this.Id)
                return this;
            
            if (this._childBranches.IsEmpty())
                return null;

            // While IsStable() is false for the wrapped branch, the cached children are not
            // searched and the result is null.
            if (!_branch.IsStable())
                return null;


            // Direct children are all checked before any recursion, so a match at this level wins
            // over a deeper one.
            foreach (var child in this._childBranches.Values)
            {
                if (child.Id == branchId)
                    return child;
            }

            foreach (var child in this._childBranches.Values)
            {
                var result = child.FindChildNoLoad(branchId);
                if (result != null)
                    return result;
            }

            return null;
        }
    }
}
