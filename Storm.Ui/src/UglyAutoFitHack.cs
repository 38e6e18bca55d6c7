/*
 * Writes symbol header text into the sheet beside a given cell and then sets row heights to fit
 * it. Both Insert overloads follow the same order. They build a layout Row that starts one column
 * right of the cell, may transpose it, and check with RangeChecker that it fits. They then write
 * all values in one array assignment with wrapping on, and auto-fit each row while keeping the
 * larger of the old and fitted heights.
 */
using Microsoft.Office.Interop.Excel;
using QuadeRex.Text;
using Ellevo.Data;
using Storm.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;

namespace Storm.Ui
{
	public static class UglyAutoFitHack
	{
		/// <summary>
		/// Metadata must line up with Symbols by index. Each symbol gives one identical header cell
		/// per selected field, so two symbols with 3 and 2 fields give 5 cells.
		/// </summary>
		public static void Insert(Range cell, IHistoryOptions historyOptions)
		{
			// With no metadata no description can be built, so the method writes nothing and
			// raises no exception.
			if (historyOptions.Metadata == null)
			{
				System.Diagnostics.Trace.TraceWarning("No metadata for AutoFit, if the table is intraday, everything is fine.");
				return;
			}
			var preferences = historyOptions.Preferences;
			var dateOptions = historyOptions.DateOptions;

			// If the application has no active workbook, the workbook that owns the cell is used
			// for the space check.
			var workbook = cell.Application.ActiveWorkbook ?? cell.TryGetOwningWorkbook();

			// Layout points are zero-based while Range.Row and Column are one-based. A cell at C4
			// gives (3, 2), and the offset below starts the headers at (3, 3), which is D4.
			var position = new Point(cell.Row - 1, cell.Column - 1);
			var checker = new RangeChecker(workbook);

			var rowCells = new Row(historyOptions.Symbols.SelectMany((symbol, symbolIndex) =>
			{
				var metadata = historyOptions.Metadata[symbolIndex];
				// Default conversions are passed only when UnitCurrencyAlwaysVisible is set;
				// otherwise the description is built with null conversions.
				var conversions = preferences.UnitCurrencyAlwaysVisible ? metadata.DefaultConversions() : null;

				string unitCurrencyDescription = null;
				if (preferences.ColumnDisplay == ColumnDisplay.Bid && preferences.ShowDescriptionsInHeader)
				{
					unitCurrencyDescription = "Mid Point";
				}

				var description = SymbolDescription.Create(metadata.Description, symbol, conversions, unitCurrencyDescription, preferences.ShowSymbolNameInHeader);
				return Enumerable.Range(0, symbol.SelectedFields.Count).Select(i => Cell.From(description));
			}))
			{ Position = position.Offset(0, 1) };

			IRange rowTable = rowCells;
			if (preferences.QuotesDirection == QuotesDirection.Column)
				rowTable = rowTable.Transpose(position);

			// The check runs before any write, so a layout that is too large leaves the sheet
			// untouched.
			if (!checker.IsValid(rowTable))
				throw new NotEnoughSpaceException("There is not enough space in Excel to insert history data.");

			// Convert to array before insert to get rid of COM overhead.
			var items = new object[rowTable.Height, rowTable.Width];
			for (var i = 0; i < rowTable.Height; ++i)
				for (var j = 0; j < rowTable.Width; ++j)
					items[i, j] = rowTable[i, j].Value.Unquote();

			var start = LayoutUtils.AddressOf(rowTable.Position);
			// Offsetting by size minus one gives the inclusive bottom-right corner, so a 1×5 table
			// at D4 ends at H4.
			var end = LayoutUtils.AddressOf(rowTable.Position.Offset(rowTable.Height - 1, rowTable.Width - 1));
			Range range = ((Worksheet)cell.Parent).Range[start, end];
			range.WrapText = true;
			range.Value[Type.Missing] = items;

			var maxHeight = 0.0;
			foreach (Range row in range.EnumerateRows())
			{
				// The height is read before AutoFit so that the Max below can stop a row from
				// shrinking.
				double previousHeight = row.RowHeight;

				row.EntireRow.AutoFit();

				var doubledHeight = ExcelUtilities.EnsureValidExcelHeight(Math.Max(previousHeight, (double)row.RowHeight));

				// In row direction the largest height is collected and applied to every row after
				// the loop; in column direction each row gets its own height at once.
				if (preferences.QuotesDirection == QuotesDirection.Row)
					maxHeight = Math.Max(maxHeight, doubledHeight);
				else
					row.RowHeight = doubledHeight;
			}
			if (preferences.QuotesDirection == QuotesDirection.Row)
			{
				maxHeight = ExcelUtilities.EnsureValidExcelHeight(maxHeight);
				range.EnumerateRows().Iter(row => row.RowHeight = maxHeight);
			}
		}

		/// <summary>
		/// Writes the given strings as they are. Here Row direction transposes the layout and
		/// Column direction gets the shared maximum height, the reverse of the other overload.
		/// </summary>
		public static void Insert(Range cell, IEnumerable<string> descriptions, QuotesDirection quotesDirection)
		{
			var workbook = cell.Application.ActiveWorkbook ?? cell.TryGetOwningWorkbook();

			var position = new Point(cell.Row - 1, cell.Column - 1);
			var checker = new RangeChecker(workbook);

			var rowCells = new Row(descriptions.Select(s => Cell.From(s)).ToList()) { Position = position.Offset(0, 1) };

			IRange rowTable = rowCells;
			if (quotesDirection == QuotesDirection.Row)
				rowTable = rowTable.Transpose(position);

			if (!checker.IsValid(rowTable))
				throw new NotEnoughSpaceException("There is not enough space in Excel to insert history data.");

			// Convert to array before insert to get rid of COM overhead.
			var items = new object[rowTable.Height, rowTable.Width];
			for (var i = 0; i < rowTable.Height; ++i)
				for (var j = 0; j < rowTable.Width; ++j)
					items[i, j] = rowTable[i, j].Value.Unquote();

			var start = LayoutUtils.AddressOf(rowTable.Position);
			var end = LayoutUtils.AddressOf(rowTable.Position.Offset(rowTable.Height - 1, rowTable.Width - 1));
			Range range = ((Worksheet)cell.Parent).Range[start, end];
			range.WrapText = true;
			range.Value[Type.Missing] = items;

			var maxHeight = 0.0;
			foreach (Range row in range.EnumerateRows())
			{
				double previousHeight = row.RowHeight;

				row.EntireRow.AutoFit();

				// The height is clamped only when it is assigned, either to the row itself or as
				// the shared maximum after the loop.
				var doubledHeight = Math.Max(previousHeight, (double)row.RowHeight);

				if (quotesDirection == QuotesDirection.Column)
					maxHeight = Math.Max(maxHeight, doubledHeight);
				else
					row.RowHeight = ExcelUtilities.EnsureValidExcelHeight(doubledHeight);
			}
			if (quotesDirection == QuotesDirection.Column)
			{
				maxHeight = ExcelUtilities.EnsureValidExcelHeight(maxHeight);
				range.EnumerateRows().Iter(row => row.RowHeight = maxHeight);
			}
		}
	}
}
