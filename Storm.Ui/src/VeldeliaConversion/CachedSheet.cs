/*
 * Caches an Excel worksheet in memory, from A1 to the sheet's last cell. LoadSheet reads that
 * range in blocks of up to 2000 rows and keeps each block's values. For blocks that hold any
 * value, it also keeps the formula text of each cell whose value text differs from its formula
 * text. Trailing all-null blocks are dropped, and the row and column counts are taken from the
 * blocks that remain. GetValue maps a 1-based sheet row to its block and the offset inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using QuadeRex.Collections;
using Excel = Microsoft.Office.Interop.Excel;

namespace Storm.Ui.VeldeliaConversion
{
    public class CachedSheet : ICachedSheet
    {
        /// <summary>
        /// Shared by loading and by GetItem, so block boundaries always agree between the two.
        /// </summary>
        private const int DefaultRowsInBatch = 2000;
        public ICachedBook CachedBook { get; }
        public string SheetName { get; }
        public Excel.Worksheet Worksheet { get; }
        public Excel.Range WorkRange { get; }
        public int NumberRows { get; set; }
        public int NumberColumns { get; set; }
        private List<object[,]> ListValues { get; }
        public Dictionary<(int, int), string> Formulas { get; }
        public object GetValue(int row, int column) => GetItem(row, column, ListValues);

        /// <summary>
        /// Rows are 1-based and each block array is 1-based. Row 2000 gives block 0 with offset
        /// 2000, and row 2001 gives block 1 with offset 1. The column index is used unchanged.
        /// </summary>
        private object GetItem(int row, int column, List<object[,]> list)
        {
            var batchNumber = (row - 1) / DefaultRowsInBatch;

            return list[batchNumber][row - (batchNumber * DefaultRowsInBatch), column];
        }

        /// <summary>
        /// The work range is fixed here, but values and formulas are empty until LoadSheet runs.
        /// </summary>
        public CachedSheet(Excel.Worksheet worksheet, ICachedBook cachedBook)
        {
            ListValues = new List<object[,]>();
            Formulas = new Dictionary<(int, int), string>();
            Worksheet = worksheet;
            SheetName = worksheet.Name;
            var lastCell = Worksheet.Cells.SpecialCells(Excel.XlCellType.xlCellTypeLastCell);
            WorkRange = Worksheet.Range["A1", lastCell];
            CachedBook = cachedBook;
        }

        public void LoadSheet()
        {
            try
            {
                var activeRows = WorkRange.Rows.Count;
                var activeColumns = WorkRange.Columns.Count;
                LoadValuesAndFormulas(activeRows, activeColumns, Worksheet);
                // This is zero when every block was trimmed as empty.
                NumberColumns = ListValues.FirstOrDefault()?.GetLength(1) ?? 0;
                // This can be smaller than the work range's row count, because trailing empty
                // blocks are removed before counting.
                NumberRows = ListValues.Sum(v => v.GetLength(0));
            }
            catch (COMException ex) when (ex.HResult == -2147352566)
            {
                // For this specific COM error, cells are read one by one to name the failing ones.
                // If none fail, a general message carrying the COM text is thrown instead.
                var invalidCells = CheckCellsFormat();
                if (invalidCells.Any())
                {
                    throw new Exception(
                        $"The following cells in the sheet '{SheetName}' have an invalid format: {string.Join(", ", invalidCells)}");
                }
                throw new Exception($"The sheet {SheetName} has an invalid format. {ex.Message}");
            }
            catch (Exception e)
            {
                // Other failures are rethrown with the sheet name prepended. Exceptions raised in
                // the previous catch are not caught here.
                throw new Exception($"The sheet {SheetName} can not be cached. {e.Message}");
            }
        }

        private List<CellPointer> CheckCellsFormat()
        {
            // The last cell is looked up again rather than reusing WorkRange's bounds.
            var rows = Worksheet.Cells.SpecialCells(Excel.XlCellType.xlCellTypeLastCell).Row;
            var columns = Worksheet.Cells.SpecialCells(Excel.XlCellType.xlCellTypeLastCell).Column;

            var result = new List<CellPointer>();
            for (var row = 1; row <= rows; row++)
            {
                for (var column = 1; column <= columns; column++)
                {
                    try
                    {
                        // The value is read only to see whether the read throws, and it is then
                        // discarded.
                        var value = Worksheet.Cells[row, column].Value;
                    }
                    catch (COMException ex) when (ex.HResult == -2147352566)
                    {
                        result.Add(new CellPointer(this, row, column));
                    }
                }
            }
            return result;
        }

        private void LoadValuesAndFormulas(int rows, int columns, Excel.Worksheet worksheet)
        {
            var listBatchValues = new List<object[,]>();
            var rowsToProcess = rows;
            var initRow = 1;

            while (rowsToProcess > 0)
            {
                // Get rows
                var rowsInBatch = DefaultRowsInBatch > rowsToProcess ? rowsToProcess : DefaultRowsInBatch;

                // Read values
                var range = worksheet.Range[worksheet.Cells[initRow, 1], worksheet.Cells[(initRow - 1 + rowsInBatch), columns]];
                object[,] batchValues = null;
                // A single-cell range yields a scalar or null instead of an array. It is wrapped
                // in a 1-based 1x1 array so the indexing below still works.
                if (range.Value == null
                    || range.Value.GetType() != typeof(object[,]))
                {
                    batchValues = (object[,])Array.CreateInstance(typeof(object), new[] {1, 1}, new[] {1, 1});
                    batchValues[1, 1] = range.Value;
                }
                else
                {
                    batchValues = range.Value ?? (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 }); 
                }

                if (!IsEmptyBatch(batchValues))
                {
                    // Read formulas
                    object[,] formulaValues = null;
                    // Formulas get the same scalar-to-array wrapping as values.
                    if (range.Formula.GetType() != typeof(object[,]))
                    {
                        formulaValues = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
                        formulaValues[1, 1] = range.Formula;
                    }
                    else
                    {
                        formulaValues = range.Formula;
                    }

                    // Compare and add formulas
                    for (int i = 1; i <= rowsInBatch; i++)
                    {
                        for (int j = 1; j <= columns; j++)
                        {
                            // A cell showing 3 with formula "=1+2" is stored under its sheet row
                            // and column as "=1+2". Null cells are skipped, and so are cells whose
                            // value text equals their formula text.
                            if (batchValues[i, j] != null
                                && batchValues[i, j].ToString() != formulaValues[i, j]?.ToString())
                            {
                                Formulas.Add((initRow - 1 + i, j), formulaValues[i, j].ToString());
                            }
                        }
                    }
                }

                // add to main list
                listBatchValues.Add(batchValues);

                // Update to next batch
                rowsToProcess -= rowsInBatch;
                // The next block starts right after the rows just read.
                initRow += rowsInBatch;
            }

            // Remove free cells at the end of document
            var emptyBatchCount = listBatchValues
                .AsEnumerable<object[,]>().Reverse()
                .TakeWhile(batchValues => IsEmptyBatch(batchValues))
                .Count();

            // Only trailing empty blocks are removed, counted backwards from the end. Empty blocks
            // in the middle are kept so that block indexes stay aligned with row numbers in
            // GetItem.
            ListValues.AddRange(listBatchValues.Take(listBatchValues.Count - emptyBatchCount));
        }

        /// <summary>
        /// Returns true for a null array or for one whose every element is null.
        /// </summary>
        private static bool IsEmptyBatch(object[,] values)
        {
            if (values == null)
            {
                return true;
            }

            foreach (var value in values)
            {
                if (value != null)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
