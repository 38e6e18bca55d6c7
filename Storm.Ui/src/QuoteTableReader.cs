/*
 * Reads Quote tables and defines QuoteTableInfo, the settings PropertyStore loads from a stored
 * options string. From without info gets the options from the first cell via TableFinder, loads
 * them into a new QuoteTableInfo and continues with the overload that sizes the range.
 */
using System;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;
using Storm.Layout;

namespace Storm.Ui
{
    public sealed class QuoteTableReader : TableReader
    {
        private QuoteTableReader(Range tableRange, QuoteTableInfo info, bool rowWise) :
            base(tableRange, rowWise)
        {
            this.Info = info;
        }

        public QuoteTableInfo Info { get; }

        public override int TableTopRowsCount => 1;

        public static QuoteTableReader From(Range range)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));

            if (!TableFinder.TryGetQuoteInfo(ExcelUtilities.FirstCell(range), out var options))
                throw ExceptionHelpers.CreateArgument(
                    $"Given range {range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]} is not a Quote table.");

            var info = new QuoteTableInfo();
            PropertyStore.Load(info, options);
            return From(range, info);
        }

        public static QuoteTableReader From(Range range, QuoteTableInfo info)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));
            ExceptionHelpers.ThrowIfNull(info, nameof(info));

            var firstCell = ExcelUtilities.FirstCell(range);

            // The table has one header row plus one per result leaf, against one key column plus
            // one per result field. A null ResultFields counts as none. Example: 4 leafs and 3
            // fields give 5 rows by 4 columns, swapped to 4 by 5 for SymbolsInRow.
            int rows = info.NumberOfResultLeafs + 1;
            int columns = 1 + (info.ResultFields?.Length ?? 0);
            bool rowWise = info.Options.QuotesDirection == QuotesDirection.SymbolsInRow;
            if (rowWise)
            {
                int l = columns;
                columns = rows;
                rows = l;
            }

            var tableRange = firstCell.Resize[rows, columns];
            return new QuoteTableReader(tableRange, info, rowWise);
        }
    }

    public sealed class QuoteTableInfo
    {
        /// <summary>
        /// Options starts as a SimpleQuoteOptions, so it is set before any load.
        /// </summary>
        [Saveable(SaveType.Property)] public IInsertQuoteOptions Options = new SimpleQuoteOptions();

        [Saveable(SaveType.Datagrid)]public int NumberOfResultLeafs;

        [Saveable(SaveType.Datagrid)]public string[] ResultFields;

        /// <summary>
        /// This performs the same load as QuoteTableReader.From, with no range involved.
        /// </summary>
        public static QuoteTableInfo From(string options)
        {
            var info = new QuoteTableInfo();
            PropertyStore.Load(info, options);
            return info;
        }
    }
}
