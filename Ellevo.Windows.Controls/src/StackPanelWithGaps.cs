/*
 * A StackPanel that leaves GapSize units between neighbouring children along the stacking
 * direction.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
    public class StackPanelWithGaps : StackPanel
    {
        #region Public Dependency Properties

        /// <summary>
        /// Defaults to 0, which lays out like a plain StackPanel; the metadata sets no layout
        /// flags.
        /// </summary>
        public static readonly DependencyProperty GapSizeProperty = DependencyProperty.Register(
            "GapSize",
            typeof (double),
            typeof (StackPanelWithGaps),
            new PropertyMetadata(0.0));

        public double GapSize
        {
            get => (double) GetValue(GapSizeProperty);
            set => SetValue(GapSizeProperty, value);
        }

        #endregion

        #region Public Methods: Overrides

        /// <summary>
        /// Adds one gap between each pair of children, never after the last. For example,
        /// horizontal children of widths 10, 20 and 30 with GapSize 5 measure 10+5+20+5+30 = 70
        /// wide, with height set to the tallest child.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            Size stackDesiredSize = new Size();
            // As an items host, each child is measured against the full constraint instead of an
            // unbounded length along the stacking axis, and the sizes are summed here.
            if (IsItemsHost)
            {
                UIElementCollection children = InternalChildren;
                bool isHoriz = Orientation == Orientation.Horizontal;
                for (int i = 0, count = children.Count; i < count; i++) // count muse be cached since it is actual here
                {
                    UIElement child = children[i];
                    if (child != null)
                    {
                        child.Measure(constraint);
                        Size desiredSize = child.DesiredSize;
                        if (isHoriz)
                        {
                            stackDesiredSize.Width += desiredSize.Width;
                            stackDesiredSize.Height = Math.Max(stackDesiredSize.Height, desiredSize.Height);
                        }
                        else
                        {
                            stackDesiredSize.Width = Math.Max(stackDesiredSize.Width, desiredSize.Width);
                            stackDesiredSize.Height += desiredSize.Height;
                        }
                        if (i != count - 1)
                        {
                            if (isHoriz)
                            {
                                stackDesiredSize.Width += GapSize;
                            }
                            else
                            {
                                stackDesiredSize.Height += GapSize;
                            }
                        }
                    }
                }
            }
            else
            {
                // Otherwise the base StackPanel measure is padded with (count − 1) gaps; 3
                // children with GapSize 5 add 10.
                stackDesiredSize = base.MeasureOverride(constraint);
                int gapCount = InternalChildren.Count - 1;
                if (gapCount > 0)
                {
                    if (Orientation == Orientation.Horizontal)
                    {
                        stackDesiredSize.Width += gapCount * GapSize;
                    }
                    else
                    {
                        stackDesiredSize.Height += gapCount * GapSize;
                    }
                }
            }
            return stackDesiredSize;
        }

        /// <summary>
        /// Places children one after another, each offset by the previous child's desired length
        /// plus one gap. With widths 10 and 20 and GapSize 5, the first child sits at X=0 and the
        /// second at 0+5+10 = 15.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            UIElementCollection children = InternalChildren;
            bool isHoriz = Orientation == Orientation.Horizontal;
            Rect finalRect = new Rect(arrangeSize);
            double previousChildSize = 0.0;
            for (int i = 0, count = children.Count; i < count; ++i) // count must be cached since it is actual here
            {
                UIElement element = children[i];
                if (element != null)
                {
                    if (isHoriz)
                    {
                        finalRect.X += previousChildSize;
                        previousChildSize = element.DesiredSize.Width;
                        finalRect.Width = previousChildSize;
                        // On the cross axis, a child gets at least the full arranged size, or more
                        // if its desired size is larger.
                        finalRect.Height = Math.Max(arrangeSize.Height, element.DesiredSize.Height);
                    }
                    else
                    {
                        finalRect.Y += previousChildSize;
                        previousChildSize = element.DesiredSize.Height;
                        finalRect.Height = previousChildSize;
                        finalRect.Width = Math.Max(arrangeSize.Width, element.DesiredSize.Width);
                    }
                    
                    element.Arrange(finalRect);

                    // Only null children are skipped; every other child is followed by a gap
                    // unless it is last, whatever its desired size.
                    if (i != count - 1)
                    {
                        if (isHoriz)
                        {
                            finalRect.X += GapSize;
                        }
                        else
                        {
                            finalRect.Y += GapSize;
                        }
                    }
                }
            }

            return arrangeSize;
        }

        #endregion
    }
}
