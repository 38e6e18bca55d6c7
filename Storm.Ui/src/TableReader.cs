/*
 * Base for reading a table stored in an Excel range: header rows at the top, optional bottom rows,
 * a key column first and data columns after it. A table laid out across columns is read through
 * the same logical API, because the constructor swaps the row and column accessors and the offset
 * order. Returned readers hold a start cell, a count and an indexer, and read cells only when
 * accessed.
 */
using Excel = Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    public abstract class TableReader
    {
        private static readonly RangeTransformer __rowsGetter = (Excel.Range r) => r.Rows;
        private static readonly RangeTransformer __columnsGetter = (Excel.Range r) => r.Columns;
        /// <summary>
        /// The direct indexer offsets by (row, column); the transposed one swaps them, so a logical
        /// row step moves across Excel columns.
        /// </summary>
        private static readonly RangeIndexer __indexer = (range, rowOffset, columnOffset) => range.Offset[rowOffset, columnOffset];
        private static readonly RangeIndexer __transposeIndexer = (range, rowOffset, columnOffset) => range.Offset[columnOffset, rowOffset];

        private readonly RangeTransformer _rowsGetter;
        private readonly RangeTransformer _columnsGetter;
        private readonly RangeIndexer _rowWiseIndexer;
        private readonly RangeIndexer _columnWiseIndexer;


        protected TableReader(Excel.Range tableRange, bool rowWise)
        {
            QuadeRex.Diagnostics.ExceptionHelpers.ThrowIfNull(tableRange, nameof(tableRange));

            FirstCell = ExcelUtilities.FirstCell(tableRange);

            TableRange = tableRange;

            // For a row-wise table logical rows are Excel rows; otherwise RowsCount counts Excel
            // columns and every logical (row, column) offset is applied as (column, row).
            IsRowWise = rowWise;

            (_rowsGetter, _columnsGetter, _rowWiseIndexer, _columnWiseIndexer) = rowWise ? (__rowsGetter, __columnsGetter, __indexer, __transposeIndexer) : (__columnsGetter, __rowsGetter, __transposeIndexer, __indexer);
        }

        public Excel.Range FirstCell { get; }

        public Excel.Range TableRange { get; }


        /// <summary>
        /// Read from Excel on every access.
        /// </summary>
        public int RowsCount => _rowsGetter(TableRange).Count;

        public int ColumnsCount => _columnsGetter(TableRange).Count;


        public bool IsRowWise { get; }

        public abstract int TableTopRowsCount { get; }

        public virtual int TableBottomRowsCount { get; } = 0;


        public bool IsReadOnly => true;


        /// <summary>
        /// Example: 10 logical rows with 1 top row and 0 bottom rows give 9 keys.
        /// </summary>
        public int KeyCount => RowsCount - TableTopRowsCount - TableBottomRowsCount;


        public ArrayReader<T> GetKeyColumn<T>(CellTransformer<T> transformer)
        {
            // Keys start right after the header rows in column 0; for a row-wise A1:D10 table with
            // one top row this reads A2 to A10.
            return KeyCount > 0 ? GetColumnFrom(0, TableTopRowsCount, transformer) : ArrayReader<T>.Empty;
        }


        public ArrayReader<T> GetDataColumn<T>(int column, CellTransformer<T> transformer)
        {
            // Data columns are numbered from 0 after the key column, so in a row-wise A1:D10 table
            // with one top row, column 0 reads B2 to B10.
            return KeyCount > 0 ? GetColumnFrom(column + 1, TableTopRowsCount, transformer) : ArrayReader<T>.Empty;
        }


        public ArrayReader<Excel.Range> GetRowCellsFrom(int row, int column = 0)
        {
            return GetRowFrom(row, column, CellTransformers.PassThrough);
        }

        public ArrayReader<Excel.Range> GetColumnCellsFrom(int column, int row = 0)
        {
            return GetColumnFrom(column, row, CellTransformers.PassThrough);
        }

        public ArrayReader<object> GetRowValuesFrom(int row, int column = 0)
        {
            return GetRowFrom(row, column, CellTransformers.Value2);
        }

        public ArrayReader<object> GetColumnValuesFrom(int column, int row = 0)
        {
            return GetColumnFrom(column, row, CellTransformers.Value2);
        }


        public ArrayReader<T> GetRowFrom<T>(int row, int column, CellTransformer<T> transformer)
        {
            ThrowIfOutOfRange(row, column);

            // The reader starts at the (row, column) cell and steps with the column-wise indexer,
            // which moves along the logical row to its last column.
            int count = ColumnsCount - column;

            return count == 0
                       ? ArrayReader<T>.Empty
                       : new ArrayReader<T>(_rowWiseIndexer(FirstCell, row, column), count, _columnWiseIndexer, transformer);
        }

        public ArrayReader<T> GetColumnFrom<T>(int column, int row, CellTransformer<T> transformer)
        {
            ThrowIfOutOfRange(row, column);

            // Bottom rows are excluded; a start row equal to the first bottom row gives a count of
            // 0 and the Empty reader.
            int count = RowsCount - row - TableBottomRowsCount;

            return count == 0
                       ? ArrayReader<T>.Empty
                       : new ArrayReader<T>(_rowWiseIndexer(FirstCell, row, column), count, _rowWiseIndexer, transformer);
        }

        private void ThrowIfOutOfRange(int row, int column)
        {
            QuadeRex.Diagnostics.ExceptionHelpers.ThrowIfIndexOutOfRange(row, RowsCount, "Invalid row.");
            QuadeRex.Diagnostics.ExceptionHelpers.ThrowIfIndexOutOfRange(column, ColumnsCount, "Invalid column.");
        }
    }
}
