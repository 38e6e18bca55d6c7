/*
 * Wraps a Matrix table in a reader with zero or one top row, depending on whether column headers
 * are shown. From without info looks the info up from the first cell through TableFinder and
 * throws an argument exception when the cell is not a Matrix table.
 */
using QuadeRex.Diagnostics;
using System;
using Microsoft.Office.Interop.Excel;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    public sealed class MatrixTableReader : TableReader
    {
        MatrixTableReader(Range tableRange, ForwardCurveAndMatrixInfo info) : base(tableRange, false)
        {
            Info = info;
            TableTopRowsCount = info.Options.ColumnDisplay == ColumnDisplay.DontShowColumns ? 0 : 1;
        }

        public override int TableTopRowsCount { get; }

        public ForwardCurveAndMatrixInfo Info { get; }

        public static MatrixTableReader From(Range range)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));

            if (TableFinder.TryGetMatrixInfo(ExcelUtilities.FirstCell(range), out ForwardCurveAndMatrixInfo info))
                return From(range, info);

            throw ExceptionHelpers.CreateArgument(
                $"Given range ({range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]}) is not a Matrix table.");
        }

        public static MatrixTableReader From(Range range, ForwardCurveAndMatrixInfo info)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));
            ExceptionHelpers.ThrowIfNull(info, nameof(info));

            var firstCell = ExcelUtilities.FirstCell(range);

            // The table is square, sized from the first cell. For example, 5 rows with column
            // headers shown give a 6 by 6 range.
            int rows = info.NumberOfRows;
            if (info.Options.ColumnDisplay != ColumnDisplay.DontShowColumns) rows++;
            return new MatrixTableReader(firstCell.Resize[rows, rows], info);
        }
    }
}
