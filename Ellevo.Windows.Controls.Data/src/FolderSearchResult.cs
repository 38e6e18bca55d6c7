/*
 * Holds folder search results as backslash-separated path strings for binding, built either from
 * plain strings or from tree branches resolved against a root. The branch-based form keeps the
 * unfiltered branches so SetFilteredResults can later swap Results for a filtered set, and that
 * swap raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public class FolderSearchResult : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared instance with no stored branches, so filtering it always yields an empty list.
        /// </summary>
        public static FolderSearchResult EmptyResult { get; } = new FolderSearchResult(EmptyEnumerable<string>.Instance);

        public FolderSearchResult(IEnumerable<string> results)
        {
            _results = new ObservableCollection<string>(results);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Results)));
        }

        public FolderSearchResult(IEnumerable<SymbolTreeBranch> results, SymbolTreeBranch root)
        {
            // Kept unfiltered so each filter starts from the full set, not from the previous
            // filtered output.
            _folders = results;
            IEnumerable<string> resultsMapped = GetResultsPaths(results, root);
            Results = new ObservableCollection<string>(resultsMapped);
        }

        public ObservableCollection<string> Results { get => _results;
            set
            {
                _results = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Results)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsEmpty => _results.IsEmpty();

        readonly IEnumerable<SymbolTreeBranch> _folders;
        ObservableCollection<string> _results;

        internal void SetFilteredResults(Func<SymbolTreeBranch, bool> filter, SymbolTreeBranch root)
        {
            // A null _folders, as left by the string-based constructor, passes null on, and
            // GetResultsPaths turns it into an empty result.
            IEnumerable<SymbolTreeBranch> folders = _folders?.Where(filter);
            IEnumerable<string> filtered = GetResultsPaths(folders, root);
            Results = new ObservableCollection<string>(filtered);
        }

        IEnumerable<string> GetResultsPaths(IEnumerable<SymbolTreeBranch> results, SymbolTreeBranch root)
        {
            if (results == null)
                return EmptyEnumerable<string>.Instance;
            List<string> fullFolderPaths = new List<string>();
            foreach (var folder in results)
            {
                // Each path is built from the branch and the root with a backslash separator, and
                // paths keep the input order.
                string folderFullPath = SymbolBrowser.GetBranchPath(folder, root, '\\');
                fullFolderPaths.Add(folderFullPath);
            }
            return fullFolderPaths;
        }
    }
}
