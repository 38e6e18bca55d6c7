/*
 * Lays out children in equal-sized cells, filling each column top to bottom before moving right.
 * Measure resolves the row and column counts into the private fields, measures every child against
 * one cell, and requests the largest child size times the grid dimensions. Arrange reads those
 * same fields, so it relies on measure having run first. Collapsed children take no cell, both
 * when counting cells and when placing them.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
    public class ColumnMajorUniformGrid : Panel
	{
        public Int32 Columns
        {
            get { return (Int32) GetValue(ColumnsProperty); }
            set { SetValue(ColumnsProperty, value); }
        }
        public Int32 Rows
        {
            get { return (Int32) GetValue(RowsProperty); }
            set { SetValue(RowsProperty, value); }
        }

        #region Dependency Properties

        /// <summary>
        /// Zero means the count is inferred from the children in UpdateComputedValues; the validate
        /// callback rejects only negatives, and any change re-runs measure.
        /// </summary>
        public static readonly DependencyProperty ColumnsProperty =
			DependencyProperty.Register("Columns", typeof(Int32), typeof(ColumnMajorUniformGrid),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure), new ValidateValueCallback(ValidateColumns));

        public static readonly DependencyProperty RowsProperty =
            DependencyProperty.Register("Rows", typeof(Int32), typeof(ColumnMajorUniformGrid),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure), new ValidateValueCallback(ValidateRows));

        #endregion Dependency Properties

        #region properties

        protected override Size MeasureOverride(Size constraint)
        {
            // given the constraints, compute how big each cell will be
            UpdateComputedValues();

            // measure how big cells want to be, and set them the cell size
            Size size = new Size(constraint.Width / _columns, constraint.Height / _rows);
            double maxWidth = 0.0;
            double maxHeight = 0.0;

            foreach (UIElement child in InternalChildren)
            {
                child.Measure(size);
                Size statistics = child.DesiredSize;
                if (maxWidth < statistics.Width)
                    maxWidth = statistics.Width;
                if (maxHeight < statistics.Height)
                    maxHeight = statistics.Height;
            }

            // Every cell gets the largest desired width and height seen, e.g. children of 40x20
            // and 30x50 in 2 columns and 3 rows request 80x150.
            return new Size(maxWidth * _columns, maxHeight * _rows);
        }


        protected override Size ArrangeOverride(Size arrangeSize)
        {
        	var childBounds = new Rect(0.0, 0.0, arrangeSize.Width / _columns, arrangeSize.Height / _rows);
        	// Holds the cell height, the step by which the cursor moves down after each placed
        	// child.
        	var columnWidth = childBounds.Height;
        	// Wrapping one unit before the bottom stops a Y that rounding leaves just under the
        	// height from opening an extra cell; with height 300 and 3 rows, Y reaches 300 >= 299
        	// after the third child and the fourth starts the next column.
        	var testBounds = arrangeSize.Height - 1.0;

            foreach (UIElement child in InternalChildren)
            {
                child.Arrange(childBounds);
            	// Collapsed children are still arranged, but the cursor does not move, so the next
            	// visible child takes the same cell.
            	if (child.Visibility == Visibility.Collapsed) continue;

            	childBounds.Y += columnWidth;
            	if (childBounds.Y >= testBounds)
            	{
            		childBounds.X += childBounds.Width;
            		childBounds.Y = 0;
            	}
            }
            return arrangeSize;
        }

        private static bool ValidateColumns(object columns) => (Int32) columns >= 0;
        private static bool ValidateRows(object rows) => (Int32) rows >= 0;
        
        private void UpdateComputedValues()
        {
            _columns = Columns;
            _rows = Rows;

            if (_rows == 0 || _columns == 0)
            {
            	var nonCollapsedCount = 0;
				foreach (UIElement child in InternalChildren)
                    if (child.Visibility != Visibility.Collapsed) nonCollapsedCount++;

                // if all children are collapsed, treat as if there was one non-collapsed
                if (nonCollapsedCount == 0)
					nonCollapsedCount = 1;

                // if only one of Rows or Columns is set, infer the other
                if (_rows == 0)
                {
                    if (_columns > 0)
                    {
                        // Ceiling division: 7 children in 3 columns gives (7 + 2) / 3 = 3 rows.
                        _rows = (nonCollapsedCount + (_columns - 1)) / _columns;
                    }
                    else
                    {
                        // neither are set, use the smallest square grid that fits all children
                        _rows = (int) Math.Sqrt(nonCollapsedCount);
                        // Square root rounded up: 7 children give sqrt 2.64 truncated to 2, and 4
                        // < 7 bumps it to 3, a 3x3 grid.
                        if (_rows * _rows < nonCollapsedCount)
                            _rows++;
                        _columns = _rows;
                    }
                }
                else if (_columns == 0)
                {
                    _columns = (nonCollapsedCount + (_rows - 1)) / _rows;
                }
            }
        }
        #endregion properties

        private int _rows, _columns;
	}
}
