/*
 * An attached nullable sort direction, for columns or headers, plus a helper giving the next state
 * in a three-step cycle.
 */
using System.ComponentModel;
using System.Windows;

namespace Ellevo.Windows.Controls
{
    public static class AuxiliaryBehaviour
    {
        public static readonly DependencyProperty SortOrderProperty =
            DependencyProperty.RegisterAttached("SortOrder", typeof(ListSortDirection?),
                                                typeof(AuxiliaryBehaviour));

        /// <summary>
        /// Boxed instances of the two directions.
        /// </summary>
        public static object AscendingBox = ListSortDirection.Ascending;
        public static object DescendingBox = ListSortDirection.Descending;

        public static ListSortDirection? GetSortOrder(DependencyObject obj)
        {
            return (ListSortDirection?) obj.GetValue(SortOrderProperty);
        }

        public static void SetSortOrder(DependencyObject obj, ListSortDirection? value)
        {
            obj.SetValue(SortOrderProperty, value);
        }

        /// <summary>
        /// Cycles null → Ascending → Descending → null; for example, a header showing Descending
        /// returns to unsorted on the next step.
        /// </summary>
        public static ListSortDirection? GetNextDirection(ListSortDirection? direction)
        {
            if (null == direction)
            {
                return ListSortDirection.Ascending;
            }

            if (ListSortDirection.Ascending == direction.Value)
            {
                return ListSortDirection.Descending;
            }

            return null;
        }
    }
}
