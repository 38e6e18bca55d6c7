using System.Collections;
using System.Collections.Generic;

namespace Storm.Layout
{
    internal class TableArranger : IEnumerable<IRange>
    {
        private readonly Point _firstCell;
        private readonly bool _reverse;
        private readonly List<IRange> _ranges;

        /// <summary>
        /// Initializes a new instance of the <see cref="TableArranger"/> class.
        /// </summary>
        /// <param name="firstCell">The top left cell of the table. This is the cell for the Title of the symbols entries.</param>
        public TableArranger(Point firstCell, bool reverseLayout)
        {
            _firstCell = firstCell;
            _reverse = reverseLayout;
            _ranges = new List<IRange>();
        }

        public Point Origin => _firstCell;

        public IRange Arrange(IRange range, int xOffset, int yOffset)
        {
            var position = _firstCell.Offset(xOffset, yOffset);
            range.Position = position;
            if (_reverse)
            {
                range = range.Transpose(_firstCell);
            }
            _ranges.Add(range);
            return range;
        }

        public IEnumerator<IRange> GetEnumerator()
        {
            return _ranges.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
