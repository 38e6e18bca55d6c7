/*
 * A row and column step, not both zero, that moves from one Excel range to another through
 * Range.Offset.
 */
using Microsoft.Office.Interop.Excel;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Storm.Ui
{
    public readonly struct CellOffset
    {
        public readonly int Row;
        public readonly int Column;

        public CellOffset(int rows, int columns)
        {
            // A zero step would give back the same position, so it is rejected.
            if (rows == 0 && columns == 0)
            {
                ExceptionHelpers.ThrowArgument("At least one offset must be non zero.");
            }

            Row = rows;
            Column = columns;
        }

        public Range Next(Range range)
        {
            return Next(range, this);
        }


        public static Range Next(Range range, in CellOffset offset)
        {
            return range.Offset[offset.Row, offset.Column];
        }
    }
}
