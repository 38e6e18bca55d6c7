/*
 * Finds runs of adjacent cells whose formulas call one of two quote functions and replaces each
 * run with a new quote insertion. Convert first searches for the row function name, checking each
 * cell against the cell above. It then searches for the column function name, checking against the
 * cell to the left. Only the first cell of each run reaches ConvertQuote. ConvertQuote parses the
 * run's formulas, runs the add-in stopAdvise macro on its cells, asks FindHeaders about headers
 * and calls InsertHelpers.InsertQuoteData. A failing run gets a cell comment and the loop moves on
 * to the next run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.Layout;
using Storm.Ui;
using Application = Microsoft.Office.Interop.Excel.Application;
using ColumnDisplay = Storm.Layout.ColumnDisplay;
using QuotesDirection = Storm.Layout.QuotesDirection;

namespace Storm.Ui
{
	public class QuoteConverter
	{
		private readonly Application _application;
		private static readonly string _rowFunctionName = "GVLQDATA";
		private static readonly string _columnFunctionName = "GVLQCOLDATA";
		/// <summary>
		/// Group 1 takes everything from the first ("" to the last double quote. Group 2 takes the
		/// text after the next comma up to the first closing parenthesis. For =F("AB C",1,0,1) this
		/// gives AB C and 1,0,1.
		/// </summary>
		private static readonly Regex _quoteFormulaRegex = new Regex(@".*?\(""(.*)"".*?,(.*?)\)", RegexOptions.Compiled);
		private static readonly string[] _quoteFields = new[]
		{
			"Contract Date", "Expiration Date", "Description", "Last",
			"Net Change", "Open", "High", "Low", "Prev Price", "Prev Close",
			"Bid", "Ask", "Trade Size", "Volume", "Settle",
			"Open Interest", "Tick Count", "Trade Time", "Trade Date",
		};

		// for backward compatability
		private static readonly string[] _oldFieldNames = new[]
		{
			"Contract", "Exp Date", "Description",
			"Price", "Change",
			"Open", "High", "Low", "Prev Price",
			"Prev Close", "Bid", "Ask", "Trade Vol",
			"Total Vol", "Settle",
			"Op Int", "Tick Ct",
			"Time", "Date",
		};

		public QuoteConverter(Application application)
		{
			_application = application;
		}

		public void Convert(Worksheet sheet)
		{
			ConvertSingleDirection(sheet, true);
			ConvertSingleDirection(sheet, false);
		}

		private void ConvertSingleDirection(Worksheet sheet, bool direction)
		{
			var functionName = direction ? _rowFunctionName : _columnFunctionName;
			var quoteCells =
				ExcelUtilities.FindAllCells(sheet,
					functionName,
					cell =>
					{
						// With direction true the neighbour is the cell above, otherwise the cell
						// to the left. A cell starts a run unless that neighbour's formula also
						// contains the function name.
						var row = direction ? -1 : 0;
						var column = direction ? 0 : -1;

						var isFirstCornerCell = true;

						try
						{
							// A cell in row 1 or column 1 has no neighbour and stays a run start,
							// and so does a cell whose neighbour throws when read.
							if ((direction && cell.Row + row > 0) || (!direction && cell.Column + column > 0))
								isFirstCornerCell = !((string)(cell.get_Offset(row, column).Formula ?? string.Empty)).Contains(functionName);
						}
						catch
						{
							/* Ignored */
						}

						return isFirstCornerCell;
					});

			foreach (var cell in quoteCells.ToArray())
				ConvertQuote(cell, direction);
		}

		/// <summary>
		/// Returns null for an empty formula or one the regex rejects. The symbol is cut at its
		/// first space. Each flag equal to "1" after trimming adds the field at the same position,
		/// and flags past the 19 known fields are skipped. Example: "AB C" with flags 1,0,1 gives
		/// Symbol AB and Fields Contract Date, Description.
		/// </summary>
		private static QuoteData ParseFormula(string formula)
		{
			if (string.IsNullOrEmpty(formula))
				return null;

			var match = _quoteFormulaRegex.Match(formula);

			if (!match.Success || match.Groups.Count != 3)
				return null;

			var symbol = match.Groups[1].Value;
			var periodIndex = symbol.IndexOf(' ');
			if (periodIndex > -1)
				symbol = symbol.Substring(0, periodIndex);

			var fields = new List<string>();
			var characters = match.Groups[2].Value.Split(new[] { ',' });
			var counter = 0;
			foreach (var character in characters)
			{
				if (character.Trim() == "1" && counter < _quoteFields.Length)
					fields.Add(_quoteFields[counter]);
				counter++;
			}

			return new QuoteData { Symbol = symbol, Fields = fields.ToArray() };
		}

		/// <summary>
		/// Returns true when at least numberOfFields header cells hold old field names, in any
		/// order. If not, it returns false when the description cell is blank, and null when that
		/// cell has a value or formula or any call throws. Column runs read headers two cells above
		/// and the description one above; row runs read both from the cell to the left.
		/// </summary>
		private bool? FindHeaders(Range cell, int numberOfFields, bool isColumn)
		{
			try
			{
				var fieldsCell = isColumn ? cell.Offset[-2, 0] : cell.Offset[0, -1];
				var hasFields = ExcelUtilities.AggregateExcelValues(fieldsCell,
					!isColumn, true, new List<string>(),
					(string value, out string result) =>
					{
						result = value;
						return _oldFieldNames.Contains(value);
					},
					(current, field) =>
					{
						current.Add(field);
						return current;
					})
						.Count >= numberOfFields;

				if (!hasFields)
				{
					var hasDescriptionLine = isColumn ? cell.Offset[-1, 0] : cell.Offset[0, -1];
					if (!string.IsNullOrEmpty(hasDescriptionLine.Value) || !string.IsNullOrEmpty(hasDescriptionLine.Formula))
						return null;
				}

				return hasFields;
			}
			catch
			{
				/* Ignored */
			}

			return null;
		}

		private void ConvertQuote(Range cell, bool isColumn)
		{
			try
			{
				var cellOffsetRow = isColumn ? -1 : 0;
				var cellOffsetColumn = isColumn ? 0 : -1;
				// Only formulas that ParseFormula accepts are added, starting from the cell one
				// step before the run start.
				var quoteDatas =
					ExcelUtilities.AggregateExcelValues(cell.Offset[cellOffsetRow, cellOffsetColumn],
						isColumn, false, new List<QuoteData>(),
						(string formula, out QuoteData result) =>
						{
							result = ParseFormula(formula);
							return result != null;
						},
						(current, quoteData) =>
						{
							current.Add(quoteData);
							return current;
						});

				StopAdvise(cell, quoteDatas.Count, isColumn);

				var selectedSymbols = quoteDatas.Select(x => new SimpleSelectedSymbol(new Leaf(true) { Symbol = x.Symbol }));

				// First throws on an empty list, and that message becomes the cell comment. Every
				// formula must list the same fields in the same order.
				var fields = quoteDatas.First().Fields;

				foreach (var quoteFields in quoteDatas.Select(x => x.Fields))
				{
					if (!fields.SequenceEqual(quoteFields))
						throw new Exception("Invalid fields in formula.");
				}

				var hasHeaders = FindHeaders(cell, fields.Length, isColumn);
				if (!hasHeaders.HasValue)
					throw new Exception("Fields not found.");

				// Will we use excel Headings?
				var showEmptyLine = isColumn && hasHeaders.Value;

				var options = new InsertQuoteOptions
				{
					ColumnDisplay = hasHeaders.Value ? ColumnDisplay.Headings : ColumnDisplay.FieldNames,
					QuotesDirection = isColumn ? QuotesDirection.Rows : QuotesDirection.Columns,
					ShowEmptyLineBelowHeader = showEmptyLine,
					KeepExistingFormatting = true,
				};

				var availableFields =
					DefaultFieldSet.SetFields
					.ToDictionary(field => field.Name);

				// The block is anchored one step before the run start, or two steps when the empty
				// line is shown. For example, a column run with headers starting at row 10 is
				// inserted at row 8.
				var actualOffset = showEmptyLine ? 2 : 1;

				InsertHelpers.InsertQuoteData(
					cell.Offset[actualOffset * cellOffsetRow, actualOffset * cellOffsetColumn], options, selectedSymbols, fields, availableFields,
					GetDescription(options, selectedSymbols, fields), false).Execute();
			}
			catch (Exception e)
			{
				// Failures, including the two thrown above, end up as a comment on the run's first
				// cell and are not rethrown.
				ExcelUtilities.AddComment(cell, e.Message, true);
			}
		}

		/// <summary>
		/// Steps down for column runs and right for row runs, and skips cells where the macro call
		/// fails.
		/// </summary>
		private void StopAdvise(Range cell, int count, bool isColumn)
		{
			var row = isColumn ? 1 : 0;
			var column = !isColumn ? 1 : 0;
			for (var i = 0; i < count; i++)
			{
				try
				{
					var currentCell = cell.Offset[i * row, i * column];

					_application.Run("MVXLTOOLS.xla!stopAdvise", currentCell);
				}
				catch
				{
					/* ignored */
				}
			}
		}

		// Ambient description
		private string GetDescription(InsertQuoteOptions preferences,
						  IEnumerable<ISelectedSymbol> symbols,
						  IEnumerable<string> fields)
		{
			// The serialised count, field list and options are passed to InsertQuoteData as the
			// description.
			var descriptionCreator = new DescriptionCreator
			{
				NumberOfResultLeafs = symbols.Count(),
				ResultFields = fields.ToArray(),
				Options = preferences
			};

			return PropertyStore.Save(descriptionCreator);
		}

		private class DescriptionCreator
		{
			[Saveable(SaveType.Property)]
			public int NumberOfResultLeafs { get; set; }

			[Saveable(SaveType.Property)]
			public string[] ResultFields { get; set; }

			[Saveable(SaveType.Complex)]
			public InsertQuoteOptions Options { get; set; }
		}

		private class QuoteData
		{
			public string Symbol { get; set; }
			public string[] Fields { get; set; }
		}
	}
}
