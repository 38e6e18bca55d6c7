using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    /// <summary>
    /// A part of a range, such as its rows or its columns.
    /// </summary>
    public delegate Range RangeTransformer(Range range);
}
