/*
 * Draws a background rectangle and up to four border bands around one child. Each side takes its
 * own brush or falls back to BorderBrush, and the left and right sides may instead use a cached
 * vertical gradient that blends the solid top and bottom colors. Measure and arrange reserve
 * BorderThickness plus Padding around the child. When UseLayoutRounding is on, each side is first
 * snapped to the device-pixel grid for its axis, so the measured and arranged child rectangles
 * agree. GetChildRect, HelperCollapseThickness, HelperDeflateRect and RoundLayoutValueX/Y are
 * protected so derived borders can lay out the child the same way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuadeRex;
using Ellevo.Presentation;
using Ellevo.Theming;

namespace Ellevo.Windows.Controls {
    /// <summary>
    /// BorderThickness and Padding are registered with AffectsMeasure and AffectsRender, while the
    /// brush properties are registered with AffectsRender alone, so changing a brush repaints
    /// without a new layout pass.
    /// </summary>
    public class SimpleBorder : Decorator {
        #region BorderThickness
        /// <summary>
        /// BorderThickness Dependency Property
        /// </summary>
        public static readonly DependencyProperty BorderThicknessProperty =
                DependencyProperty.Register(
                        "BorderThickness",
                        typeof(Thickness),
                        typeof(SimpleBorder),
                        new FrameworkPropertyMetadata(
                                new Thickness(),
                                FrameworkPropertyMetadataOptions.AffectsMeasure |
                                FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Gets or sets the BorderThickness property.
        /// </summary>
        public Thickness BorderThickness {
            get { return (Thickness)GetValue(BorderThicknessProperty); }
            set { SetValue(BorderThicknessProperty, value); }
        }
        #endregion
        #region Padding

        /// <summary>
        /// Padding Dependency Property
        /// </summary>
        public static readonly DependencyProperty PaddingProperty =
                DependencyProperty.Register(
                        "Padding",
                        typeof(Thickness),
                        typeof(SimpleBorder),
                        new FrameworkPropertyMetadata(
                                new Thickness(),
                                FrameworkPropertyMetadataOptions.AffectsMeasure |
                                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Gets or sets the Padding property.
        /// </summary>
        public Thickness Padding {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        #endregion

        #region BorderBrush
        /// <summary>
        /// BorderBrush Dependency Property
        /// </summary>
        public static readonly DependencyProperty BorderBrushProperty =
                DependencyProperty.Register("BorderBrush",
                        typeof(Brush),
                        typeof(SimpleBorder),
                        new FrameworkPropertyMetadata((Brush)null,
                                FrameworkPropertyMetadataOptions.AffectsRender |
                                FrameworkPropertyMetadataOptions.SubPropertiesDoNotAffectRender));

        /// <summary>
        /// Gets or sets the BorderBrush property.  This dependency property 
        /// indicates the brush used to fill the border of the DOM border.
        /// </summary>
        public Brush BorderBrush {
            get { return (Brush)GetValue(BorderBrushProperty); }
            set { SetValue(BorderBrushProperty, value); }
        }

        #endregion

        #region LeftBorderBrush
        /// <summary>
        /// LeftBorderBrush Dependency Property
        /// </summary>
        public static readonly DependencyProperty LeftBorderBrushProperty =
                DependencyProperty.Register("LeftBorderBrush",
                        typeof(Brush),
                        typeof(SimpleBorder),
                        new FrameworkPropertyMetadata((Brush)null,
                                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Gets or sets the LeftBorderBrush property.  This dependency property 
        /// indicates the brush used to fill the left side of the border.
        /// </summary>
        public Brush LeftBorderBrush {
            get { return (Brush)GetValue(LeftBorderBrushProperty); }
            set { SetValue(LeftBorderBrushProperty, value); }
        }

        #endregion

        #region RightBorderBrush
        /// <summary>
        /// RightBorderBrush Dependency Property
        /// </summary>
        public static readonly DependencyProperty RightBorderBrushProperty =
                DependencyProperty.Register("RightBorderBrush",
                        typeof(Brush),
                        typeof(SimpleBorder),
                        new FrameworkPropertyMetadata((Brush)null,
                                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Gets or sets the RightBorderBrush property.  This dependency property 
        /// indicates the brush used to fill the right side of the border.
        /// </summary>
        public Brush RightBorderBrush {
            get { return (Brush)GetValue(RightBorderBrushProperty); }
            set { SetValue(RightBorderBrushProperty, value); }
        }

        #endregion

        #region TopBorderBrush
        /// <summary>
        /// TopBorderBrush Dependency Property
        /// </summary>
        public static readonly DependencyProperty TopBorderBrushProperty =
                DependencyProperty.Register("TopBorderBrush",
                        typeof(Brush),
                        typeof(SimpleBorder),
                        new FrameworkPropertyMetadata((Brush)null,
                                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Gets or sets the TopBorderBrush property.  This dependency property 
        /// indicates the brush used to fill the top side of the border.
        /// </summary>
        public Brush TopBorderBrush {
            get { return (Brush)GetValue(TopBorderBrushProperty); }
            set { SetValue(TopBorderBrushProperty, value); }
        }

        #endregion

        #region BottomBorderBrush
        /// <summary>
        /// BottomBorderBrush Dependency Property
        /// </summary>
        public static readonly DependencyProperty BottomBorderBrushProperty =
                DependencyProperty.Register("BottomBorderBrush",
                        typeof(Brush),
                        typeof(SimpleBorder),
                        new FrameworkPropertyMetadata((Brush)null,
                                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Gets or sets the BottomBorderBrush property.  This dependency property 
        /// indicates the brush used to fill the bottom side of the border.
        /// </summary>
        public Brush BottomBorderBrush {
            get { return (Brush)GetValue(BottomBorderBrushProperty); }
            set { SetValue(BottomBorderBrushProperty, value); }
        }

        #endregion

        #region Background

        /// <summary>
        /// Background Dependency Property
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
                Panel.BackgroundProperty.AddOwner(typeof(SimpleBorder),
                    new FrameworkPropertyMetadata((Brush)null,
                            FrameworkPropertyMetadataOptions.AffectsRender |
                            FrameworkPropertyMetadataOptions.SubPropertiesDoNotAffectRender));

        /// <summary>
        /// Gets or sets the Background property.  This dependency property 
        /// indicates the background brush of the element.
        /// </summary>
        public Brush Background {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        #endregion

        /// <summary>
        /// Holds the last gradient returned by GetVerticalGradientBrush. It is reused while its two
        /// stop colors still equal the current top and bottom colors, and it is reset to null when
        /// those brushes can't be blended.
        /// </summary>
        private LinearGradientBrush _verticalGradientBrush;
        #region Protected
        /// <summary>
        /// The child is offered the constraint minus the reserved insets, clamped at zero. For
        /// example, with BorderThickness 1 and Padding 4 on every side, the insets are 10x10; a
        /// 100x50 constraint gives the child 90x40, and a 30x20 child makes this return 40x30.
        /// </summary>
        protected override Size MeasureOverride(Size constraint) {
            var child = Child;
            var border = ThicknessHelpers.Add(BorderThickness, Padding);
            // Left and right are rounded with the horizontal DPI and top and bottom with the
            // vertical DPI, because the two axes can differ.
            if (UseLayoutRounding) {
                border = new Thickness(RoundLayoutValueX(border.Left),
                     RoundLayoutValueY(border.Top),
                     RoundLayoutValueX(border.Right),
                     RoundLayoutValueY(border.Bottom));
            }
            var insets = HelperCollapseThickness(border);
            if (child != null) {
                var availableSize = new Size(
                     Math.Max(0.0, constraint.Width - insets.Width), Math.Max(0.0, constraint.Height - insets.Height));
                child.Measure(availableSize);
                var desiredSize = child.DesiredSize;
                // Both terms of each sum are snapped to the same pixel step, so the total lands on
                // the grid too.
                if (UseLayoutRounding) {
                    return new Size(RoundLayoutValueX(desiredSize.Width) + insets.Width, RoundLayoutValueY(desiredSize.Height) + insets.Height);
                }
                return new Size(desiredSize.Width + insets.Width, desiredSize.Height + insets.Height);
            }

            // With no child, the desired size is just the reserved insets, 10x10 in the example
            // above.
            return insets;
        }

        /// <summary>
        /// The returned size is always finalSize, whether or not there is a child; only the child's
        /// rectangle is inset.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize) {
            var child = Child;

            if (child != null) {
                var rect = GetChildRect(finalSize);
                child.Arrange(rect);
            }

            return finalSize; // Returns the final Arranged size
        }

        /// <summary>
        /// Repeats the border computation from MeasureOverride so the arranged rectangle matches
        /// what was measured. For finalSize 100x50 with 5 reserved on every side, the rectangle
        /// starts at (5,5). FixedBorder also calls this.
        /// </summary>
        protected Rect GetChildRect(Size finalSize) {
            var boundRect = new Rect(finalSize);
            var border = ThicknessHelpers.Add(BorderThickness, Padding);
            if (UseLayoutRounding) {
                border = new Thickness(RoundLayoutValueX(border.Left),
                     RoundLayoutValueY(border.Top),
                     RoundLayoutValueX(border.Right),
                     RoundLayoutValueY(border.Bottom));
            }
            return HelperDeflateRect(boundRect, border);
        }

        /// <summary>
        /// Returns null unless the effective top and bottom brushes (each side's own brush or
        /// BorderBrush) are both SolidColorBrush with different colors. Otherwise it returns a
        /// two-stop gradient from the top color at (0,0) to the bottom color at (0,
        /// Theme.DropDownGradientIntrusion).
        /// </summary>
        private Brush GetVerticalGradientBrush() {
            if ((TopBorderBrush ?? BorderBrush) is SolidColorBrush topBrush && (BottomBorderBrush ?? BorderBrush) is SolidColorBrush bottomBrush) {
                if (topBrush.Color == bottomBrush.Color) {
                    return null;
                }
                // The cache is reused only when it has exactly two stops in top-then-bottom order.
                // This avoids building and freezing a new brush on every render.
                var gradientStops = _verticalGradientBrush?.GradientStops;
                if (gradientStops?.Count == 2 && gradientStops[0].Color == topBrush.Color && gradientStops[1].Color == bottomBrush.Color) {
                    return _verticalGradientBrush;
                }
                _verticalGradientBrush = ResourceHelpers.GetFrozenOrSealed(new LinearGradientBrush(topBrush.Color, bottomBrush.Color, new Point(0, 0), new Point(0, Theme.DropDownGradientIntrusion)), true);
                return _verticalGradientBrush;
            }
            // Either side is missing or not a solid color, so no gradient applies and the cache is
            // dropped.
            _verticalGradientBrush = null;
            return null;
        }



        /// <summary>
        /// Paint order matters: the background comes first, then the full-height left and right
        /// bands. The rectangle is then passed through TrimHorizontal with the same left and right
        /// widths, and the top and bottom bands are drawn in what remains.
        /// </summary>
        protected override void OnRender(DrawingContext dc) {
            var useLayoutRounding = UseLayoutRounding;
            var renderRect = this.GetRenderRect();
            var background = Background;
            if (background != null) {
                // Later drawing paints over earlier drawing, so the borders cover the background
                // edges.
                dc.DrawRectangle(background, null, renderRect);
            }
            var border = BorderThickness;
            var borderBrush = BorderBrush;
            // The background is still drawn when the thickness counts as zero, because this return
            // comes after it.
            if (border.IsZero()) {
                return;
            }
            // Brush precedence for the left and right sides is: the side's own brush, then the
            // vertical gradient, then BorderBrush. Top and bottom never use the gradient.
            var leftBorderBrush = LeftBorderBrush ?? GetVerticalGradientBrush() ?? borderBrush;
            var rightBorderBrush = RightBorderBrush ?? GetVerticalGradientBrush() ?? borderBrush;
            var topBorderBrush = TopBorderBrush ?? borderBrush;
            var bottomBorderBrush = BottomBorderBrush ?? borderBrush;
            // These rounded widths size the left and right bands and also feed TrimHorizontal, so
            // the top and bottom bands are cut by exactly the widths drawn.
            var leftDrawingIntrusion = useLayoutRounding ? RoundLayoutValueX(border.Left) : border.Left;
            var rightDrawingIntrusion = useLayoutRounding ? RoundLayoutValueX(border.Right) : border.Right;
            // A side is skipped when its brush is null or when EpsilonCompare does not rank its
            // thickness above zero.
            if (leftBorderBrush != null && EpsilonCompare.Compare(border.Left, 0) > 0) {
                dc.DrawRectangle(leftBorderBrush, null, new Rect(renderRect.Location, renderRect.Size).SetWidth(leftDrawingIntrusion));
            }
            if (rightBorderBrush != null && EpsilonCompare.Compare(border.Right, 0) > 0) {
                dc.DrawRectangle(rightBorderBrush, null, new Rect(renderRect.Location, renderRect.Size).ReduceToWidth(rightDrawingIntrusion));
            }

            renderRect = renderRect.TrimHorizontal(leftDrawingIntrusion, rightDrawingIntrusion);

            if (topBorderBrush != null && EpsilonCompare.Compare(border.Top, 0) > 0) {
                dc.DrawRectangle(topBorderBrush, null, new Rect(renderRect.Location, renderRect.Size).SetHeight(useLayoutRounding ? RoundLayoutValueY(border.Top) : border.Top));
            }
            if (bottomBorderBrush != null && EpsilonCompare.Compare(border.Bottom, 0) > 0) {
                dc.DrawRectangle(bottomBorderBrush, null, new Rect(renderRect.Location, renderRect.Size).ReduceToHeight(useLayoutRounding ? RoundLayoutValueY(border.Bottom) : border.Bottom));
            }
        }
        #endregion
        #region Internal methods
        /// <summary>
        /// Sums opposite sides, so a Thickness of (1,2,3,4) becomes Size(4,6).
        /// </summary>
        protected static Size HelperCollapseThickness(Thickness th) {
            return new Size(th.Left + th.Right, th.Top + th.Bottom);
        }

        /// <summary>
        /// Moves the origin by the left and top sides and shrinks the size by the Horizontal() and
        /// Vertical() totals. Width and height never go below zero, even when the thickness exceeds
        /// the rectangle.
        /// </summary>
        protected static Rect HelperDeflateRect(Rect rt, Thickness thick) {
            return new Rect(rt.Left + thick.Left,
                    rt.Top + thick.Top,
                    Math.Max(0.0, rt.Width - thick.Horizontal()),
                    Math.Max(0.0, rt.Height - thick.Vertical()));
        }

        /// <summary>
        /// Snaps value to a multiple of 1/dpiScale, where dpiScale = systemDpi /
        /// PixelConverter.BaseDpi. For example, at scale 1.5, 2.3 becomes 3.45, rounds to 3, and
        /// comes back as 2.0.
        /// </summary>
        private static double RoundLayoutValue(double value, double systemDpi) {
            double newValue;
            double dpiScale = systemDpi / PixelConverter.BaseDpi;

            // If DPI == 1, don't use DPI-aware rounding.
            if (!EpsilonCompare.Equals(dpiScale, 1.0)) {
                // Math.Round uses midpoint-to-even rounding, so exact halves go to the even
                // neighbour.
                newValue = Math.Round(value * dpiScale) / dpiScale;
                // If rounding produces a value unacceptable to layout (NaN, Infinity or MaxValue), use the original value.
                if (double.IsNaN(newValue) ||
                        double.IsInfinity(newValue) ||
                        newValue == double.MaxValue) {
                    newValue = value;
                }
            } else {
                // At scale 1 this is plain whole-pixel rounding; 0.5 gives 0 and 1.5 gives 2
                // because halves round to even.
                newValue = Math.Round(value);
            }

            return newValue;
        }

        /// <summary>
        /// The X variant uses the horizontal system DPI; RoundLayoutValueY uses the vertical one.
        /// </summary>
        protected static double RoundLayoutValueX(double value) {
            return RoundLayoutValue(value, PixelConverter.SystemDpiX);
        }

        protected static double RoundLayoutValueY(double value) {
            return RoundLayoutValue(value, PixelConverter.SystemDpiY);
        }
        #endregion
    }
}
