/*
 * Turns a tree branch into the list of branches leading from the root down to it, as a one-way
 * binding converter.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Windows.Data;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public class BranchToListConverter : IValueConverter
    {
        public static IList<SymbolTreeBranch> Get(SymbolTreeBranch branch)
        {
            if(branch != null) {
                var lst = new List<SymbolTreeBranch>();
                // Walks the Parent links upward, collecting the branch and each ancestor; for
                // example, C under B under A gives C, B, A, which the reverse then turns into A,
                // B, C.
                do {
                    lst.Add(branch);
                    branch = branch.Parent;
                } while(branch != null);
                lst.Reverse();
                return lst;
            }
            // A null branch, including any value that Convert cannot cast to SymbolTreeBranch,
            // yields null rather than an empty list.
            return null;
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Get(value as SymbolTreeBranch);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the branch-to-list direction is supported; converting back throws.
            throw new NotImplementedException();
        }

        #endregion
    }
}
