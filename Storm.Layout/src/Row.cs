/*
 * Single-row range: cells line up along the second coordinate, one per added cell.
 */
using System.Collections.Generic;

namespace Storm.Layout
{
    public class Row : OneDimensionalRangeImpl
    {
        public Row(int capacity = 10) : base(Direction.Row, capacity) { }

        public Row(IEnumerable<Cell> cells) : base(Direction.Row, cells) { }
    }
}
