/*
 * Static helpers that connect the add-in's table and chart options to Excel interop ranges.
 * Version extension methods compare a stored table version with fixed thresholds, and
 * CheckTableIntegrity uses them to pick the legacy or current way of re-reading symbols. The
 * symbol resolvers turn SymbolData into selected-symbol objects through a market connection, and
 * yield nothing when the connection lacks the needed facet. The layout helpers work out how many
 * cells a table spans (fields, moving-average columns, header and footer rows) and turn that into
 * Excel ranges, swapping row and column offsets when quotes run in columns. The formula helpers
 * find Gv or RTD formula cells and parse dates out of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

using Microsoft.Office.Interop.Excel;

using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

using Storm.DataSource;
using Rect = Storm.Layout.Rect;
using XlRange = Microsoft.Office.Interop.Excel.Range;
using XlWorkbook = Microsoft.Office.Interop.Excel.Workbook;

using Storm.Layout;
using FormulaParser = Storm.FormulaParser;

namespace Storm.Ui
{
public static class Utilities
{
	#region Double Reader from String
	/// <summary>
	/// Returns the parsed number, or null when double.TryParse fails (empty, non-numeric or badly
	/// formatted text), using the current culture and default number styles.
	/// </summary>
	static double? DoubleReader( string value)
	{
		double d;

		if( double.TryParse( value, out d))
			return d;

		return null;
	}

	/// <summary>Field value reader.</summary>
	static long? LongReader( string value)
	{
		long result;
		// Null covers empty text, non-numeric text and values outside the long range.
		if( long.TryParse( value, out result))
			return result;

		return null;
	}
	#endregion

	#region Version

	static readonly Version __newVersionThreshold = new Version( 2, 50, 25, 0);
	static readonly Version __firstDynamicExcelTools = new Version( 4, 6);
	static readonly Version __redesignedUpload = new Version( 4, 10);
	static readonly Version __firstIntradayDateRange = new Version( 4, 17, 0, 0);

	public static bool IsOldVersion( this Version version)
	{
		return version < __newVersionThreshold;
	}

	public static bool IsPreDynamicFieldsVersion( this Version version)
	{
		return version < __firstDynamicExcelTools;
	}

	/// <summary>
	/// Unlike the other checks this one is inclusive, so 4.10 itself counts as redesigned.
	/// </summary>
	public static bool IsRedesignedUploadVersion( this Version version)
	{
		return version >= __redesignedUpload;
	}

	public static bool IsPreIntradayDateTimeRange( this Version version)
	{
		return version < __firstIntradayDateRange;
	}

	#endregion

	#region DateOption and HistoryOption Helpers
	/// <summary>
	/// Serializes the window's stored properties through PropertyStore and returns the resulting
	/// string.
	/// </summary>
	public static string SaveState( this System.Windows.Window obj)
	{
		return PropertyStore.Save( obj) ;
	}

	/// <summary>
	/// Maps a cell format to an Excel number-format string. Only Last uses the precision argument,
	/// and Integer always uses Ones. Formats without a case get "General", Excel's default format.
	/// </summary>
	public static string GetFieldNumberFormat( CellFormat format, SymbolPrecision precision = SymbolPrecision.Ones)
	{
		string result;
		switch( format)
		{
		case CellFormat.Last:
			result = CultureSpecificFormatting.GetFormatFromPrecision( precision);
			break;
		case CellFormat.Date:
			result = CultureSpecificFormatting.GetDateFormatPattern();
			break;
		case CellFormat.Time:
			result = CultureSpecificFormatting.GetTimeFormatPattern();
			break;
		case CellFormat.DateTime:
			result = CultureSpecificFormatting.GetDateTimeFormatPattern();
			break;
		case CellFormat.Annual:
			result = CultureSpecificFormatting.GetAnnualDateFormatPattern();
			break;
		case CellFormat.Integer:
			result = CultureSpecificFormatting.GetFormatFromPrecision( SymbolPrecision.Ones);
			break;
		case CellFormat.Cash:
			result = CultureSpecificFormatting.GetFormatFromFieldValueType( FieldValueType.Money);
			break;
		default:
			result = "General";
			break;
		}

		return result;
	}

	#endregion

	public static IEnumerable<SelectedMatrixSymbol> ResolveRootSymbols(IEnumerable<SymbolData> symbols, MarketConnection connection)
	{
		// The check treats a null connection and a missing facet the same way. Because this is an
		// iterator, the check runs on first enumeration, not when the method is called.
		if (connection?.SupportsFacet<RootSymbolsFacet>() != true)
		{
			yield break;
		}

		foreach (var symbolData in symbols)
		{
			var result = connection.ResolveFuturesRoot(symbolData.Symbol);
			var symbol = new SelectedMatrixSymbol(result, connection, symbolData);
			yield return symbol;
		}
	}

	public static IEnumerable<SelectedForwardCurveSymbol> ResolveForwardCurveSymbols(
		IEnumerable<(SymbolData, ICurveDate, ICurveDate)> symbols,
		MarketConnection connection)
	{
		if (connection?.SupportsFacet<RootSymbolsFacet>() != true)
		{
			yield break;
		}

		// Each tuple is deconstructed by position, and its parts are passed straight to the symbol
		// constructor.
		foreach (var (symbolData, startDate, numberOfDates) in symbols)
		{
			var result = connection.ResolveFuturesRoot(symbolData.Symbol);
			var symbol = new SelectedForwardCurveSymbol(result, connection, symbolData, startDate, numberOfDates);
			yield return symbol;
		}
	}

	public static IEnumerable<ISelectedCurveSeriesSymbol> ResolveCurveSeriesSymbols(
		IEnumerable<(SymbolData symbol, ICurveDate startDate, ICurveDate numberOfDates)> symbols,
		ConnectionSet connection)
	{
		// Only the set's MarketConnection is checked for the facet, but the whole ConnectionSet is
		// handed to each symbol.
		if (connection.MarketConnection?.SupportsFacet<RootSymbolsFacet>() != true)
		{
			yield break;
		}

		foreach (var (symbolData, startDate, numberOfDates) in symbols)
		{
			var result = connection.MarketConnection.ResolveFuturesRoot(symbolData.Symbol);
			var symbol = new SelectedCurveSeriesSymbol(connection, result, symbolData, startDate, numberOfDates);
			yield return symbol;
		}
	}

	public static IEnumerable<SelectedSymbol> ResolveSymbols(
		IEnumerable<SymbolData> symbols,
		MarketConnection connection,
		SymbolSelectionContext selectionContext,
		IDateOptions? dateOptions = null)
	{
		var facet = connection?.AsFacet<SymbolSearchFacet>();
		if (facet is null)
		{
			yield break;
		}

		// A Seasonal period replaces the default fields with SeasonalFieldSet.Default. Otherwise
		// null is passed and the symbol picks its own field set.
		FieldSet? fieldSet = null;
		if (dateOptions != null && dateOptions.SelectedPeriod == AggregationType.Seasonal)
		{
			fieldSet = SeasonalFieldSet.Default;
		}

		// This is computed once, outside the loop, so every symbol from this call shares the same
		// aggregation spec.
		var aggregationSpec = dateOptions?.GetAggregationSpec();

		foreach (var symbolData in symbols)
		{
			var result = facet.Resolve(symbolData.Symbol);
			var symbol = new SelectedSymbol(result, connection, symbolData, selectionContext, fieldSet, aggregationSpec: aggregationSpec);
			yield return symbol;
		}
	}

	public static XlRange GetExcelRange(this Rect block, Worksheet sheet)
	{
		XlRange rangeTL, rangeBR;
		// Cells takes 1-based row and column indexes, and both corners are inclusive in the
		// returned range.
		rangeTL = sheet.Cells[block.Top, block.Left];
		rangeBR = sheet.Cells[block.Bottom, block.Right];
		return sheet.Range[ rangeTL, rangeBR];
	}


	public static int GetTotalNumberOfCells(this IHistoryOptions historyOptions, int numberOfSymbols, int numberOfFields)
	{
		// Seasonal tables repeat moving averages per field, others per symbol. Example: 3 symbols,
		// 5 fields and 2 intervals give 5 + 2*3 = 11, or 5 + 2*5 = 15 when Seasonal. Null or empty
		// intervals add 0.
		var numSymbolsOrFields = historyOptions.DateOptions.SelectedPeriod == AggregationType.Seasonal
									 ? numberOfFields
									 : numberOfSymbols;

		var numberOfIntervals = historyOptions.MovingAverageIntervals?.Count > 0
			? historyOptions.MovingAverageIntervals.Count * numSymbolsOrFields
			: 0;

		return numberOfFields + numberOfIntervals;
	}

	public static IEnumerable<string> GetSeasonalYearsAsFields( this IDateOptions? dateOptions)
	{
		// Returns an empty sequence for null options, a non-Seasonal period or no years. Otherwise
		// it returns a lazily projected string for each year.
		if( dateOptions is null || dateOptions.SelectedPeriod != AggregationType.Seasonal || dateOptions.SeasonalYears.IsEmpty())
			return EmptyArray< string>.Instance;

		return dateOptions.SeasonalYears.Select(y => y.ToString());
	}

	public static bool TryGetDateFromFormula( object formula, Func<string, string> evaluator, out DateTime result)
	{
		bool success = false;
		result = DateTime.MinValue;
		try
		{
			// The formula is parsed as a history formula, and evaluator resolves its
			// sub-expressions. Only a bar date whose option is Date counts as success.
			DateInput dateInput = FormulaParser.ParseHistory(formula.ToString(), SymbolPrecision.Tenths, evaluator).BarDate.Date;
			if (dateInput.Option is DateInputOption.Date)
			{
				success = true;
				result = dateInput.Date!.Value;
			}
		}
		catch
		{
			// Evaluation of formula was not possible
		}

		return success;
	}

	public static DateTime GetDateFromFormula(XlRange cell)
	{
		string formula = cell.Formula;
		Worksheet sheet = cell.Parent;
		// Sub-expressions are evaluated against the cell's own sheet and converted to strings for
		// the parser.
		bool success = TryGetDateFromFormula( formula, param => Convert.ToString( ExcelUtilities.Evaluate( param, sheet)), out DateTime result);
		if( !success)
		{
			ExceptionHelpers.ThrowArgument( "Cell formula does not contain date");
		}

		return result;
	}

	public static int GetHeaderColumnCount( XlRange starCell, bool symbolsInRows, int symbolCount)
	{
		if( symbolCount <= 0)
		{
			ExceptionHelpers.ThrowArgumentOutOfRange( nameof( symbolCount), "Positive number expected.");
		}

		int keyDiff, headerDiff;
		// Offset takes the row offset first, then the column offset, so symbols laid out in
		// columns walk down the rows and symbols in rows walk right.
		if( !symbolsInRows)
		{
			keyDiff    = 1; //subsequent rows
			headerDiff = 0; //same column
		}
		else
		{
			keyDiff = 0; //same rows
			headerDiff = 1; //subsequent columns
		}

		int scalarsCount = 0;
		int keyCount = 0;
		string? currentKey = null;
		var cell = starCell.Offset[ keyDiff, headerDiff];
		while( TryGetFormula( cell, out var cellValue))
		{
			// Only adjacent changes are compared, so A,B,A counts as three keys.
			if (currentKey != cellValue)
			{
				currentKey = cellValue;
				if( ++keyCount > symbolCount)
					break;
			}

			scalarsCount++;
			cell = cell.Offset[ keyDiff, headerDiff];
		}

		return scalarsCount;
	}

	public static bool CheckTableIntegrity( XlRange cell, TableInfo tableInfo, HistoryOptions historyOptions)
	{
		bool state = false;
		try
		{
			state = CheckTableIntegrityImpl( cell, tableInfo, historyOptions);
			if( !state)
			{
				Trace.TraceError( "Table integrity check failed at {0}", cell.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]);
			}
		}
		catch( Exception ex)
		{
			Trace.TraceError( "Table integrity check failed: " + ex.Message);
		}

		return state;
	}

	static bool CheckTableIntegrityImpl( XlRange cell, TableInfo tableInfo, HistoryOptions historyOptions)
	{
		HistoryOptions actualHistoryOptions;
		bool isChart = false;
		string options = string.Empty;
		TableInfo preStoredTableInfo = new TableInfo();

		// Stored table info takes precedence over chart info. A cell with neither fails the check
		// at once.
		if( TableFinder.TryGetTableInfo( cell, out options))
		{
			PropertyStore.Load( preStoredTableInfo, options);
			actualHistoryOptions = HistoryOptions.FromTableInfo( preStoredTableInfo);
		}
		else if( TableFinder.TryGetChartInfo( cell, out options))
		{
			PropertyStore.Load( preStoredTableInfo, options);
			actualHistoryOptions = HistoryOptions.FromChartInfo( preStoredTableInfo);
			isChart = true;
		}
		else
			return false;

		var collector = new SymbolCollector( cell);
		// A missing stored version becomes 1.0.0.0. That is below 2.50.25, so IsOldVersion is true
		// and the legacy symbol extraction runs, and it is also below 1.19.
		preStoredTableInfo.Version ??= new Version("1.0.0.0");
		var legacyPreies = LegacyPreferences.FromOptions( options, preStoredTableInfo.Version);
		var actualSymbols = preStoredTableInfo.Version.IsOldVersion()
								? collector.ExtractOldSymbols(actualHistoryOptions.Preferences, legacyPreies).ToList()
								: collector.Collect(
													actualHistoryOptions,
													preStoredTableInfo.NumberOfResultLeafs,
													preStoredTableInfo.NumberOfFields,
													isChart
														? (ChartType?) preStoredTableInfo.ChartType
														: null,
													legacyPreies).ToList();

		// NOTE: The following logic for MomentumChart v1.19 was added to allow backward 
		// compatiblity of MomentumChart v1.17 and v1.18. This MomentumChart refresh 
		// failure is specific only to initital logic of resolving right curve date field 
		// and removed in later versions

		// "1Y2Y.4Y.6Y.3Y.5Y.10Q.13Q" -> "1Y2Y.4Y.6Y.3Y.5Y.10Q.14Q"
		bool check0;
		// The filtered comparison applies only when all three conditions hold. Every other case
		// uses plain Equals on the options.
		if( preStoredTableInfo.DateOptions.SelectedPeriod == AggregationType.YearsToExpiration &&
			preStoredTableInfo.Options is IConfigurableEquatablePreferences momentumDropDown &&
			preStoredTableInfo.Version < new Version( 1, 19))
		{
#pragma warning disable format
            check0 = momentumDropDown.ConfigurableEquals(
                tableInfo.Options,
                EqualityCheckFilter.OptionsMomentumDropDownChanged);
#pragma warning restore format
		}
		else
		{
			check0 = Equals( preStoredTableInfo.Options, tableInfo.Options);
		}

		// All five checks must pass. check2 compares symbols re-collected from the sheet with the
		// symbols in the historyOptions argument, not with the stored ones.
		var check1 = Equals( preStoredTableInfo.DateOptions, tableInfo.DateOptions);
		var check2 = CollectionUtils.ListsEqual( actualSymbols, historyOptions.Symbols);
		var check3 = CollectionUtils.ListsEqual( preStoredTableInfo.ResultFields, tableInfo.ResultFields);
		var check4 = CollectionUtils.ListsEqual( preStoredTableInfo.MovingAverageIntervals, tableInfo.MovingAverageIntervals);

		return check0 && check1 && check2 && check3 && check4;
	}

	public static IList<XlRange> GetFormulaCells(Microsoft.Office.Interop.Excel.Range range,
												 IHistoryOptions historyOptions,
												 int numberOfSymbols,
												 int numberOfFields,
												 Func<IEnumerable<Microsoft.Office.Interop.Excel.Range>, Microsoft.Office.Interop.Excel.Range> selector)
	{
		var quotesDirection = historyOptions.Preferences.QuotesDirection;
		// The value of numberOfFormulas is not used further in this method.
		var numberOfFormulas = GetTotalNumberOfCells(historyOptions, numberOfSymbols, numberOfFields);

		// FindFormulas yields one selected cell per data row or column, so the index into cells
		// counts per-column or per-row formula cells.
		var formulaCells = FindFormulas( range, quotesDirection, selector).ToList();

		// Exception: History Snapshot - more than one result, the first result is formula and the others are just numbers
		var formulasCount = 0;
		var cells = formulaCells.ToArray();
		if (cells.Length > 0)
		{
			var list = new List<Microsoft.Office.Interop.Excel.Range>();
			// Picks the first cell of each symbol's block by advancing past its fields plus the
			// moving-average intervals. Example: two symbols with 3 fields each and 1 interval
			// pick indexes 0 and 4.
			foreach (var symbol in historyOptions.Symbols)
			{
				list.Add( cells[ formulasCount]);
				formulasCount += symbol.SelectedFields.Count;
				formulasCount += historyOptions.MovingAverageIntervals.Count;
			}

			formulaCells = list;
		}

		// Null entries come from the selector finding no match, and they are dropped here.
		IEnumerable<XlRange> nonEmptyCells = formulaCells.Where(formulaCell => formulaCell != null);

		return nonEmptyCells.ToList();
	}

	private static IEnumerable<XlRange> FindFormulas(XlRange range, QuotesDirection direction, Func<IEnumerable<Microsoft.Office.Interop.Excel.Range>, Microsoft.Office.Interop.Excel.Range> selector)
	{
		// Rows are quotes in InRows, so symbols sit in columns, and the reverse for InColumns. The
		// first column or row is skipped.
		var rowsOrColumns = direction == QuotesDirection.InRows
			? range.EnumerateColumns()
			: range.EnumerateRows();

		rowsOrColumns = rowsOrColumns.Skip(1);

		// 'Gv(..' method name is used in table and user formulas
		// 'RTD(..' method name is default Excel connector to real-time quote servers
		foreach (var cell in rowsOrColumns)
		{
			// The Gv* wildcard matches Gv-prefixed function names. RTD cells are searched only
			// when a line has no Gv formula, and the selector may return null for an empty match
			// set.
			var cells = cell.FindAllCells("Gv*(*)", IsFormula);
			if( !cells.Any())
				cells = cell.FindAllCells("RTD(*)", IsFormula);

			yield return selector( cells);
		}
	}

	static bool IsFormula( Microsoft.Office.Interop.Excel.Range cell)
	{
		object formula = cell.Formula;
		return FormulaParser.IsFormula( formula?.ToString());
	}

	internal static bool TryGetFormula( XlRange range, out string? formula)
	{
		// The formula is trimmed even when false is returned, so whitespace-only text reports
		// false with an empty string.
		formula = range.Formula;
		if( formula != null)
		{
			formula = formula.Trim();
			return formula.Length > 0;
		}

		return false;
	}


	#region ui to excel

	public static XlRange GetTableRange(this IHistoryOptions historyOptions,  XlRange cell, int numberOfSymbols, int numberOfFields, int numberOfPeriods, bool isChart, SkipOptions skipOptions = SkipOptions.None)
	{
		var preferences = historyOptions.Preferences;
		var numberOfRowsInHeader = GetNumberOfRowsInHeader(preferences);
		var numberOfRowsInFooter = skipOptions.HasFlag(SkipOptions.Footer) ? 0 : GetNumberOfRowsInFooter(preferences);
		var totalNumberOfCells = GetTotalNumberOfCells(historyOptions, numberOfSymbols, numberOfFields);

		// This is an offset from cell, so the table spans one more row than this value. Example: a
		// 1-row header, 20 periods and a 2-row footer give offset 22, which is 23 rows.
		var numberOfRows = numberOfRowsInHeader + numberOfPeriods + numberOfRowsInFooter - 1;


		// Dates are skipped only when they are hidden in preferences and the caller also asks for
		// it.
		var skipDates = !historyOptions.Preferences.ShowDates && skipOptions.HasFlag(SkipOptions.Dates);

		// handle placement of symbol instead date when dates are not shown 
		int di = skipOptions.HasFlag(SkipOptions.Header) ? numberOfRowsInHeader : 0, dj = 0, xi = di, xj = 1;
		if (preferences.QuotesDirection == QuotesDirection.InColumns)
		{
			(dj, di) = (di, dj);
			(xj, xi) = (xi, xj);
			(totalNumberOfCells, numberOfRows) = (numberOfRows, totalNumberOfCells);
		}
				
		var rangeTL = cell.Offset[ di, dj] ;
		var rangeBR = cell.Offset[ numberOfRows, totalNumberOfCells];

		if( skipDates)
		{
			rangeTL = cell.Offset[ xi, xj];
		}
		var tableRange = cell.Worksheet.Range[ rangeTL, rangeBR];

		if( skipDates)
		{
			// Union adds the top-left anchor cell back, so the result can be a non-contiguous
			// range.
			tableRange = cell.Application.Union(tableRange, cell.Offset[ di, dj ]);
		}

		return tableRange;
	}

	public static XlRange GetRangeForSymbol(this IHistoryOptions historyOptions,  XlRange cell, int index, int numberOfPeriods, SkipOptions skipOptions = SkipOptions.None)
	{
		var preferences = historyOptions.Preferences;
		var numberOfRowsInHeader = GetNumberOfRowsInHeader(preferences);
		var numberOfRowsInFooter = skipOptions.HasFlag(SkipOptions.Footer) ? 0 : GetNumberOfRowsInFooter(preferences);
		// The row span is computed as in GetTableRange. The column offset is index, so index 0 is
		// the anchor's own column.
		var numberOfRows = numberOfRowsInHeader + numberOfPeriods + numberOfRowsInFooter - 1;

		var di = skipOptions.HasFlag(SkipOptions.Header) ? numberOfRowsInHeader : 0;
		var dj = index;

		var jj = dj;
		if (preferences.QuotesDirection == QuotesDirection.InColumns)
		{
			(dj, di) = (di, dj);
			(jj, numberOfRows) = (numberOfRows, di);
		}

		try
		{
			var rangeTL = cell.Offset[ di, dj];
			var rangeBR = cell.Offset[ numberOfRows, jj];
			return cell.Worksheet.Range[rangeTL, rangeBR];
		}
		catch
		{
			throw;
		}
	}

	private static int GetNumberOfRowsInHeader(IPreferences preferences)
	{
		// FieldLabel headers take 1 row. Other header styles take 2, or 3 with the empty line
		// below.
		return preferences.ColumnDisplay == ColumnDisplay.FieldLabel
			? 1
			: (preferences.ShowEmptyLineBelowHeader ? 3 : 2);
	}

	private static int GetNumberOfRowsInFooter(IPreferences preferences)
	{
		// Adds one footer row per enabled statistic, so the result is 0 to 4.
		var count = 0;
		if (preferences.IncludeAverage)
			count++;
		if (preferences.IncludeStandardDeviation)
			count++;
		if (preferences.IncludeMinimum)
			count++;
		if (preferences.IncludeMaximum)
			count++;
		return count;
	}

	#endregion ui to excel


	internal static XlWorkbook TryGetOwningWorkbook(this Microsoft.Office.Interop.Excel.Range range)
	{
		var worksheet = range.Worksheet;
		try
		{
			// Reading Parent across COM can throw. The exception is swallowed and the slower scan
			// below runs instead.
			if (worksheet.Parent is XlWorkbook workbook)
			{
				return workbook;
			}
		}
		catch
		{
		}

		var workbooks = range.Application?.Workbooks;
		// Excel collections are 1-based. Returns null when no open workbook lists the worksheet.
		for (int index = 1; index <= workbooks.Count; index++)
		{
			XlWorkbook book = workbooks[index];
			if (book.WorksheetsEx()?.Contains(worksheet) == true)
			{
				return book;
			}
		}

		return null;
	}

	internal static XlInsertShiftDirection ConvertToInsertShiftDirection(this QuotesDirection quotesDirection)
	{
		// Inserting shifts cells along the quote direction. Any value without a case throws
		// ArgumentException.
		return quotesDirection switch
		{
			QuotesDirection.InRows => XlInsertShiftDirection.xlShiftDown,
			QuotesDirection.InColumns => XlInsertShiftDirection.xlShiftToRight,
			_ => throw new ArgumentException("Invalid QuotesDirection"),
		};
	}

	internal static XlInsertFormatOrigin ConvertToInsertFormatOrigin(this TimeSeriesOrder order)
	{
		// New cells copy formatting from the side where older dates sit, above or left for
		// ascending order.
		return order switch
		{
			TimeSeriesOrder.DateAscending => XlInsertFormatOrigin.xlFormatFromLeftOrAbove,
			TimeSeriesOrder.DateDescending => XlInsertFormatOrigin.xlFormatFromRightOrBelow,
			_ => throw new ArgumentException("Invalid TimeSeriesOrder"),
		};
	}

	internal static XlDeleteShiftDirection ConvertToDeleteShiftDirection(this QuotesDirection quotesDirection)
	{
		// Deleting closes the gap along the quote direction, the reverse of
		// ConvertToInsertShiftDirection.
		return quotesDirection switch
		{
			QuotesDirection.InRows => XlDeleteShiftDirection.xlShiftUp,
			QuotesDirection.InColumns => XlDeleteShiftDirection.xlShiftToLeft,
			_ => throw new ArgumentException("Invalid QuotesDirection"),
		};
	}
}
}
