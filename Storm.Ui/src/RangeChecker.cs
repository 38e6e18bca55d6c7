using Microsoft.Office.Interop.Excel;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Whether a layout range fits in the grid of a workbook's sheets (<see cref="UglyAutoFitHack"/>), before anything is written.
    /// </summary>
    internal sealed class RangeChecker
    {
        private readonly int _rows;
        private readonly int _columns;

        public RangeChecker(Workbook workbook)
        {
            Worksheet sheet = workbook.Worksheets[1];
            _rows = sheet.Rows.Count;
            _columns = sheet.Columns.Count;
        }

        public bool IsValid(IRange range) =>
            range.Position.X >= 0 && range.Position.Y >= 0 &&
            range.Position.X + range.Height <= _rows && range.Position.Y + range.Width <= _columns;
    }
}
