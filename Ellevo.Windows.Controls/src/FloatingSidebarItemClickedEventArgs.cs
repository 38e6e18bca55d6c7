using System.Windows;

namespace Ellevo.Windows.Controls
{
    /// <summary>An item of a <see cref="FloatingSidebar"/> was clicked (no item: the empty area).</summary>
    public class FloatingSidebarItemClickedEventArgs : RoutedEventArgs
    {
        public FloatingSidebarItemClickedEventArgs(object dataItem, object dataContext, FrameworkElement container = null)
            : base(FloatingSidebar.ItemClickedEvent, container)
        {
            DataItem = dataItem;
            DataContext = dataContext;
            Container = container;
        }

        /// <summary>The data the sidebar reports for the item.</summary>
        public object DataItem { get; }

        /// <summary>The data context of the clicked item container.</summary>
        public object DataContext { get; }

        public FrameworkElement Container { get; }
    }
}
