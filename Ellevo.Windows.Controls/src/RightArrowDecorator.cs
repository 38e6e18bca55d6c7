using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls {
    public class RightArrowDecorator : Decorator {
        #region public

        #region Padding

        /// <summary>
        /// Padding Dependency Property
        /// </summary>
        public static DependencyProperty PaddingProperty;

        #endregion

        #region Background

        /// <summary>
        /// Background Dependency Property
        /// </summary>
        public static DependencyProperty BackgroundProperty;

        /// <summary>
        /// Gets or sets the Background property.  This dependency property 
        /// indicates the background brush of the element.
        /// </summary>
        public Brush Background {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        #endregion

        #region BorderBrush
        /// <summary>
        /// BorderBrush Dependency Property
        /// </summary>
        public static DependencyProperty BorderBrushProperty;
        /// <summary>
        /// Gets or sets the BorderBrush property.  This dependency property 
        /// indicates the brush used to fill the border of the DOM border.
        /// </summary>
        public Brush BorderBrush {
            get { return (Brush)GetValue(BorderBrushProperty); }
            set { SetValue(BorderBrushProperty, value); }
        }
        #endregion

        #region BorderThickness

        /// <summary>
        /// BorderThickness Dependency Property
        /// </summary>
        public static DependencyProperty BorderThicknessProperty;

        /// <summary>
        /// Gets or sets the BorderThickness property.
        /// </summary>
        public double BorderThickness {
            get { return (double)GetValue(BorderThicknessProperty); }
            set { SetValue(BorderThicknessProperty, value); }
        }
        #endregion

        #region Padding
        /// <summary>
        /// Gets or sets the Padding property.  This dependency property 
        /// indicates how much padding has added to the Child of this decorator
        /// </summary>
        public Thickness Padding {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }
        #endregion

        #region Static Constructor
        static RightArrowDecorator() {
            PaddingProperty = Border.PaddingProperty.AddOwner(typeof(RightArrowDecorator));

            BackgroundProperty = Panel.BackgroundProperty.AddOwner(
                        typeof(RightArrowDecorator));
            BorderBrushProperty = Border.BorderBrushProperty.AddOwner(
                    typeof(RightArrowDecorator));

            BorderThicknessProperty = System.Windows.Shapes.Shape.StrokeThicknessProperty.AddOwner(
                    typeof(RightArrowDecorator));
        }
        #endregion
        #endregion
        #region OnRender

        private static Size ThicknessToSize(Thickness th) {
            return new Size(th.Left + th.Right, th.Top + th.Bottom);
        }

        private static Size MeasureArrow(Size size) {
            return new Size(size.Width + size.Height / 2, size.Height);
        }

        /// <summary>
        /// Measurement override. Implements desired size measuring.
        /// </summary>
        /// <param name="constraint">Constraint size is an "upper limit" that return value should not exceed.</param>
        /// <returns>The Decorator's desired size.</returns>
        protected override Size MeasureOverride(Size constraint) {
            var insets = new Size((Padding.Left + Padding.Right) + BorderThickness * 2,
                                    (Padding.Top + Padding.Bottom) + BorderThickness * 2);

            var child = this.Child;

            if (child == null) {
                return MeasureArrow(insets);
            }

            if (Double.IsInfinity(constraint.Width) && Double.IsInfinity(constraint.Height)) {
                child.Measure(constraint);
                return MeasureArrow(new Size(child.DesiredSize.Width + insets.Width, child.DesiredSize.Height + insets.Height));
            } else {
                double w = Double.IsInfinity(constraint.Height) ? constraint.Width - insets.Width : constraint.Width - constraint.Height / 2 - insets.Width;
                double h = constraint.Height - insets.Height;
                var availableSize = new Size(Math.Max(0, w), Math.Max(0, h));
                child.Measure(availableSize);
                var desiredSize = new Size(child.DesiredSize.Width + insets.Width, child.DesiredSize.Height + insets.Height);
                return MeasureArrow(desiredSize);
            }
        }

        /// <summary>
        /// Content arrangement.
        /// </summary>
        /// <param name="arrangeSize">Size that RightArrowDecorator will assume to position it's children.</param>
        protected override Size ArrangeOverride(Size arrangeSize) {
            var child = this.Child;
            if (child == null) {
                return arrangeSize;
            }

            var insets = new Size((Padding.Left + Padding.Right) + BorderThickness * 2,
                                    (Padding.Top + Padding.Bottom) + BorderThickness * 2);
            double w = arrangeSize.Width - arrangeSize.Height / 2 - insets.Width;
            double h = arrangeSize.Height - insets.Height;
            child.Arrange(new Rect(Padding.Left + BorderThickness, Padding.Top + BorderThickness, Math.Max(0, w), Math.Max(0, h)));
            return arrangeSize;
        }

        /// <summary>
        /// Actual painting is done here.
        /// </summary>
        /// <param name="dc">Drawing context for DOM element.</param>
        protected override void OnRender(DrawingContext dc) {
            var background = this.Background;
            if (background == null) {
                return;
            }
            var renderSize = RenderSize;
            double width = renderSize.Width;
            double height = renderSize.Height;

            double backgroundMargin = BorderThickness / 2;
            double outerX = width - height / 2 - backgroundMargin;

            var geometry = new PathGeometry();
            var figure = new PathFigure { StartPoint = new Point(backgroundMargin, backgroundMargin) };
            figure.Segments.Add(new LineSegment(new Point(backgroundMargin, backgroundMargin), true /* is stroked */));
            figure.Segments.Add(new LineSegment(new Point(outerX, backgroundMargin), true /* is stroked */));
            figure.Segments.Add(new LineSegment(new Point(width - backgroundMargin, height / 2), true /* is stroked */));
            figure.Segments.Add(new LineSegment(new Point(outerX, height - backgroundMargin), true /* is stroked */));
            figure.Segments.Add(new LineSegment(new Point(backgroundMargin, height - backgroundMargin), true /* is stroked */));
            figure.Segments.Add(new LineSegment(new Point(backgroundMargin, backgroundMargin), true /* is stroked */));
            geometry.Figures.Add(figure);
            var border = BorderBrush == null ? null : FreezeHelper.GetFrozen(new Pen(BorderBrush, BorderThickness));
            dc.DrawGeometry(background, border, geometry);
        }
        #endregion
    }
}
