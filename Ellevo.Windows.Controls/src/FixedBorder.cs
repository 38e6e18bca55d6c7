/*
 * Lays out the child inside border and padding as SimpleBorder does, but first hands the child
 * rectangle's size to SetSize when the child is a FrameworkElement.
 */
using System.Windows;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls {
    public class FixedBorder : SimpleBorder {
        protected override Size ArrangeOverride(Size finalSize) {
            var child = Child;

            if (child != null) {

                var rect = GetChildRect(finalSize);
                if (child is FrameworkElement fe) {
                    fe.SetSize(rect.Size);
                }
                child.Arrange(rect);
            }
            return finalSize; // Returns the final Arranged size
        }
    }
}
