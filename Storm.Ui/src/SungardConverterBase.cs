/*
 * Rewrites a worksheet time table whose header cells hold vendor column formulas, so that each
 * date cell under every column gets a generated formula. ConvertTimeTable starts at a header cell
 * and looks first rightwards, then downwards, for a parseable column formula, which fixes the
 * table's orientation. It then collects the run of date cells, writes "Date" and the converted
 * dates, and yields one deferred action per column formula that fills that column. Subclasses
 * supply formula parsing, symbol lookup, data checks, date conversion and the marker texts.
 * SungardColumnData carries each column's parsed values into CreateFormula.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Storm.DataSource;

namespace Storm.Ui
{
    public abstract class SungardConverterBase : IHistoryConverter
    {
        /// <summary>
        /// Maps a field suffix found at the end of a symbol parameter to the field name used in the
        /// generated formula, e.g. "Mid" becomes "Mid Point" and "Open Interest" becomes "OpInt".
        /// </summary>
        private static readonly Dictionary<string, string> _fields = new Dictionary<string, string>()
        {
            {"Open", "Open"},
            {"High", "High"},
            {"Low", "Low"},
            {"Close", "Close"},
            {"Mid", "Mid Point"},
            {"Volume", "Volume"},
            {"Open Interest", "OpInt"},
        };

        /// <summary>
        /// ParseSymbolParam applies these in enumeration order, each to the result of the previous
        /// one, so "No.2" becomes "No. 2" and leftover apostrophes are removed by the last entry.
        /// </summary>
        private static readonly Dictionary<string, string> _symbolReplacements = new Dictionary<string, string>()
        {
            {"No.2", "No. 2"},
            {"No2", "No. 2"},
            {"No.6", "No. 6"},
            {"No6", "No. 6"},
            {"Platt's", "Platts"},
            {"Ass'd", "Assd"},
            {"'", string.Empty},
        };

        /// <summary>
        /// Serves two purposes: it caps how many cells TryFindCellWithFormula probes (offsets 1 to
        /// 99), and how many visible non-formula cells the conversion loop skips before it stops.
        /// </summary>
        const int _emptyColumnsLimit = 100;

        /// <summary>
        /// Returns null when the text is not a recognized column formula, and every caller here
        /// relies on that null.
        /// </summary>
        protected abstract SungardColumnData ParseColumnFormula(string formula);
        /// <summary>
        /// FindUnknownSymbols treats null or empty as unmapped, while GetSymbolName reacts only to
        /// null.
        /// </summary>
        protected abstract string FindMatchingSymbol(SungardColumnData formula);
        protected abstract bool IsDataOk(Range cell, SungardColumnData columnData);
        /// <summary>
        /// Receives the number of collected date cells and a symbol string, which is either quoted
        /// or a cell address.
        /// </summary>
        protected abstract IList<string> ConvertDates(SungardColumnData columnData, int numberOfDates, string symbol);

        public abstract string DateFormula { get; }
        /// <summary>
        /// When non-null, this check replaces the DateFormula substring test in
        /// TryFindCellWithFormula, but the main conversion loop still tests DateFormula.
        /// </summary>
        public abstract Predicate<Range> DateCondition { get; }

        public abstract string ColumnFormula { get; }

        protected static string ParseSymbolParam(string symbol)
        {
            foreach (var kvp in _symbolReplacements)
            {
                symbol = symbol.Replace(kvp.Key, kvp.Value);
            }
            return symbol;
        }

        /// <summary>
        /// Example: "Crude Oil Mid" ends with " Mid", giving Symbol "Crude Oil", Field "Mid" and
        /// GvField "\"Mid Point\"". A parameter with no known suffix keeps its whole text as Symbol
        /// and defaults to Close.
        /// </summary>
        protected void ExtractSymbolNameAndField(SungardColumnData columnData, string param)
        {
            columnData.Symbol = param;

            var fieldInternal = "Close";
            var field = "Close";

            foreach (var key in _fields.Keys)
            {
                if (!param.EndsWith(" " + key, StringComparison.Ordinal))
                    continue;

                var index = param.LastIndexOf(key);
                columnData.Symbol = param.Substring(0, index).TrimEnd();
                fieldInternal = param.Substring(index).TrimStart();
                field = _fields[fieldInternal];
                break;
            }

            columnData.Field = fieldInternal;
            columnData.GvField = string.Format("\"{0}\"", field);
        }

        public IEnumerable<string> FindUnknownSymbols(Worksheet sheet)
        {
            // The predicate keeps cells whose formula parses but has no matching symbol, and the
            // selector reads the parsed Symbol of each kept cell.
            return sheet.Transform<string>(ColumnFormula, cell => ((SungardColumnData)ParseColumnFormula(cell.Formula)).Symbol, cell =>
            {
                SungardColumnData columnData = ParseColumnFormula(cell.Formula);
                return columnData != null && string.IsNullOrEmpty(FindMatchingSymbol(columnData));
            });
        }

        /// <summary>
        /// With no mapping, the cell's own address is used as the symbol, so the generated formula
        /// refers to that cell until someone replaces it. Only when markCell is true is a note
        /// attached asking for the replacement.
        /// </summary>
        protected string GetSymbolName(Range columnCell, SungardColumnData columnData, bool markCell)
        {
            var symbol = FindMatchingSymbol(columnData);
            if (symbol == null)
            {
                symbol = columnCell.Address;
                if (markCell)
                    columnCell.AddComment("We don't have mapping for symbol. Replace this value with GVSI symbol when found.");
            }
            else
            {
                symbol = string.Format("\"{0}\"", symbol);
            }

            return symbol;
        }

        /// <summary>
        /// Steps away from the cell in the given direction, e.g. (0,1) moves right, starting one
        /// step out. It returns the first cell whose formula parses, or null on reaching a date
        /// cell. Any exception during the walk is swallowed and treated as not found.
        /// </summary>
        private Range TryFindCellWithFormula(Range cell, int rowOffset, int columnOffset)
        {
            try
            {
                for (int rowAndColOffset = 1; rowAndColOffset < _emptyColumnsLimit; rowAndColOffset++)
                {
                    var currentCell = cell.Offset[rowOffset * rowAndColOffset, columnOffset * rowAndColOffset];

                    string formula = (string)currentCell.Formula;

                    if (DateCondition != null && DateCondition(currentCell))
                    {
                        return null;
                    }
                    if (DateCondition == null && formula != null && formula.Contains(DateFormula))
                    {
                        return null;
                    }
                    if (ParseColumnFormula(formula) != null)
                    {
                        return currentCell;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        public Task<IEnumerable<Action>> ConvertTimeTable(Worksheet sheet, Range cell, bool markConvertedCells,
                                                          ConnectionSet connectionSet)
        {
            // The task is already completed, but the iterator inside it has not run yet, so no
            // cell changes until the caller enumerates the result.
            var tcs = new TaskCompletionSource<IEnumerable<Action>>();

            var actions = ConvertTimeTableImpl(sheet, cell, markConvertedCells);

            tcs.SetResult(actions);
            return tcs.Task;
        }

        private IEnumerable<Action> ConvertTimeTableImpl(Worksheet sheet, Range cell, bool markConvertedCells)
        {
            // isColumn false means the dates run down from the header and the series run
            // rightwards; true means the dates run along a row and the series run downwards.
            bool isColumn;
            // the tested cell is column
            var colCell = TryFindCellWithFormula(cell, 0, 1);
            if (colCell != null)
            {
                isColumn = false;
            }
            else
            {
                // the tested cell is row
                colCell = TryFindCellWithFormula(cell, 1, 0);
                if (colCell != null)
                {
                    isColumn = true;
                }
                else
                {
                    cell.AddComment("Invalid formula");
                    yield break;
                }
            }

            SungardColumnData colData = ParseColumnFormula(colCell.Formula);
            var addRow = (isColumn ? 0 : 1);
            var addColumn = (isColumn ? 1 : 0);

            var dateCell = cell.Offset[addRow, addColumn];
            var dateAddresses = new List<string>();
            try
            {
                DateTime date;
                // Collection stops at the first empty or non-date cell, and an exception keeps
                // whatever addresses were gathered before it.
                while (dateCell.Value != null &&
                       DateTime.TryParse(dateCell.Value.ToString(CultureInfo.InvariantCulture), out date))
                {
                    string address = dateCell.Address;
                    //Removing irrelevant data from the address" (xlA1)- col/ row"); 
                    var a1Address = isColumn ? address.Remove(address.LastIndexOf('$'), 1) : address.Remove(address.IndexOf('$'), 1);
                    dateAddresses.Add(a1Address);
                    dateCell = dateCell.Offset[addRow, addColumn];
                }
            }
            catch
            {
            }

            if (dateAddresses.Count == 0)
            {
                cell.AddComment("Can't find dates");
                yield break;
            }
            // The header is overwritten only after at least one date was found.
            cell.Formula = string.Empty;
            cell.Value = @"Date";

            var dates = ConvertDates(colData, dateAddresses.Count,
                                     GetSymbolName(cell.Offset[addColumn, addRow], colData, false));
            if (dates.Count > 0)
            {
                var nDates = dates.Count;

                object[,] vv;
                if (isColumn)
                    vv = new object[1, nDates];
                else
                    vv = new object[nDates, 1];

                // Only one index grows, because the other multiplier is zero: with isColumn false
                // and three dates, entries [0,0], [1,0] and [2,0] fill the three cells below the
                // header.
                for (int i = 0; i < nDates; i++)
                {
                    vv[i * addRow, i * addColumn] = dates[i];
                }

                sheet.Range[cell.Offset[addRow, addColumn].Address, cell.Offset[nDates * addRow, nDates * addColumn].Address]
                     .Value2 = vv;
            }

            string formula = colCell.Formula;

            // Each parseable cell yields an action and resets the counter. Other cells are
            // skipped, and only visible cells with nonzero size count towards the limit.
            var emptyColumnsCount = 0;
            while (true)
            {
                if (colData != null)
                {
                    emptyColumnsCount = 0;
                    // Copies are taken so that each lambda keeps its own cell and data, since
                    // colCell and colData are reassigned when the loop advances.
                    var columnCell = colCell;
                    var columnData = colData;

                    Action act = () =>
                    {
                        if (!IsDataOk(columnCell, columnData))
                            return;

                        var symbol = GetSymbolName(columnCell, columnData, true);
                        columnCell.Value = columnData.Description;

                        var count = dateAddresses.Count;
                        object[,] values;
                        if (isColumn)
                            values = new object[1, count];
                        else
                            values = new object[count, 1];

                        // GvSymbol must be set before CreateFormula runs. The "{0}" left in that
                        // formula is then filled with each date address in turn.
                        columnData.GvSymbol = symbol;
                        var columnFormula = CreateFormula(columnData);
                        for (int i = 0; i < count; i++)
                        {
                            columnData.GvBarDate = dateAddresses[i];
                            values[i * addRow, i * addColumn] = string.Format(columnFormula, columnData.GvBarDate);
                        }

                        sheet.Range[columnCell.Offset[addRow, addColumn].Address, columnCell.Offset[count * addRow, count * addColumn].Address]
                             .Value2 = values;

                        try
                        {
                            // This is the cell just past the filled range. Example: with header D4
                            // and three dates, D5:D7 gets the formulas, and D8, if its text starts
                            // with "Average :" (any case), becomes an AVERAGE over that range.
                            var averageCell = columnCell.Offset[(count + 1) * addRow, (count + 1) * addColumn];
                            object averageValue = averageCell.Value;
                            var averageText = string.Empty;
                            if (averageValue != null)
                                averageText = averageValue.ToString();

                            if (averageText.StartsWith("Average :", true, CultureInfo.InvariantCulture))
                            {
                                string first = columnCell.Offset[addRow, addColumn].Address;
                                string last = columnCell.Offset[count * addRow, count * addColumn].Address;
                                averageCell.Formula = string.Format("=AVERAGE({0}:{1})", first, last);
                            }
                        }
                        catch
                        {
                        }
                    };

                    // The action runs only when the caller invokes it, and all actions share
                    // dateAddresses and the sheet.
                    yield return act;

                    try
                    {
                        colCell = colCell.Offset[addColumn, addRow];
                        formula = colCell.Formula;
                        colData = ParseColumnFormula(formula);
                    }
                    catch
                    {
                        break;
                    }
                    continue;
                }

                // A cell that mentions the column formula but does not parse is flagged for the
                // user.
                if (formula != null && formula.Contains(ColumnFormula))
                    colCell.AddComment("Invalid formula");

                // Because && binds tighter than ||, the loop stops at a date formula or once more
                // than the limit of empty cells has been counted.
                if (formula != null && formula.Contains(DateFormula) || emptyColumnsCount > _emptyColumnsLimit)
                    break;

                // Size and visibility are read before moving on, so they describe the cell being
                // skipped.
                double w = isColumn ? colCell.Height : colCell.Width;

                bool hidden = isColumn ? colCell.EntireRow.Hidden : colCell.EntireColumn.Hidden;

                try
                {
                    colCell = colCell.Offset[addColumn, addRow];
                    formula = colCell.Formula;
                    colData = (ParseColumnFormula(formula));
                }
                catch
                {
                    break;
                }

                if (!hidden && w > double.Epsilon)
                {
                    emptyColumnsCount++;
                }
            }
        }

        protected virtual string CreateFormula(SungardColumnData colData)
        {
            // The literal "{0}" stays in the result as a placeholder for the bar date, and the
            // empty arguments are left blank between the commas. ConversionRatio is placed
            // directly between "=" and the function name.
            return string.Format("={0}{1}({2}, {3}, {4}, , {5}, {6}, , {7})",
                colData.ConversionRatio,
                colData.DateFunction,
                colData.GvSymbol, colData.GvField, "{0}", colData.GvCurr, colData.GvUnits, colData.GvBlanksStrategy);
        }

        /// <summary>
        /// Holds one column's values, which are filled by ParseColumnFormula and
        /// ExtractSymbolNameAndField. GvSymbol and GvBarDate are then set during conversion.
        /// </summary>
        protected abstract class SungardColumnData
        {
            public string Symbol { get; set; }
            public string Field { get; set; }
            public string Description { get; set; }
            public string ConversionRatio { get; set; }
            public string DateFunction { get; set; }
            public string GvSymbol { get; set; }
            public string GvField { get; set; }
            public string GvCompression { get; set; }
            public string GvBarDate { get; set; }
            public string GvIndex { get; set; }
            public string GvCurr { get; set; }
            public string GvUnits { get; set; }
            public string GvLeadLag { get; set; }
            public string GvBlanksStrategy { get; set; }
            public string GvIsoOptions { get; set; }
        }
    }
}
