using System.Windows;
using System.Windows.Controls;

namespace Storm.Ui
{
    /// <summary>
    /// The widths of an insert window's symbol browser and field selector columns, saved with the table: a saved width
    /// is restored as it was, and none (0) leaves the column its share of the window.
    /// </summary>
    internal static class PanelWidths
    {
        public static GridLength GetSymbolBrowserWidth(double savedWidth) => GetWidth(savedWidth);

        public static GridLength GetFieldSelectorWidth(double savedWidth) => GetWidth(savedWidth);

        public static double GetEffectiveWidth(ColumnDefinition column) => column.ActualWidth;

        private static GridLength GetWidth(double savedWidth)
            => savedWidth > 0 ? new GridLength(savedWidth) : new GridLength(1, GridUnitType.Star);
    }
}
