/*
 * Lets the single child measure at unlimited width but the panel's height, while the panel reports
 * the child's constrained size and arranges the child in a fixed 10000-unit-wide slot.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
    public class ClipPanel : Decorator
    {
        protected override Size MeasureOverride(Size constraint)
        {
            Size size = base.MeasureOverride(constraint);
            var virtualConstraint = new Size(double.PositiveInfinity, constraint.Height);
            Child.Measure(virtualConstraint);
            return size;
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            Child.Arrange(new Rect(0.0, 0.0, 10000.0, arrangeSize.Height));
            return arrangeSize;
        }
    }
}
