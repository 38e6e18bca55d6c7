/*
 * Holds one segment of a branch path with its display width and flags. Caption shows an ellipsis
 * while IsElipsis is set and the description otherwise. The constructor starts each segment
 * visible, untruncated and described by the branch name.
 */
using System.Windows;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public class BranchAndWidth
    {
        public string Caption {
            // While IsElipsis is true, Description is left unchanged, so clearing the flag brings
            // back the original text.
            get { return IsElipsis ? "…" : Description; }
        }

        public bool IsElipsis { get; set; }

        public string Description { get; set; }

        public double Width { get; set; }

        public SymbolTreeBranch Branch { get; set; }

        public bool IsTruncated { get; set; }

        public Visibility Visibility { get; set; }

        public Visibility LeadSeparatorVisibility { get; set; }

        public BranchAndWidth(SymbolTreeBranch branch, double width)
        {
            Width = width;
            Description = branch.Name;
            Branch = branch;
            IsTruncated = false;
            Visibility = Visibility.Visible;
            LeadSeparatorVisibility = Visibility.Visible;
        }
    }
}
