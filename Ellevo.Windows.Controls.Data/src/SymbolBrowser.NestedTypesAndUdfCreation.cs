/*
 * Opening a symbol-tree path walks from a branch down one segment at a time, and when a branch is
 * still loading it subscribes to PropertyChanged and picks up again once the branch is stable or
 * in error. PathOpenerTree does the same for many paths at once. It merges them into a tree of
 * nodes, hands each settled branch's matching children to the child nodes, and moves Status to
 * Synced when the root node reports Loaded. The rest wraps user-defined folder and formula
 * creation with cancellation and error dialogs, adapts a send task, and counts nested refreshes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
	public partial class SymbolBrowser : Control
	{
		private sealed partial class PathOpener : IDisposable
		{
			/// <summary>
			/// Returns true once every segment has been matched. Returns false when a segment has
			/// no child of that name or the branch is in error. Returns null when the current
			/// branch is still loading, after subscribing so OnCurrentBranchPropertyChanged can
			/// resume from the same segment index.
			/// </summary>
			private bool? RecurseWhileAvailable()
			{
				while (_currentSegmentIndex < _segments.Length)
				{
					if (_currentBranch.IsStable())
					{
						var segment = _segments[_currentSegmentIndex];
						// A segment "MV" is looked up as a folder named "TorriRix"; any other
						// segment is matched by its own name, ignoring case.
						var folderName = segment.Equals("MV") ? "TorriRix" : segment;
						var branch = _currentBranch.ChildBranches
							.FirstOrDefault(branch => string.Equals(branch.Name, folderName, StringComparison.OrdinalIgnoreCase));

						if (branch == null)
							return false;

						_currentBranch = branch;
						_currentSegmentIndex++;
						continue;
					}
					else if (_currentBranch.IsError())
						return false;
					else
					{
						var t = _currentBranch.ChildBranches.FirstOrDefault();
						var t2 = _currentBranch.ChildLeaves.FirstOrDefault();

						_currentBranch.PropertyChanged += OnCurrentBranchPropertyChanged;
						return null;
					}
				}
				return true;
			}

			public delegate void FinishedHandler(PathOpener pathOpener, bool isFolderReached, SymbolTreeBranch deepestReachedBranch);

			/// <summary>
			/// Only a non-null result ends the walk: it stores Result, raises Finished with the
			/// deepest branch reached, and disposes even if a handler throws. A null result leaves
			/// the opener waiting for the next event.
			/// </summary>
			private void TryFinished(bool? result)
			{
				if (result is bool b)
				{
					Result = result;
					try
					{
						Finished?.Invoke(this, result.Value, _currentBranch);
					}
					finally { Dispose(); }
				}
			}

			private void OnCurrentBranchPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				// Events that arrive once the segment index is negative are ignored.
				if (_currentSegmentIndex < 0)
					return;

				if (ReferenceEquals(sender, _currentBranch))
				{
					// The handler is removed as soon as the branch settles, and the walk resumes
					// from the current segment. An event from any other sender only drops the
					// handler from that sender.
					if (_currentBranch.IsStableOrError())
						_currentBranch.PropertyChanged -= OnCurrentBranchPropertyChanged;

					if (_currentBranch.IsStableOrError())
					{
						TryFinished(RecurseWhileAvailable());
						return;
					}
				}
				else (sender as System.ComponentModel.INotifyPropertyChanged).SafeRemoveHandler(OnCurrentBranchPropertyChanged);
			}
		}

		public class PathOpenerTree : WithSynchronizationStatus, System.ComponentModel.INotifyPropertyChanged
		{
			public class BranchLoadedEventArgs
			{
				public BranchLoadedEventArgs(SymbolTreeBranch branch)
				{
					Branch = branch;
				}

				public SymbolTreeBranch Branch
				{ get; private set; }
			}

			/// <summary>
			/// One node per path segment; its Loaded fires once its own branch and every child node
			/// that was kept have finished.
			/// </summary>
			private class PathOpenerNode
			{
				private readonly Func<bool> _cancel;
				private readonly Action<SymbolTreeBranch> _branchLoaded;
				private readonly Dictionary<string, PathOpenerNode> _children = new Dictionary<string, PathOpenerNode>();


				private SymbolTreeBranch _branch;

				public event EventHandler Loaded;

				private int _numberOfLoadedChildren = 0;

				/// <summary>
				/// Takes the queue's next segment as Name, so passing the same queue down through
				/// Add consumes one segment per level. For example, the queue ["A","B"] creates
				/// child "A", which then creates child "B".
				/// </summary>
				public PathOpenerNode(Func<bool> cancel, Action<SymbolTreeBranch> branchLoaded, Queue<string> paths = null)
				{
					_cancel = cancel;
					_branchLoaded = branchLoaded;
					if (paths != null && paths.TryDequeue(out var result))
					{
						Name = result;
					}
				}

				public string Name
				{ get; set; }

				public SymbolTreeBranch Branch
				{
					get => _branch;
					set
					{
						_branch = value;
						// After a cancel, Loaded is raised without looking at the branch. A
						// settled branch is processed at once; otherwise the node waits on
						// PropertyChanged.
						if (_cancel())
							Loaded?.Invoke(this, new EventArgs());
						else if (_branch.IsStableOrError())
							OnBranchStableOrError();
						else
						{
							var t = _branch.ChildBranches.FirstOrDefault();
							var t2 = _branch.ChildLeaves.FirstOrDefault();

							_branch.PropertyChanged += OnBranchPropertyChanged;
						}
					}
				}

				/// <summary>
				/// A name that already exists reuses the existing node, so the paths A\B and A\C
				/// share node A, which gets children B and C.
				/// </summary>
				public void Add(Queue<string> paths)
				{
					if (paths.IsEmpty())
					{
						return;
					}

					var child = new PathOpenerNode(_cancel, _branchLoaded, paths);
					if (_children.ContainsKey(child.Name) == false)
					{
						child.Loaded += OnChildLoaded;
						_children.Add(child.Name, child);
						child.Add(paths);
					}
					else
					{
						if (paths.IsNonEmpty())
							_children[child.Name].Add(paths);
					}
				}


				/// <summary>
				/// The counter never resets; Loaded fires when it equals the current child count.
				/// </summary>
				private void OnChildLoaded(object sender, EventArgs e)
				{
					_numberOfLoadedChildren++;
					if (_numberOfLoadedChildren == _children.Count)
					{
						Loaded?.Invoke(this, new EventArgs());
					}
				}

				private void OnBranchPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
				{
					if (sender is SymbolTreeBranch branch && branch.IsStableOrError())
						OnBranchStableOrError();
				}

				/// <summary>
				/// A node with no children, or whose branch is in error, is finished at once.
				/// Otherwise each child node whose key exactly matches a child branch name (the
				/// dictionary is case-sensitive) gets that branch, and unmatched child nodes are
				/// removed. Children that load synchronously are counted before the removal, so the
				/// check below catches it. Example: with 3 children, 2 match and load at once and 1
				/// is removed, so 2 == 2 and Loaded fires.
				/// </summary>
				private void OnBranchStableOrError()
				{
					_branch.PropertyChanged -= OnBranchPropertyChanged;
					if (_children.Count == 0 || _branch.IsError())
					{
						Loaded?.Invoke(this, new EventArgs());
						_branchLoaded?.Invoke(_branch);
					}
					else if (_branch.IsStable())
					{
						_branchLoaded?.Invoke(_branch);
						_branch.ChildBranches.Iter(branch =>
						{
							if (_children.TryGetValue(branch.Name, out var child))
							{
								if (child.Branch == null)
									child.Branch = branch;
							}
						});

						var notMatchingChildren = _children.Where(c => c.Value.Branch == null).ToList();

						notMatchingChildren.Iter(c => _children.Remove(c.Key));

						if (_numberOfLoadedChildren == _children.Count)
						{
							Loaded?.Invoke(this, new EventArgs());
						}
					}
				}
			}



			public event EventHandler<BranchLoadedEventArgs> BranchLoaded;

			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;


			private readonly PathOpenerNode _root;
			private readonly SymbolTreeBranch _rootBranch;

			private SynchronizationStatus _status;

			/// <summary>
			/// The root node is named "Home" and consumes no segment. Each settled branch is
			/// reported through BranchLoaded by way of _branchLoaded.
			/// </summary>
			public PathOpenerTree(SymbolTreeBranch root)
			{
				_cancel = () => _cancelLoading;
				_branchLoaded = branch => SingleBranchLoaded(branch);
				Status = SynchronizationStatus.Synchronizing;
				_rootBranch = root;
				_root = new PathOpenerNode(_cancel, _branchLoaded) { Name = "Home" };
				_root.Loaded += OnRootLoaded;
			}


			private void OnRootLoaded(object sender, EventArgs e)
			{
				Status = SynchronizationStatus.Synced;
			}

			public SynchronizationStatus Status
			{
				get => _status;
				private set
				{
					if (value != _status)
					{
						_status = value;
						PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Status)));
					}
				}
			}



			/// <summary>
			/// Loading starts only here, when the root branch is assigned after all the given paths
			/// have been merged.
			/// </summary>
			public void Add(IEnumerable<Queue<string>> paths)
			{
				foreach (var path in paths)
				{
					Add(path);
				}
				_root.Branch = _rootBranch;
			}

			public void Add(Queue<string> path)
			{
				_root.Add(path);
			}

			private bool _cancelLoading;

			private readonly Func<bool> _cancel;
			private readonly Action<SymbolTreeBranch> _branchLoaded;
			private void SingleBranchLoaded(SymbolTreeBranch branch)
			{
				BranchLoaded?.Invoke(this, new BranchLoadedEventArgs(branch));
			}

			/// <summary>
			/// Setting this marks Status Synced at once, and nodes assigned a branch afterwards
			/// report Loaded without waiting.
			/// </summary>
			public bool CancelLoading
			{
				get => _cancelLoading;
				set
				{
					_cancelLoading = value;
					Status = SynchronizationStatus.Synced;
				}
			}

			public string ErrorMessage => null;
		}

		/// <summary>
		/// Stores a folder path made of "Home\" followed by the branch's backslash-separated path
		/// relative to root.
		/// </summary>
		private class LastAccessedBranch
		{
			public readonly SymbolTreeFolder Path;
			public readonly bool IsExpanded;

			public IEnumerable<string> Segments => Path.Segments;

			public LastAccessedBranch(SymbolTreeFolder path, bool isExpanded)
			{
				Path = path;
				IsExpanded = isExpanded;
			}

			public LastAccessedBranch(SymbolTreeBranch branch, SymbolTreeBranch root, bool isExpanded)
			{
				Path = new SymbolTreeFolder("Home\\" + GetBranchPath(branch, root, '\\'));
				IsExpanded = isExpanded;
			}
		}

		/// <summary>
		/// Sets the operation text on the host before starting the task produced by the factory.
		/// </summary>
		private class MySendTask : SendServiceWorker
		{
			private readonly string _text;
			private readonly Func<SendTransactionHost, CancellationToken, Task<bool>> _taskMaker;

			public MySendTask(Func<SendTransactionHost, CancellationToken, Task<bool>> taskMaker, string text)
			{
				_taskMaker = taskMaker;
				_text = text;
			}

			public bool AllowErrorDialog => true;

			public Task<bool> Send(SendTransactionHost transactionHost, CancellationToken cancellationToken)
			{
				transactionHost.SetOperationText(_text);
				return _taskMaker(transactionHost, cancellationToken);
			}
		}

		/// <summary>
		/// Throws if already cancelled. A cancellation during the wait disposes the pending create
		/// operation. An OperationCanceledException returns null, as does a synchronization error
		/// after its dialog. When the parent has no visibility, the folder is created Hidden.
		/// </summary>
		private async Task<Suid?> CreateUdfFolderAsync(UserDefinedSymbolsFacet facet, UserDefinedFormulaSymbolTreeBranch parentBranch, string folderName, string folderDescription, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			try
			{
				using (var createOperation = facet.CreateFolder(folderName, folderDescription, parentBranch.Id,
					parentBranch.Visibility != null ? parentBranch.Visibility.Value : UserDefinedFormulaVisibility.Hidden))
				{
					using (cancellationToken.Register(() => createOperation?.Dispose()))
					{
						var id = await createOperation;

						return id;
					}
				}
			}
			catch (OperationCanceledException) { }
			catch (SynchronizationStatusErrorException e)
			{
				var message = e.Message ?? "(details not available)";
				MessageDialog.Show(
					Window.GetWindow(this),
					"Failed to create folder, reason:\n\n" + message,
					"Create Folder",
					MessageBoxButton.OK, MessageBoxImage.Error);
			}
			return null;
		}

		/// <summary>
		/// Returns true only when the operation yields true. Cancellation, or a synchronization
		/// error after its dialog, returns false.
		/// </summary>
		private async Task<bool> CreateUdfFormulaAsync(UserDefinedSymbolsFacet facet, UserDefinedFormulaSymbolTreeLeaf formula)
		{
			try
			{
				using (var editOperation = facet.CreateFormula(formula, formula.ParentId, false))
				{
					var updateFormula = await editOperation;

					return updateFormula == true;
				}
			}
			catch (OperationCanceledException) { }
			catch (SynchronizationStatusErrorException e)
			{
				var message = e.Message ?? "(details not available)";
				MessageDialog.Show(
					Window.GetWindow(this),
					"Failed to create folder, reason:\n\n" + message,
					"New Formula",
					MessageBoxButton.OK, MessageBoxImage.Error);
			}
			return false;
		}

		/// <summary>
		/// Raises RefreshStatusDepth on construction and lowers it on Dispose, so nested using
		/// blocks stack. Each instance must be disposed exactly once to keep the depth balanced.
		/// </summary>
		private class RefreshStatusHolder : IDisposable
		{
			public readonly SymbolBrowser Owner;

			public RefreshStatusHolder(SymbolBrowser owner)
			{
				Owner = owner;
				Owner.RefreshStatusDepth++;
			}

			public void Dispose()
			{
				Owner.RefreshStatusDepth--;
			}
		}
	}
}
