using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    /// <summary>
    /// The cell at an offset from a table's first cell, row-wise or transposed.
    /// </summary>
    public delegate Range RangeIndexer(Range range, int rowOffset, int columnOffset);
}
