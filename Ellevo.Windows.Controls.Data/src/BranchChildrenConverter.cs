using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// The folders and then the symbols of a branch as one list, for the sliding view of <see cref="SymbolBrowser"/>'s
    /// template: bound to the branch's ChildBranches and ChildLeaves, it is built anew when either changes.
    /// </summary>
    public sealed class BranchChildrenConverter : IMultiValueConverter
    {
        public static BranchChildrenConverter Instance { get; } = new BranchChildrenConverter();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
            values.OfType<IEnumerable>().SelectMany(children => children.Cast<object>()).ToList();

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
