/*
 * Walks the cells of an ArrayReader, converting each one with the transformer only when Current is
 * read. The position starts at -1, MoveNext advances it while it stays below the count, and Reset
 * puts it back to -1.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;

namespace Storm.Ui
{
    public struct TableCellIterator<T> : IEnumerator<T>
    {
        private readonly Range _firstCell;
        private readonly int _count;
        private readonly RangeIndexer _indexer;
        private readonly CellTransformer<T> _cellTransformer;
        private int _index;

        public TableCellIterator(Range firstCell, int count, RangeIndexer rangeIndexer, CellTransformer<T> cellTransformer)
        {
            // A null cell or transformer is allowed only for a count of 0, which lets
            // ArrayReader.Empty be enumerated.
            if (firstCell == null && count != 0)
            {
                ExceptionHelpers.ThrowArgumentNull(nameof(firstCell));
            }

            ExceptionHelpers.ThrowIfNegative(count, nameof(count));

            if (cellTransformer == null && count != 0)
            {
                ExceptionHelpers.ThrowArgumentNull(nameof(cellTransformer));
            }

            _firstCell = firstCell;
            _count = count;
            _indexer = rangeIndexer;
            _cellTransformer = cellTransformer;
            _index = -1;
        }

        public T Current
        {
            get
            {
                // Rejects reads before the first successful MoveNext, when the position is still
                // -1.
                if (0 > _index || _index >= _count)
                {
                    ExceptionHelpers.ThrowInvalidOperation();
                }

                // Nothing is cached, so reading Current twice reads the cell from Excel twice.
                Range cell = _indexer(_firstCell, _index, 0);
                return _cellTransformer(cell);
            }
        }

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            int next = _index + 1;

            // With a count of 0 this is false on the first call.
            if (next < _count)
            {
                _index = next;

                return true;
            }

            return false;
        }

        public void Reset()
        {
            _index = -1;
        }

        public void Dispose()
        {
        }
    }
}
