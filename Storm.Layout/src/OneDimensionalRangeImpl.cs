/*
 * Stores the cells of a range one cell thick, oriented by Direction. However cells are added or
 * set, they get their Position and Parent assigned. A Column puts the list index in the first
 * coordinate and a Row puts it in the second, with the other coordinate 0. Width and Height come
 * from the count and the orientation.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Storm.Layout
{
    public class OneDimensionalRangeImpl : TransformableRange, OneDimensionalRange, IEnumerable<Cell>
    {
        private readonly Direction _direction;
        private readonly List<Cell> _cells;

        public OneDimensionalRangeImpl(Direction direction, int capacity)
        {
            _direction = direction;
            _cells = new List<Cell>(capacity);
        }

        /// <summary>
        /// Sizes the list from Count() and hands each cell to Add so it gets its position and
        /// parent.
        /// </summary>
        public OneDimensionalRangeImpl(Direction direction, IEnumerable<Cell> cells)
        {
            _direction = direction;
            _cells = new List<Cell>(cells.Count());
            cells.Iter(cell => Add(cell));
        }

        public void Add(Cell cell)
        {
            // The null placeholder grows the list first, so the indexer can assign the cell
            // together with its position and parent.
            _cells.Add(null);
            this[_cells.Count - 1] = cell;
        }

        public int Length { get { return _cells.Count; } }

        public Cell this[int i]
        {
            get
            {
                return _cells[i];
            }
            set
            {
                // Example: index 3 gives Point(3, 0) in a Column and Point(0, 3) in a Row. The
                // value must not be null, since its Position and Parent are set right after.
                var x = (_direction == Direction.Row) ? 0 : i;
                var y = (_direction == Direction.Row) ? i : 0;

                _cells[i] = value;
                _cells[i].Position = new Point(x, y);
                _cells[i].Parent = this;
            }
        }

        public override int Width
        {
            get { return _direction == Direction.Row ? _cells.Count : 1; }
        }

        public override int Height
        {
            get { return _direction == Direction.Row ? 1 : _cells.Count; }
        }

        /// <summary>
        /// A Row swaps the coordinates so the list index always comes from the coordinate along the
        /// range; the other coordinate is not checked. The setter stores the position as passed,
        /// before the swap.
        /// </summary>
        public override Cell this[int x, int y]
        {
            get
            {
                if (_direction == Direction.Row)
                {
                    LayoutUtils.Swap(ref x, ref y);
                }

                return _cells[x];
            }
            set
            {
                var position = new Point(x, y);

                if (_direction == Direction.Row)
                {
                    LayoutUtils.Swap(ref x, ref y);
                }

                _cells[x] = value;
                _cells[x].Position = position;
                _cells[x].Parent = this;
            }
        }

        public IEnumerator<Cell> GetEnumerator()
        {
            return _cells.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
