/*
 * Lays out intraday history for a sheet. The constructor sizes two date columns. FillIntradayDates
 * fills one with UTC date formulas and the other with the same dates converted to publisher or
 * local time. Each symbol's columns hold Gv history formulas that take their dates from the UTC
 * column. Relative ranges index a base date formula back from the latest bar, while fixed ranges
 * wrap each listed date in GvDateIdentity. With simple static data and a time series, values are
 * read from the series and only the first and last rows keep formulas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;

namespace Storm.Layout
{
    public abstract class IntradayLayoutManagerBase : DateRangeLayoutManager
    {

        /// <summary>
        /// Dates as displayed: each cell converts a UTC date to publisher or local time, or holds a
        /// rounded formula when the current bar is skipped.
        /// </summary>
        private readonly Column _dates;
        /// <summary>
        /// Dates in UTC; every data formula takes its Date argument from this column, whichever
        /// column is displayed.
        /// </summary>
        private readonly Column _datesUTC;
        private readonly int _numberOfDates;

        /// <summary>
        /// Only intraday aggregation is accepted; any other period throws ArgumentException naming
        /// historyOptions. GetIntradayNumberOfPeriods is called from here, so an override runs
        /// before the derived constructor body and must not rely on fields that body sets.
        /// </summary>
        protected IntradayLayoutManagerBase(IHistoryOptions historyOptions) : this(historyOptions, null, null)
        {
        }

        protected IntradayLayoutManagerBase(IHistoryOptions historyOptions, ILayoutManagersConfig config, DateTime? refreshTimestamp)
            : base(historyOptions, config, refreshTimestamp)
        {
            if (_dateOptions.SelectedPeriod != AggregationType.Intraday)
            {
                throw new ArgumentException(string.Format("Invalid aggregation specified in {0}: expected {1}, received {2}", "DateOptions", "Intraday", _dateOptions.SelectedPeriod), "historyOptions");
            }
            _numberOfDates = GetNumberOfDates();
            _dates = new Column(_numberOfDates);
            _datesUTC = new Column(_numberOfDates);
        }

        protected abstract string GetFormatForIntraday(string selectedField, string symbol, SymbolPrecision selectedSymbolPrecision);

        /// <summary>
        /// The field of that name in the first time series that has one.
        /// </summary>
	    protected virtual Field GetIntradayField(string field) => _historyOptions.TimeSeries.Select(series => series.GetFieldByName(field)).FirstOrDefault(f => f != null);
        protected abstract int GetIntradayNumberOfPeriods();

	    protected override int GetNumberOfDates()
        {
             return GetIntradayNumberOfPeriods();
        }
        /// <summary>
        /// The UTC column is shown only when local time is off and the preferred display is UTC;
        /// publisher or local display uses the converted column.
        /// </summary>
        protected override Column GetDatesColumn()
        {
            return IsUTC() ? _datesUTC : _dates;
        }

        protected override IEnumerable<Column> GetSymbolFieldColumns(int idxSymbol)
        {
            return GetSymbolFieldColumnsImpl(idxSymbol);
        }

        protected override IEnumerable<Cell> GetSymbolFieldCells(SymbolData symbol)
        {
            return GetFieldCells(symbol);
        }

        /// <summary>
        /// Must agree with GetFieldCells and GetSymbolFieldColumnsImpl: one column per selected
        /// field plus one per moving-average interval.
        /// </summary>
        protected override int GetNumberOfSymbolColumns(SymbolData symbol)
        {
            return symbol.SelectedFields.Count + _movingAverageIntervals.Count;
        }


        protected override void AddDates()
        {
            FillIntradayDates();
        }

        /// <summary>
        /// Header cells are the field names, then one moving-average title per interval built from
        /// the first field, or from null when no fields are selected.
        /// </summary>
        private IEnumerable<Cell> GetFieldCells(SymbolData sym)
        {
            if (sym.SelectedFields != null)
            {
                var fieldSelectors = sym.SelectedFields.Select(field => Cell.From(field));
                var movingAverageSelectors = _movingAverageIntervals.Select(interval => Cell.From(LayoutUtils.GetFormattedMovingAverageTitle(interval, sym.SelectedFields.FirstOrDefault())));
                return fieldSelectors.Concat(movingAverageSelectors);
            }
            else
            {
                var movingAverageSelectors = _movingAverageIntervals.Select(interval => Cell.From(LayoutUtils.GetFormattedMovingAverageTitle(interval, null)));
                return movingAverageSelectors;
            }
        }



        private bool IsUTC()
        {
            return (!_dateOptions.UseLocalTime) && (_preferences.TimeZoneDisplay == TimeZoneDisplay.UTC);
        }

        /// <summary>
        /// Picks a typed reader for double? and long? fields so those values skip the generic
        /// GetSlow path; any other type, or a field whose declared type doesn't match its generic
        /// class, falls back to GetSlow.
        /// </summary>
        private Func<FieldReader, Cell> GetFieldReader(Field field)
        {
            if (field.Type == typeof(double?))
            {
                var doubleField = field as Field<double?>;
                if (doubleField != null)
                {
                    return reader => Cell.FromDouble(new DoubleValue(reader.Get(doubleField)));
                }
            }

            if (field.Type == typeof(long?))
            {
                var longField = field as Field<long?>;
                if (longField != null)
                {
                    return reader => Cell.FromLong(new LongValue(reader.Get(longField)));
                }
            }

            return reader => Cell.From(PrimitiveValue.From(reader.GetSlow(field)));
        }

        private IEnumerable<Column> GetSymbolFieldColumnsImpl(int index)
        {
            // A series is used only when static data is Simple and time series were supplied;
            // otherwise series stays null and every row gets a formula.
            var series = _historyOptions.TimeSeries.IsEmpty() || _historyOptions.Preferences.StaticData != StaticDataBehavior.Simple ? null :
                    _historyOptions.TimeSeries[index];
            var parameters = new Parameters(_selectedSymbols[index], _preferences);
            var list = new List<Column>(_fieldRows[index].Length);
            var hist = parameters.History(_dateOptions);

            var fields = _selectedSymbols[index].SelectedFields;

            int count = fields.Count;
            // Field t sits at offset t * period in this symbol's field row; with period 1 that is
            // offset t.
            int period = 1;
            for (int t = 0; t < count; ++t)
            {
                // The symbol reference is absolute and the field reference column-typed, as the
                // mapper defines them.
                var symbol = new CellReference(_symbols[index][0], _mapper.Type(ReferenceType.Absolute));
                var field = LazyValue.From(_fieldRows[index], t * period, _mapper.Type(ReferenceType.Column));
                var col = GetSymbolDataColumn(symbol, field, hist, series, fields[t]);

                list.Add(col);
                col.Format.NumberFormat = GetFormatForIntraday(fields[t], _selectedSymbols[index].Symbol, _selectedSymbols[index].Conversions.Precision);
            }
            // Moving averages are derived from the first field's column and appended after all
            // field columns.
            if (fields.Any())
            {
                list.AddRange(GetMovingAverageColumns(list[0]));
            }
            return list;
        }

        private Column GetSymbolDataColumn(CellReference symbol, LazyValue field, IEnumerable<WithValue> parameters, TimeSeries series, string stringField)
        {
			// Without a series every date row holds a formula; with one only the first and last
			// rows do, so 5 dates gives rows 0 and 4, and rows 1 to 3 keep values read from the
			// series.
			var rows = series == null ? Enumerable.Range(0, _numberOfDates) : new[] { 0, _numberOfDates - 1 };
	        var formulaColumn = new Column(Enumerable.Repeat(Cell.Empty(), _numberOfDates));

            if (series != null)
            {
                var reader = GetFieldReader(GetIntradayField(stringField));

                // Each intraday date is looked up in the series. A value appears only when the
                // iterator isn't on its head and its time matches the date exactly; otherwise the
                // row is blank or #N/A, depending on the blanks strategy.
                formulaColumn = new Column(_dateOptions.IntradayDates.Select(date =>
                {
                    var iterator = series.From(date);
                    if (!iterator.IsOnHead && iterator.Current.Time == date)
                    {
                        return reader(iterator.Current);
                    }
                    return _preferences.BlanksStrategy != BlanksStrategy.NotAvailable ? Cell.Empty() : new Cell(new PrimitiveValue<string>("#N/A"));
                }));
            }

	        foreach (var i in rows)
            {
				// The name comes from the selected period, which the constructor fixes to
				// Intraday, giving GvIntraday; its date is the UTC cell of the same row.
				var formula = new GvHistoryFormula(string.Format("Gv{0}", _dateOptions.SelectedPeriod))
                {
					Symbol = symbol,
					Compression = _dateOptions.IntradayCompression,
					Field = field,
					Date = _datesUTC[i, 0],
					Parameters = parameters
				};
                // Under NotAvailable the formula is wrapped as IF(formula<>"", formula, "#N/A"),
                // so empty results show #N/A.
                if (_preferences.BlanksStrategy == BlanksStrategy.NotAvailable)
                {
                    var ifFormula = new GenericFormula("IF");
                    ifFormula.Add(new ExcelNotEqualFormula(formula, "\"\""));
                    ifFormula.Add(formula);
                    ifFormula.Add(new PrimitiveValue<string>("#N/A"));
                    formulaColumn[i] = new Cell(ifFormula);
                }
                else
                {
                    formulaColumn[i] = new Cell(formula);
                }
			}

            return formulaColumn;
        }

        /// <summary>
        /// Base for relative dates with one symbol: the Date field of that symbol's history,
        /// anchored at the intraday now date; FillIntradayDates indexes it per row.
        /// </summary>
        private WithIndex GetBaseFormulaForSingleSymbol()
        {
            var parameters = new Parameters(_selectedSymbols[0], _preferences);
            bool isStatic = _preferences.StaticData == StaticDataBehavior.Simple;

            return new GvHistoryFormula(string.Format("Gv{0}", _dateOptions.SelectedPeriod))
            {
                Symbol = new CellReference(_symbols[0][0], _mapper.Type(ReferenceType.Absolute)),
                Compression = _dateOptions.IntradayCompression,
                Field = new StringValue("Date"),
                Date = CommonDateOptionsProvider.IntradayNowDate(isStatic, _dateOptions),
                Parameters = parameters.History(_dateOptions)
            };
        }

        /// <summary>
        /// Base for relative dates with several symbols: one combined date series over the
        /// concatenated symbols from GetCombinedDates.
        /// </summary>
        private WithIndex GetBaseFormulaForMultipleSymbols()
        {
            bool isStatic = _preferences.StaticData == StaticDataBehavior.Simple;

            return new GvCombinedDatesFormula
            {
                Symbols = GetCombinedDates(),
                Date = CommonDateOptionsProvider.IntradayNowDate(isStatic, _dateOptions),
                IsStatic =  isStatic,
                Compression = _dateOptions.IntradayCompression
            };
        }

        /// <summary>
        /// Rebuilds a fresh base formula and replaces its Date with the text of the given formula,
        /// wrapped in FLOOR.MATH unless useFloor is false; callers then index the result to step
        /// back from that date.
        /// </summary>
        private WithIndex RoundForYesterday(WithValue formula, bool useFloor = true)
        {
            if (_selectedSymbols.Count == 1)
            {
                var formulaSingle = (GetBaseFormulaForSingleSymbol() as GvHistoryFormula);
                formulaSingle.Date = PrimitiveValue.From(useFloor ? "FLOOR.MATH(" + formula.Value + ")" : formula.Value);
                return formulaSingle;
            }
            else
            {
                var formulaMultiple = (GetBaseFormulaForMultipleSymbols() as GvCombinedDatesFormula);
                formulaMultiple.Date = PrimitiveValue.From(useFloor ? "FLOOR.MATH(" + formula.Value + ")" : formula.Value);
                return formulaMultiple;
            }
        }

        /// <summary>
        /// In UTC display the UTC date is floored directly; otherwise GvUtcStartDay receives the
        /// UTC and displayed dates, and its result is used unfloored.
        /// </summary>
        private WithIndex CutOffUTC(WithValue dateFormula, WithValue utcFormula)
        {
            if (_preferences.TimeZoneDisplay == TimeZoneDisplay.UTC)
            {
                return RoundForYesterday(utcFormula);
            }
            else
            {
                var gvUtcStartDay = new GenericFormula("GvUtcStartDay");
                gvUtcStartDay.Add(utcFormula);
                gvUtcStartDay.Add(dateFormula);
                return RoundForYesterday(gvUtcStartDay, false);
            }
        }

		private void FillIntradayDates()
        {
            // Publisher time takes the first selected symbol as an extra first argument; the local
            // conversion takes only the date.
            string method = _preferences.TimeZoneDisplay == TimeZoneDisplay.Publisher ? "GvPublisher" : "GvLocal";

            if (_dateOptions.SelectedSpecType == HistoryRequestSpecType.Relative)
            {
                var dateRef = _selectedSymbols.Count == 1 ? GetBaseFormulaForSingleSymbol() : GetBaseFormulaForMultipleSymbols();

                // Offsets run from 1 - N up to 0, so the last row is the latest bar; with N = 3
                // the rows use -2, -1 and 0.
                for (int i = 1; i <= _numberOfDates; i++)
                {
                    // When skipping the current bar every row starts from index 0 and the shift
                    // moves into the rounded formulas below, whose offsets i - N - 1 give -3, -2
                    // and -1 for N = 3, one bar earlier than usual.
                    var subdateUTC = _dateOptions.SkipCurrentBar ? dateRef.WithIndex(0) : dateRef.WithIndex(i - _numberOfDates);
                    var gv = new GenericFormula(method);


                    if (_preferences.TimeZoneDisplay == TimeZoneDisplay.Publisher)
                    {
                        gv.Add(StringValue.From(StringExtensions.Escape(_selectedSymbols.First().Symbol)));
                    }
                    gv.Add(subdateUTC);

                    WithValue dateRound = _dateOptions.SkipCurrentBar ? RoundForYesterday(gv).WithIndex(i - _numberOfDates - 1) : (WithValue)gv;
                    
                    var subdate = _dateOptions.SkipCurrentBar ? CutOffUTC(gv, subdateUTC).WithIndex(i - _numberOfDates - 1) : subdateUTC;
                    _datesUTC.Add(new Cell((WithValue)subdate));
                    _dates.Add(new Cell(dateRound));
                }
            }
            else
            {
                // Fixed dates come from the options list, which must hold at least _numberOfDates
                // entries. Each date is written with the invariant culture so the sheet formula
                // receives the same text on every machine.
                var dates = _dateOptions.IntradayDates.ToArray();
                for (int i = 0; i < _numberOfDates; i++)
                {
                    var gIdentity = new GenericFormula("GvDateIdentity");
                    gIdentity.Add(new StringValue(dates[i].ToString(CultureInfo.InvariantCulture)));
                    _datesUTC.Add(new Cell(gIdentity));
                    var gv = new GenericFormula(method);


                    if (_preferences.TimeZoneDisplay == TimeZoneDisplay.Publisher)
                    {
                        gv.Add(StringValue.From(StringExtensions.Escape(_selectedSymbols.First().Symbol)));
                    }

                    gv.Add(gIdentity);
                    _dates.Add(new Cell(gv));
                }
            }
        }

        /// <summary>
        /// Serializes symbols into a concatenation for GvCombinedDates: each entry is the symbol's
        /// cell reference plus its serialized options after the first ';', and entries are joined
        /// by '|'.
        /// </summary>
        private IEnumerable<ExcelConcatenationFormula> GetCombinedDates()
        {
            var concatenations = new List<ExcelConcatenationFormula>();

            var combinedDates = new ExcelConcatenationFormula();
            int currentLength = 0;
            for (int i = 0; i < _selectedSymbols.Count; i++)
            {
                var symbolString = _selectedSymbols[i].SerializeIntoString(';', ':');
                // The check counts serialized text plus pipes, but not the next pipe. With strings
                // of 100, 100 and 50 characters, the length is 201 before the third, and 251
                // exceeds 240. The first two are kept as a chunk and the loop stops, so the result
                // never holds more than one concatenation.
                if ((currentLength + symbolString.Length) > 240)
                {
                    concatenations.Add(combinedDates);
                    combinedDates = new ExcelConcatenationFormula();
                    currentLength = 0;

                    if (concatenations.Count >= 1)
                    {
                        break;
                    }
                }

                // No pipe before first symbol
                if (currentLength > 0)
                {
                    combinedDates.Add("|");
                    currentLength++;
                }

                combinedDates.Add(new CellReference(_symbols[i][0], _mapper.Type(ReferenceType.Absolute)));
                var indexOfStart = symbolString.IndexOf(';');
                if (indexOfStart > 0)
                {
                    combinedDates.Add(";" + symbolString.Substring(indexOfStart + 1));
                }

                currentLength = symbolString.Length + currentLength;
            }

            // Reached when the loop ends without overflow; an empty selection yields an empty
            // list.
            if (currentLength > 0)
            {
                concatenations.Add(combinedDates);
            }

            return concatenations;
        }
    }
}
