/*
 * Lays out a row's cells as one spanning cell. The first UIElement child fills the whole arranged
 * area. Every later child is placed in a zero-size rectangle at the origin, so it is hidden.
 */
namespace Ellevo.Windows.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using JetBrains.Annotations;

    public class DataGridSpannedCellPanel : DataGridCellsPanel
    {
        [PublicAPI]
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // The flag marks the first UIElement met; children that are not UIElements are skipped
            // and do not clear it.
            var first = true;
            // This rectangle is empty: zero width and height at point 0,0.
            var second = new Rect();
            foreach (var child in Children)
            {
                var thechild = child as UIElement;
                if (thechild != null)
                {
                    if (first)
                    {
                        first = false;
                        thechild.Arrange(new Rect(new Point(), arrangeSize));
                    }
                    else
                    {
                        thechild.Arrange(second);
                    }
                }
            }

            // The panel claims the full offered size whatever its children are.
            return arrangeSize;
        }
    }
}
