using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// A symbol tree as the flat list that a list box shows as a tree: a <see cref="BranchReference"/> for each folder and a
    /// <see cref="LeafReference"/> for each symbol, the children of an open folder following it one level deeper.
    /// An open folder's children are listed again when the folder finishes loading.
    /// </summary>
    public class HierarchicalCollection : ObservableCollection<object>
    {
        public abstract class BranchReferenceImpl : INotifyPropertyChanged
        {
            private bool _isOpen = false;

            protected BranchReferenceImpl(HierarchicalCollection owner, int depth, SymbolTreeBranch branch, string path)
            {
                Owner = owner ?? throw new ArgumentNullException(nameof(owner));
                Branch = branch ?? throw new ArgumentNullException(nameof(branch));
                Depth = depth;
                Path = path;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public HierarchicalCollection Owner { get; }

            public int Depth { get; }

            public SymbolTreeBranch Branch { get; }

            /// <summary>Names of the folders from the root down to this one, separated by '\'.</summary>
            public string Path { get; }

            public string Name => Branch.Name;

            public Thickness Padding => new Thickness(4 + Math.Max(0, Depth - 1) * 20, 1, 4, 1);

            /// <summary>True when the folder's children are listed.</summary>
            public bool IsOpen
            {
                get => _isOpen;
                internal set
                {
                    if (_isOpen != value)
                    {
                        _isOpen = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpen)));
                    }
                }
            }
        }

        public HierarchicalCollection(SymbolTreeBranch root)
        {
            Root = root ?? throw new ArgumentNullException(nameof(root));
            // The root is not listed: its children are the top level, at depth 1.
            _rootReference = new BranchReference(this, 0, root, string.Empty);
            Open(_rootReference);
        }

        private readonly BranchReference _rootReference;

        public SymbolTreeBranch Root { get; }

        /// <summary>Opens, closes (or, with null, toggles) the folder; returns whether it is open afterwards.</summary>
        public bool ToggleExpanded(SymbolTreeBranch branch, bool? expand)
        {
            var reference = FindReference(branch);
            if (reference == null)
                return false;

            bool open = expand ?? reference.IsOpen != true;
            if (open == (reference.IsOpen == true))
                return open;

            if (open)
                Open(reference);
            else
                Close(reference);
            return open;
        }

        public void CollapseAllBranches()
        {
            foreach (var reference in this.OfType<BranchReference>().Where(r => r.IsOpen == true).Reverse().ToList())
                if (Contains(reference))
                    Close(reference);
        }

        /// <summary>The listed folder whose id is <paramref name="id"/>, or null.</summary>
        public SymbolTreeBranch TryGetBranch(Suid? id)
        {
            if (id == null)
                return null;
            return this.OfType<BranchReference>().Select(r => r.Branch).FirstOrDefault(b => b is WithId withId && withId.Id == id);
        }

        /// <summary>The list item that shows <paramref name="item"/> (a folder, a symbol or one of their references).</summary>
        public object GetTreeViewItem(object item)
        {
            switch (item)
            {
                case SymbolTreeBranch branch:
                    return FindReference(branch);
                case SymbolTreeLeaf leaf:
                    return this.OfType<LeafReference>().FirstOrDefault(r => ReferenceEquals(r.Leaf, leaf));
                default:
                    return Contains(item) ? item : null;
            }
        }

        private BranchReference FindReference(SymbolTreeBranch branch) =>
            ReferenceEquals(branch, Root) ? _rootReference : this.OfType<BranchReference>().FirstOrDefault(r => ReferenceEquals(r.Branch, branch));

        private BranchReference Insert(int index, SymbolTreeBranch branch, int depth, string path)
        {
            var reference = new BranchReference(this, depth, branch, path);
            InsertItem(index, reference);
            return reference;
        }

        private void Open(BranchReference reference)
        {
            reference.IsOpen = true;
            reference.Branch.PropertyChanged += OnBranchPropertyChanged;
            ListChildren(reference);
        }

        private void Close(BranchReference reference)
        {
            reference.Branch.PropertyChanged -= OnBranchPropertyChanged;
            RemoveChildren(reference);
            reference.IsOpen = false;
        }

        private void OnBranchPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WithSynchronizationStatus.Status) && sender is SymbolTreeBranch branch && FindReference(branch) is { IsOpen: true } reference)
            {
                RemoveChildren(reference);
                ListChildren(reference);
            }
        }

        private void ListChildren(BranchReference reference)
        {
            int index = IndexOf(reference) + 1;
            int depth = reference.Depth + 1;
            string prefix = string.IsNullOrEmpty(reference.Path) ? string.Empty : reference.Path + "\\";
            foreach (var child in reference.Branch.ChildBranches.ToList())
                Insert(index++, child, depth, prefix + child.Name);
            foreach (var leaf in reference.Branch.ChildLeaves.ToList())
                InsertItem(index++, new LeafReference(depth, leaf));
        }

        private void RemoveChildren(BranchReference reference)
        {
            int index = IndexOf(reference) + 1;
            while (index < Count && Depth(this[index]) > reference.Depth)
            {
                if (this[index] is BranchReference child && child.IsOpen == true)
                {
                    child.Branch.PropertyChanged -= OnBranchPropertyChanged;
                    child.IsOpen = false;
                }
                RemoveAt(index);
            }
        }

        private static int Depth(object item) => item is BranchReference b ? b.Depth : ((LeafReference)item).Depth;
    }
}
