/*
 * Wraps a Forward curve table in a reader that keeps its ForwardCurveAndMatrixInfo. From validates
 * its arguments, finding the info from the first cell through TableFinder when none is given and
 * throwing an argument exception when that fails. ReaderFrom derives the table extent from the
 * info and the quotes direction.
 */
using QuadeRex.Diagnostics;
using System;
using Microsoft.Office.Interop.Excel;
using Storm.Layout;

namespace Storm.Ui
{
    public sealed class ForwardCurveTableReader : TableReader
    {
        public ForwardCurveTableReader(Range tableRange, Layout.ForwardCurveAndMatrixInfo curveInfo, bool rowWise) :
            base(tableRange, rowWise)
        {
            this.Info = curveInfo;
        }

        public Layout.ForwardCurveAndMatrixInfo Info { get; }

        public override int TableTopRowsCount { get; }

        public static ForwardCurveTableReader From(Range tableRange)
        {
            ExceptionHelpers.ThrowIfNull(tableRange, nameof(tableRange));

            if (!TableFinder.TryGetForwardCurveInfo(ExcelUtilities.FirstCell(tableRange),
                out Layout.ForwardCurveAndMatrixInfo curveInfo)) throw ExceptionHelpers
                .CreateArgument(
                    $"Given range {tableRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]} is not a Forward curve table.");
            return ReaderFrom(tableRange, curveInfo);
        }

        public static ForwardCurveTableReader From(Range tableRange, Layout.ForwardCurveAndMatrixInfo info)
        {
            ExceptionHelpers.ThrowIfNull(tableRange, nameof(tableRange));
            ExceptionHelpers.ThrowIfNull(info, nameof(info));
            return ReaderFrom(tableRange, info);
        }

        static ForwardCurveTableReader ReaderFrom(Range range, Layout.ForwardCurveAndMatrixInfo curveInfo)
        {
            var firstCell = ExcelUtilities.FirstCell(range);

            // One row is added when columns are shown, and another when curve dates sit in a
            // separate row. Example: 12 rows with both give 14. With SymbolsInRow and 3 result
            // leafs, rows and columns swap to 3 and 14.
            int rows = curveInfo.NumberOfRows;
            if (curveInfo.Options.ColumnDisplay != ColumnDisplay.DontShowColumns) rows++;

            int columns = curveInfo.NumberOfResultLeafs;
            if (curveInfo.CurveDatesInSeparateRow) rows++;
            // rowWise is both the swap condition and the orientation flag handed to the base
            // constructor.
            bool rowWise = curveInfo.Options.QuotesDirection == QuotesDirection.SymbolsInRow;
            if (rowWise)
            {
                int l = columns;
                columns = rows;
                rows = l;
            }

            // The range spans from the first cell to the cell offset by rows and columns, on the
            // worksheet that owns the given range.
            var tableRange = ((Worksheet)range.Parent).Range[firstCell, firstCell.Offset[rows, columns]];
            return new ForwardCurveTableReader(tableRange, curveInfo, rowWise);
        }
    }
}
