/*
 * Supplies shared WPF value converters that turn symbol-tree references and items into display
 * text or a display flag. Each converter unwraps a LeafReference or BranchReference to its wrapped
 * leaf or branch and runs its own Convert again on that, then switches on the concrete type, with
 * the first matching case winning. None of them supports converting back.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public static class SymbolBrowserConverters
    {
        /// <summary>
        /// Converter from LeafReference to string
        /// </summary>
        public static IValueConverter SymbolNameFromLeaf { get; } = new SymbolNameConverter();

        /// <summary>
        /// Converter from BranchReference to string
        /// </summary>
        public static IValueConverter FolderNameFromBranch { get; } = new FolderNameConverter();

        /// <summary>
        /// Converter to define if the fully qualified name should be displayed in the UI
        /// </summary>
        public static IValueConverter ShoudShowFullyQualifiedName { get; } = new ShoudShowFullyQualifiedNameConverter();

        #region Internal converters

        /// <summary>
        /// Implements <see cref="IValueConverter"/> to get leaf name from various types
        /// </summary>
        sealed class SymbolNameConverter : IValueConverter
        {
            /// <summary>
            /// Ignores target type, parameter and culture, so the result depends only on the value.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Convert(value);

            static string Convert(object value)
            {
                switch (value)
                {
                    case LeafReference r:
                        return Convert(r.Leaf);
                    case DataHubLeaf leaf:
                        // Prefers the bare symbol, then the full symbol, then an empty string, so
                        // this case never returns null; e.g. BareSymbol null and Symbol "X" gives
                        // "X".
                        return leaf.BareSymbol ?? leaf.Symbol ?? string.Empty;
                    case SymbolTreeLeaf symbolTreeLeaf:
                        // Returned as is, with no fallback to an empty string.
                        return symbolTreeLeaf.Symbol;
                    default:
                        return string.Empty;
                }
            }

            object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }

        /// <summary>
        /// Implements <see cref="IValueConverter"/> to get folder name from various types
        /// </summary>
        sealed class FolderNameConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Convert(value);

            static string Convert(object value)
            {
                switch (value)
                {
                    case BranchReference r:
                        return Convert(r.Branch);
                    case DataHubFolder folder:
                        // Same fallback order as for leaves: bare name, then full name, then empty
                        // string.
                        return folder.BareName ?? folder.Name ?? string.Empty;
                    case SymbolTreeBranchItem symbolTreeBranchItem:
                        return symbolTreeBranchItem.Name;
                    default:
                        return string.Empty;
                }
            }

            object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }

        /// <summary>
        /// Implements <see cref="IValueConverter"/> to detect if fully qualified name should be displayed
        /// </summary>
        sealed class ShoudShowFullyQualifiedNameConverter : IValueConverter
        {
            /// <summary>
            /// Box turns the bool result into the object that the binding interface returns.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Convert(value).Box();

            static bool Convert(object value)
            {
                switch (value)
                {
                    case BranchReference r:
                        return Convert(r.Branch);
                    case LeafReference r:
                        return Convert(r.Leaf);
                    case DataHubLeaf leaf:
                        // True whenever the bare and full symbols differ, including when only one
                        // of them is null; e.g. BareSymbol null with a non-null Symbol gives true,
                        // and both null gives false.
                        return leaf.BareSymbol != leaf.Symbol;
                    case DataHubFolder folder:
                        return folder.BareName != folder.Name;
                    default:
                        // Tree items such as SymbolTreeLeaf or SymbolTreeBranchItem land here, so
                        // they never show a fully qualified name.
                        return false;
                }
            }

            object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }

        #endregion
    }
}
