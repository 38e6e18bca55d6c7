/*
 * A SimpleBorder that reports a non-client hit-test value for points near its own edges and
 * returns null elsewhere. Layout reserves only Padding around the child; BorderThickness affects
 * size only when there is no child. The measured size is passed through PixelConverter's device
 * rounding and then capped at the constraint.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Ellevo.Presentation;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls {
    public class WindowBorder : SimpleBorder, NonClientHitTestHandler {
        #region NonClientHitTestHandler
        /// <summary>
        /// Hits that originate in a child are ignored. The edge band is Padding unless Padding is
        /// zero, in which case it is BorderThickness. The last argument is twice the largest side
        /// of that band.
        /// </summary>
        HitTestValue? NonClientHitTestHandler.HitTest(HitTestEventArgs args) {
            if (args.OriginalSource == this) {
                var border = (Padding.IsZero() ? BorderThickness : Padding).SetMinThickness(0);
                var hitTestValue = HitTestValueHelpers.GetBorderFromPoint(args.GetPosition(this), border, this.GetActualSize(), border.GetMaxThickness() * 2);
                if (hitTestValue != HitTestValue.HTNOWHERE) {
                    return hitTestValue;
                }
            }
            return null;
        }
        #endregion

        protected override Size MeasureOverride(Size constraint) {
            var child = Child;
            var constraintSize = new Size();

            var border = HelperCollapseThickness(BorderThickness);
            var padding = HelperCollapseThickness(Padding);
            if (child != null) {
                var availableSize = new Size(
                    Math.Max(0.0, constraint.Width - padding.Width),
                    Math.Max(0.0, constraint.Height - padding.Height));

                child.Measure(availableSize);
                var desiredSize = child.DesiredSize;
                constraintSize.Width = desiredSize.Width + padding.Width;
                constraintSize.Height = desiredSize.Height + padding.Height;
            } else {
                // With no child, each axis takes the larger of border and padding; border 2x2 with
                // padding 8x0 gives 8x2.
                constraintSize = new Size(Math.Max(border.Width, padding.Width), Math.Max(border.Height, padding.Height));
            }
            constraintSize = PixelConverter.ToLogical(PixelConverter.ToDeviceSizeRounded(constraintSize));
            // Unlike SimpleBorder, the result never exceeds the constraint, even after rounding.
            return new Size(Math.Min(constraintSize.Width, constraint.Width),
                        Math.Min(constraintSize.Height, constraint.Height));
        }

        protected override Size ArrangeOverride(Size finalSize) {
            var boundRect = new Rect(finalSize);

            var child = Child;
            if (child != null) {
                // Only Padding insets the child, so any border wider than the padding lies under
                // the child's area.
                var deflatedRect = HelperDeflateRect(boundRect, Padding);
                child.Arrange(deflatedRect);
            }

            return finalSize; // Returns the final Arranged size
        }
    }
}
