using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using QuadeRex;

namespace Ellevo.Windows.Controls {

    /// <summary>Displays a single line in a <see cref="DragDropArea"/> that shows where an item
    /// will be inserted.</summary>
    public class DragDropInsertionAdorner : ThunderBaseAdorner
    {
        /// <summary>Create a new instance of a <see cref="DragDropInsertionAdorner"/>.</summary>
        /// <param name="adornedElement">The element to adorn.</param>
        /// <param name="adornerLayer">The <see cref="AdornerLayer"/> that will take ownership
        /// of the adorner.</param>
        /// <param name="orientation">The orientation of the line in the adorner.</param>
        /// <param name="insertAfter">True if the line should be rendered after the mouse, false otherwise.</param>
        /// <param name="pen">The <see cref="Pen"/> used to draw the line.</param>
        public DragDropInsertionAdorner(UIElement adornedElement,
                                        AdornerLayer adornerLayer,
                                        Orientation orientation,
                                        bool insertAfter,
                                        Pen pen = null)
            : base(adornedElement, adornerLayer)
        {
            _orientation = orientation;
            _insertAfter = insertAfter;
            _pen = pen ?? DefaultPen;
            _insertOffset = 0;
        }

        /// <summary>Gets the default style for the line.</summary>
        public static Pen DefaultPen => ItemsControlDragDropHelper.DefaultAdornerPen;

        /// <summary>Gets / sets the <see cref="Pen"/> used to draw the line.</summary>
        public Pen Pen
        {
            get
            {
                return _pen;
            }
            set
            {
                _pen = value ?? DefaultPen;
            }
        }

        /// <summary>Gets / sets the orientation of the line in the adorner.</summary>
        public Orientation Orientation
        {
            get
            {
                return _orientation;
            }
            set
            {
                if (value != _orientation)
                {
                    _orientation = value;
                    InvalidateVisual();
                }
            }
        }

        /// <summary>Gets / sets if the line should be rendered after (below) the mouse.</summary>
        public bool InsertAfter
        {
            get
            {
                return _insertAfter;
            }
            set
            {
                if (value != _insertAfter)
                {
                    _insertAfter = value;
                    InvalidateVisual();
                }
            }
        }

        /// <summary>Gets / sets the insert offset - an offset along the orientation axis at which
        /// the line is drawn.</summary>
        public double InsertOffset
        {
            get
            {
                return _insertOffset;
            }
            set
            {
                if (!EpsilonCompare.Equals(value, _insertOffset, 1e-09))
                {
                    _insertOffset = value;
                    InvalidateVisual();
                }
            }
        }

        /// <summary>Make the geometry for the arrow head of the insert line.</summary>
        private static PathGeometry MakeArrowGeometry()
        {
            var pathFigure = new PathFigure();
            pathFigure.StartPoint = new Point(4, 0);
            pathFigure.Segments.Add(MakeLine(0, -4));
            pathFigure.Segments.Add(MakeLine(0, 4));
            pathFigure.Segments.Add(MakeLine(4, 0));
            pathFigure.Freeze();

            var pathGeometry = new PathGeometry();
            pathGeometry.Figures.Add(pathFigure);
            return pathGeometry;
        }

        /// <summary>Convenience wrapper to create a line pathsegment.</summary>
        private static LineSegment MakeLine(double x, double y)
        {
            var segment = new LineSegment(new Point(x, y), false);
            segment.Freeze();
            return segment;
        }

        /// <summary>Called when the adorner needs to be rendered.</summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var element = AdornedElement;
            var (pt1, pt2) = GetLinePoints(element.RenderSize);
            drawingContext.DrawLine(_pen, pt1, pt2);

            DrawArrow(drawingContext, pt1, _orientation == Orientation.Vertical ? 0 : 90);
            DrawArrow(drawingContext, pt2, _orientation == Orientation.Vertical ? 180 : -90);
        }

        /// <summary>Calculate the positions of the tips of the arrow.</summary>
        private (Point, Point) GetLinePoints(Size renderSize)
        {
            Point pt1 = default, pt2 = default;
            if (_orientation == Orientation.Vertical)
            {
                pt2.Y = _insertOffset;
                if (_insertAfter)
                {
                    pt1.Y = _insertOffset + renderSize.Height;
                    pt2 = new Point(renderSize.Width, pt1.Y);
                }
                else
                {
                    pt1.Y = _insertOffset;
                    pt2.X = renderSize.Width;
                }
            }
            else
            {
                pt2.X = _insertOffset;
                if (_insertAfter)
                {
                    pt1.X = _insertOffset + renderSize.Width;
                    pt2 = new Point(pt1.X, renderSize.Height);
                }
                else
                {
                    pt1.X = _insertOffset;
                    pt2.Y = renderSize.Height;
                }
            }

            return (pt1, pt2);
        }

        /// <summary>Draw an arrow tip to the line.</summary>
        private void DrawArrow(DrawingContext dc, Point tip, double angle)
        {
            dc.PushTransform(new TranslateTransform(tip.X, tip.Y));
            dc.PushTransform(new RotateTransform(angle));
            try
            {
                dc.DrawGeometry(_pen.Brush, null, __arrowPath);
            }
            finally
            {
                dc.Pop();
                dc.Pop();
            }
        }

        private Orientation _orientation;
        private bool _insertAfter;
        private Pen _pen;
        private double _insertOffset;

        /// <summary>Stores the arrow tip geometry. Requires some initialisation
        /// so it's done in the static ctor.</summary>
        private static readonly PathGeometry __arrowPath;

        static DragDropInsertionAdorner()
        {
            __arrowPath = MakeArrowGeometry();
            __arrowPath.Freeze();
        }
    }
}
