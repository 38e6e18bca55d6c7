/*
 * Builds a TableReader over a Moneyness table in Excel, sizing its range from the table's stored
 * settings and its number of moneyness fields. The range-only From takes the settings string that
 * TableFinder finds at the first cell, loads it into a MoneynessInfo through PropertyStore, then
 * counts fields by walking formula cells. The other From takes the settings and field count
 * directly. Both end in ReaderFrom, which derives the row and column counts from the quote
 * direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;
using Storm.Layout;
using MoneynessInfo = Storm.Layout.MoneynessInfo;

namespace Storm.Ui
{
	public sealed class MoneynessTableReader : TableReader
	{
		public MoneynessTableReader(Range tableRange, MoneynessInfo info, bool rowWise)
			: base(tableRange, rowWise)
		{
			Info = info;
		}

		public MoneynessInfo Info { get; }

		public override int TableTopRowsCount => 1;

		public static MoneynessTableReader From(Range range)
		{
			ExceptionHelpers.ThrowIfNull(range, nameof(range));
			var cell = range.FirstCell();
			if (!TableFinder.TryGetMoneynessInfo(cell, out string info))
				ExceptionHelpers.ThrowArgument($"Given range ({range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]}) is not a Moneyness table.");

			var infoObject = new MoneynessInfo { Options = new InsertQuoteOptions() };
			PropertyStore.Load(infoObject, info);
			var rowWise = ((MutualPreferences)infoObject.Options).QuotesDirection == QuotesDirection.RowWise;
			var fields = DetectMoneynessFields(cell, rowWise);
			// Count() runs the lazy field detection once here, reading cells until the walk stops.
			return ReaderFrom(range, infoObject, fields.Count());
		}

		public static MoneynessTableReader From(Range range, MoneynessInfo info, int fieldsCount)
		{
			ExceptionHelpers.ThrowIfNull(range, nameof(range));
			ExceptionHelpers.ThrowIfNull(info, nameof(info));
			ExceptionHelpers.ThrowIfNegative(fieldsCount, nameof(fieldsCount));

			return ReaderFrom(range, info, fieldsCount);
		}

		private static MoneynessTableReader ReaderFrom(Range range, MoneynessInfo info, int fieldsCount)
		{
			Range cell = range.FirstCell();
			var rowWise = ((MutualPreferences)info.Options).QuotesDirection == QuotesDirection.RowWise;

			// Two extra rows and columns frame the data: row-wise with 5 dates and 3 fields gives
			// 7 rows by 5 columns, and column-wise swaps the two counts.
			int rowsCount = rowWise ? info.NumberOfDates + 2 : fieldsCount + 2;
			int colsCount = rowWise ? fieldsCount + 2 : info.NumberOfDates + 2;
			Range tableRange = cell.Resize[rowsCount, colsCount];
			return new MoneynessTableReader(tableRange, info, rowWise);
		}

		/// <summary>
		/// Lazily yields each field's percentage times 100 as a string, so 0.25 yields "25". It
		/// starts at offset (2,2) row-wise or (3,2) otherwise and steps by the CellOffset op. It
		/// stops at the first empty or non-formula cell, or at a percentage that doesn't parse.
		/// </summary>
		internal static IEnumerable<string?> DetectMoneynessFields(Range cell, bool rowWise)
		{
			CellOffset op = rowWise ? new CellOffset(0, 1) : new CellOffset(1, 0);
			Range current = rowWise ? cell.Offset[2, 2] : cell.Offset[3, 2];
			string formula = current.Formula;
			while (!string.IsNullOrEmpty(formula) && FormulaParser.IsFormula(formula))
			{
				var localFormula = formula; // Don't lift the lamda out.
				var parseResult = FormulaParser.ParseMoneynessFormula(localFormula, p => Convert.ToString(ExcelUtilities.Evaluate(p, cell.Worksheet)));
				if (double.TryParse(parseResult.Percentage, out double percentage) == false)
					break;
				yield return (percentage * 100).ToString();
				current = op.Next(current);
				formula = current.Formula;
			}
		}
	}
}
