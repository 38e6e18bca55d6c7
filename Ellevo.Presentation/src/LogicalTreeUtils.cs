/*
 * Walks up the logical tree from the parent of obj, returning the first ancestor of type T; obj
 * itself is never tested, and null comes back when no ancestor matches or obj is null.
 */
using System.Windows;

namespace Ellevo.Presentation
{
    public static class LogicalTreeUtils
    {
        public static T FindLogicalParent<T>(DependencyObject obj)
            where T : DependencyObject
        {
            while (obj != null)
                if (LogicalTreeHelper.GetParent(obj) is T parent)
                    return parent;
                else
                    obj = LogicalTreeHelper.GetParent(obj);

            return null;
        }
    }
}
