/*
 * Describes an option chain table's saved settings in OptionChainInfo and builds a TableReader
 * over the range those settings span. The range-only From loads the settings string that
 * TableFinder finds at the first cell through PropertyStore; the other From takes the settings
 * directly. Both validate their input and end in ReaderFrom, which sizes the table from the result
 * field count, the leaf count and AtmCount for either quote direction.
 */
using System;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;
using Storm.Layout;

namespace Storm.Ui
{
	public class OptionChainInfo
	{
		[Saveable(SaveType.Complex)] public InsertOptionChainOptions Options { get; set; } =
			new InsertOptionChainOptions();

		[Saveable(SaveType.Simple)] public int NumberOfResultLeafs { get; set; }
		[Saveable(SaveType.Simple)] public int AtmCount { get; set; }
		[Saveable(SaveType.Simple)] public string[] ResultFields { get; set; }
	}


	public sealed class OptionChainTableReader : TableReader
	{
		public OptionChainTableReader(Range tableRange, OptionChainInfo info, bool rowWise)
			: base(tableRange, rowWise)
		{
			Info = info;
		}

		public OptionChainInfo Info { get; }

		public override int TableTopRowsCount => 1;

		public static OptionChainTableReader From(Range range)
		{
			ExceptionHelpers.ThrowIfNull(range, nameof(range));
			Range cell = range.FirstCell();
			if (!TableFinder.TryGetOptionChainInfo(cell, out string info))
			{
				ExceptionHelpers.ThrowArgument($"Given range {cell.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]} is not an Option Chain table.");
			}

			var infoObject = new OptionChainInfo();
			PropertyStore.Load(infoObject, info);

			return ReaderFrom(range, infoObject);
		}

		public static OptionChainTableReader From(Range range, OptionChainInfo info)
		{
			ExceptionHelpers.ThrowIfNull(range, nameof(range));
			ExceptionHelpers.ThrowIfNull(info, nameof(info));
			return ReaderFrom(range, info);
		}

		private static OptionChainTableReader ReaderFrom(Range range, OptionChainInfo info)
		{
			var rowWise = info.Options.QuotesDirection == QuotesDirection.RowWise;

			int width = info.ResultFields.Length + 3;
			int rows, resizeRows;
			int resizeCols;
			if (!rowWise)
			{
				// Column-wise, each leaf takes 2*AtmCount+3 rows, but at least 8, minus one
				// overall: 2 leaves with AtmCount 4 give 2*11-1=21 rows.
				int rowsCount = info.NumberOfResultLeafs * Math.Max(8, 2 * info.AtmCount + 3) - 1;
				resizeCols = width - 1;
				resizeRows = resizeCols;
				rows = rowsCount;
			}
			else
			{
				var colsCount = Math.Max(7, 2 * info.AtmCount + 2);
				// Row-wise, each leaf spans width columns (ResultFields plus 3): 4 fields and 2
				// leaves give 2*7-1=13, and rows are 2*AtmCount+2, but at least 7.
				resizeCols = info.NumberOfResultLeafs * width - 1;
				resizeRows = resizeCols;
				rows = colsCount;
			}

			return new OptionChainTableReader(range.Resize[rows, resizeRows], info, rowWise);
		}
	}
}
