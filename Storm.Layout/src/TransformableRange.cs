/*
 * A rectangular grid of cells with a position, format and conditional formats, plus transpose and
 * rotate operations. TwoDimensionalRange stores the cells in a [row, column] array. Its indexer
 * stamps each stored cell with its coordinates and parent, which CellReference later reads to
 * compute addresses. From joins ranges of equal height side by side.
 */
using System.Collections.Generic;
using System.Linq;

namespace Storm.Layout
{
    public abstract class TransformableRange : IRange
    {
        #region Abstract

        public abstract int Width { get; }
        public abstract int Height { get; }
        public abstract Cell this[int x, int y] { get; set; }

        #endregion

        public TransformableRange()
        {
            Format = RangeFormat.GetDefault();
            Conditions = new List<FormatCondition>();
        }

        #region ContentOrigin Members

        public Point Position { get; set; }

        #endregion

        #region IRange Members

        public RangeFormat Format { get; set; }
        public List<FormatCondition> Conditions { get; set; }

        #endregion

        #region Additional Members

        public bool IsTransposed { get; private set; }

        #endregion

        #region ITransform Members

        public IRange Transpose(Point origin)
        {
            // Width and height swap, and IsTransposed flips, so transposing twice restores the
            // flag. The Conditions list is the same list object, so adding a condition to either
            // range affects both.
            var range = new TwoDimensionalRange(Height, Width)
                {
                    IsTransposed = !IsTransposed,
                    Format = Format,
                    Conditions = Conditions
                };
            if (Position != null)
            {
                // The position is reflected around origin, as Point.Transpose shows.
                range.Position = Position.Transpose(origin);
            }

            for (int y = 0; y < Height; ++y)
            {
                for (int x = 0; x < Width; ++x)
                {
                    // Each cell object moves into the new range. The indexer then resets its
                    // Position and Parent, so those cells point at the new range afterwards.
                    range[x, y] = this[y, x];
                }
            }

            return range;
        }

        public void Rotate()
        {
            // Swaps row i with row Height-1-i in every column, flipping the grid top to bottom.
            // With a height of 5, rows 0↔4 and 1↔3 swap and row 2 stays.
            for (int i = 0; i < Height / 2; ++i)
            {
                for (int j = 0; j < Width; ++j)
                {
                    RangeExtensions.Swap(this, new Point(i, j), new Point(Height - i - 1, j));
                }
            }
        }

        public virtual bool IsMerged
        {
            get { return false; }
        }
        #endregion
    }

    public class TwoDimensionalRange : TransformableRange
    {
        private readonly Cell[,] _cells;

        public TwoDimensionalRange(int width, int height)
        {
            // The array is [height, width], so the indexer's first argument is the row and the
            // second the column.
            _cells = new Cell[height, width];
            for (int i = 0; i < height; ++i)
            {
                for (int j = 0; j < width; ++j)
                {
                    // Every slot starts as a cell holding an empty string value, so no slot is
                    // null.
                    this[i, j] = Cell.From(string.Empty);
                }
            }
        }

        #region Overrides of TransformableRange

        public override int Width
        {
            get { return _cells.GetLength(1); }
        }

        public override int Height
        {
            get { return _cells.GetLength(0); }
        }

        public override Cell this[int x, int y]
        {
            get { return _cells[x, y]; }
            set
            {
                _cells[x, y] = value;
                // Storing a cell overwrites its Position and Parent. Storing null throws here.
                _cells[x, y].Position = new Point(x, y);
                _cells[x, y].Parent = this;
            }
        }
        #endregion

        public static TwoDimensionalRange From(IEnumerable<IRange> ranges)
        {
            // Only the first range's height is used, so every range must share it. An empty
            // sequence makes First throw.
            var height = ranges.Select(range => range.Height).Distinct().First();
            var totalWidth = ranges.Sum(range => range.Width);
            var result = new TwoDimensionalRange(totalWidth, height);
            for (int i = 0; i < height; ++i)
            {
                int c = 0;
                foreach (var range in ranges)
                {
                    for (int j = 0; j < range.Width; ++j)
                    {
                        // With widths 2 and 3, row i takes columns 0–1 from the first range and
                        // 2–4 from the second. The moved cells are reparented to the result.
                        result[i, c++] = range[i, j];
                    }
                }
            }

            return result;
        }
    }
}
