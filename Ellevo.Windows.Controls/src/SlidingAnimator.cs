/*
 * Hosts its child inside a private ContainerVisual and can slide the content horizontally. Each
 * Try method snapshots the child, as it renders at the moment of the call, into a bitmap placed
 * one width to the side. It then animates this element's TranslateTransform X from one width back
 * to 0 over 0.2 seconds, so the live child slides in while the snapshot slides out. When the
 * animation completes, the snapshot is dropped and the element repaints. Logical and visual
 * parenting are handled separately: Child manages the logical link, and the ContainerVisual owns
 * the visual one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Collections;

namespace Ellevo.Windows.Controls {
    public class SlidingAnimator : Decorator {
        #region Visual children

        /// <summary>
        /// The only visual child is the ContainerVisual; the real child sits inside it, so index 0
        /// is the only valid index.
        /// </summary>
        protected override Visual GetVisualChild(int index) {
            if (index != 0) {
                throw new ArgumentOutOfRangeException("index");
            }
            return InternalVisual;
        }

        #endregion

        #region SlideToLeft

        /// <summary>
        /// The snapshot sits one width to the right, and the element starts shifted one width left,
        /// so the live child enters from the left while the snapshot leaves to the right. Sizes
        /// under one pixel truncate to 0, so this returns false and nothing moves.
        /// </summary>
        public bool TrySlideLeftToRight() {
            if ((int)ActualHeight > 0 && (int)ActualWidth > 0) {
                SetupAnimationImage(RenderSize.Width);
                var translateX = new DoubleAnimation(-RenderSize.Width, 0, new Duration(TimeSpan.FromSeconds(0.2)));
                translateX.Completed += OnAnimationCompleted;
                AnimationTransform.BeginAnimation(TranslateTransform.XProperty, translateX);
                return true;
            }
            return false;
        }

        /// <summary>
        /// This is the mirror of TrySlideLeftToRight: the snapshot sits one width to the left, and
        /// the element starts shifted one width right.
        /// </summary>
        public bool TrySlideRightToLeft() {
            if ((int)ActualHeight > 0 && (int)ActualWidth > 0) {
                SetupAnimationImage(left: -RenderSize.Width);
                var translateX = new DoubleAnimation(RenderSize.Width, 0, new Duration(TimeSpan.FromSeconds(0.2)));
                translateX.Completed += OnAnimationCompleted;
                AnimationTransform.BeginAnimation(TranslateTransform.XProperty, translateX);
                return true;
            }
            return false;
        }

        #endregion
        private double _imageLeft;
        private ImageSource _imageSource;

        /// <summary>
        /// Clearing the image and invalidating removes the snapshot once it has moved out of view.
        /// </summary>
        private void OnAnimationCompleted(object sender, EventArgs e) {
            _imageSource = null;
            InvalidateVisual();
        }

        private void SetupAnimationImage(double left) {
            // The bitmap uses 96 DPI and the truncated actual size, so fractional pixels of the
            // child are cut off.
            var rtb = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96d, 96d, PixelFormats.Default);
            rtb.Render(InternalChild);

            _imageLeft = left;
            _imageSource = rtb;
            InvalidateVisual();
        }
        /// <summary>
        /// An element's own drawing lies beneath its visual children. The snapshot sits beside the
        /// child rather than under it, so both stay visible during the slide.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext) {
            base.OnRender(drawingContext);

            if (_imageSource != null) {
                drawingContext.DrawImage(_imageSource, new Rect(new Point(_imageLeft, 0), RenderSize));
            }
        }

        #region Internal visual

        /// <summary>
        /// Reuses a TranslateTransform already in RenderTransform. Any other kind of
        /// RenderTransform is replaced by a new TranslateTransform.
        /// </summary>
        private TranslateTransform AnimationTransform {
            get {
                if (!(RenderTransform is TranslateTransform transform)) {
                    transform = new TranslateTransform();
                    RenderTransform = transform;
                }
                return transform;
            }
        }

        /// <summary>
        /// The child fills the whole arranged area with no inset.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeSize) {
            var c = InternalChild;
            if (c != null) {
                c.Arrange(new Rect(new Point(), arrangeSize));
            }

            return arrangeSize;
        }

        /// <summary>
        /// Reports the child's desired size directly, or 0x0 when there is no child.
        /// </summary>
        protected override Size MeasureOverride(Size constraint) {
            var c = InternalChild;
            if (c != null) {
                c.Measure(constraint);
                return c.DesiredSize;
            }
            return new Size();
        }

        protected override IEnumerator LogicalChildren {
            get {
                var childChainList = new[] { InternalChild };
                return childChainList.GetEnumerator();
            }
        }

        /// <summary>
        /// Stays 1 because the ContainerVisual is the only direct visual child, even when it holds
        /// nothing.
        /// </summary>
        protected override int VisualChildrenCount {
            get {
                return 1;
            }
        }

        /// <summary>
        /// Reads and writes the child as the first entry of the ContainerVisual. The setter clears
        /// the container first, so it holds at most one element.
        /// </summary>
        UIElement InternalChild {
            get {
                var visualChildren = InternalVisual.Children;
                if (visualChildren.Count > 0) {
                    return visualChildren[0] as UIElement;
                }
                return null;
            }
            set {
                var visualChildren = InternalVisual.Children;
                if (visualChildren.Count > 0) {
                    visualChildren.Clear();
                }
                visualChildren.Add(value);
            }
        }

        ContainerVisual _internalVisual;

        /// <summary>
        /// Created lazily and added as this element's visual child on first access; every later
        /// call returns the same instance.
        /// </summary>
        ContainerVisual InternalVisual {
            get {
                if (_internalVisual == null) {
                    _internalVisual = new ContainerVisual();
                    AddVisualChild(_internalVisual);
                }
                return _internalVisual;
            }
        }

        /// <summary>
        /// Setting the same child again does nothing. Otherwise the old child's logical link is
        /// removed, the new one is linked, it is placed in the container, and the element is
        /// measured again.
        /// </summary>
        public override UIElement Child {
            get {
                return InternalChild;
            }
            set {
                var oldChild = InternalChild;
                if (oldChild != value) {
                    RemoveLogicalChild(oldChild);
                    if (value != null) {
                        AddLogicalChild(value);
                    }

                    InternalChild = value;
                    // Invalidate layout
                    InvalidateMeasure();
                }
            }
        }
        #endregion
    }
}
