/*
 * Single-column range: cells stack along the first coordinate, one per added cell.
 */
using System.Collections.Generic;

namespace Storm.Layout
{
    public class Column : OneDimensionalRangeImpl
    {
        public Column(int capacity = 10) : base(Direction.Column, capacity) { }

        public Column(IEnumerable<Cell> cells) : base(Direction.Column, cells) { }
    }
}
