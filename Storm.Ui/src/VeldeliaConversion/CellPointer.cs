/*
 * Locates one cell of a cached sheet by row and column, reading its value and formula from the
 * cache and giving the matching Excel range and letter-number address.
 */
namespace Storm.Ui.VeldeliaConversion
{

    public class CellPointer
    {
        public ICachedSheet Sheet { get; }
        public int Row { get; }
        public int Column { get; }

        public object Value => this.Sheet.GetValue(this.Row, this.Column);

        /// <summary>
        /// Null when the cache has no formula for this cell.
        /// </summary>
        public string Formula => this.Sheet.Formulas.TryGetValue((this.Row, this.Column), out var formula)
            ? formula
            : null;

        /// <summary>
        /// Row and Column go straight into Excel's 1-based Cells indexer.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range Range => this.Sheet.Worksheet.Cells[this.Row, this.Column];
        public string ExcelPosition => $"{AuxTools.GetExcelColumnName(this.Column)}{this.Row}";
        public override string ToString() => this.ExcelPosition;

        public CellPointer(ICachedSheet sheet, int row, int column)
        {
            this.Sheet = sheet;
            this.Row = row;
            this.Column = column;
        }
    }
}
