/*
 * Presents a run of Excel cells as a read-only list. Each element is found by asking the
 * RangeIndexer for the cell at that offset from the first cell, then converting it with the
 * CellTransformer. Nothing is cached, so every index or enumeration step reads the worksheet
 * again. Enumeration passes the same four values to TableCellIterator.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;

namespace Storm.Ui
{
    public readonly struct ArrayReader<T> : IReadOnlyList<T>
    {
        private readonly Range _firstCell;
        private readonly int _count;
        private readonly RangeIndexer _indexer;
        private readonly CellTransformer<T> _cellTransformer;

        public ArrayReader(Range cell, int count, RangeIndexer rangeIndexer, CellTransformer<T> cellTransformer)
        {
            ExceptionHelpers.ThrowIfNull(cell, nameof(cell));
            ExceptionHelpers.ThrowIfNull(cellTransformer, nameof(cellTransformer));

            _firstCell = cell;
            _count = count;
            _indexer = rangeIndexer;
            _cellTransformer = cellTransformer;
        }

        public int Count => _count;

        /// <summary>
        /// Built by the default constructor, so the cell, indexer and transformer are null and the
        /// count is 0; TableCellIterator accepts nulls for a count of 0, so enumerating it yields
        /// nothing.
        /// </summary>
        public static ArrayReader<T> Empty { get; } = new ArrayReader<T>();

        public T this[int index]
        {
            get
            {
                ExceptionHelpers.ThrowIfIndexOutOfRange(index, _count);

                // The column offset is always 0; the indexer alone decides whether the index moves
                // down a column or along a row.
                Range cell = _indexer(_firstCell, index, 0);

                return _cellTransformer(cell);
            }
        }

        public TableCellIterator<T> GetEnumerator()
        {
            return new TableCellIterator<T>(_firstCell, _count, _indexer, _cellTransformer);
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString()
        {
            // Enumerates through the interface, so building the text reads every cell.
            return string.Join(", ", this);
        }
    }
}
