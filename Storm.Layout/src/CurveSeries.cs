/*
 * Lays out forward-curve data as a spreadsheet table made of a marker cell, a row of
 * GvCurveSeriesHeader formulas, optional field-name and curve-date rows, a dates column, and one
 * data column for each symbol and curve date. CurveDateSeries holds the fetched values for one
 * curve date, and ExpirationDatesData holds the date axis that every column shares.
 * CurveSeriesLayoutManagerBase.RangesFor first lets a subclass place its chart, then builds the
 * header, marker and dates column. It then lines each series up against the same dates and hands
 * every column to the subclass chart hooks before FinalizeChart. When the order is newer to older,
 * Rotate is applied to the dates column and to each Ok data column, so their rows stay matched.
 * DateOptionsExtensions turns date options into a row count, a last date and an Aggregation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Reflection;
using QuadeRex.Text;
using Ellevo.Data;
using static Ellevo.Data.FieldValueType;

namespace Storm.Layout
{
    /// <summary>
    /// One curve date's records for a symbol, together with a status; MakeSymbolDataColumn reads
    /// Data only when Status is Ok, and otherwise shows StatusDescription as an error.
    /// </summary>
    public sealed class CurveDateSeries : IGetResponse
    {
        public CurveDateSeries(
            ICurveDate curveDate,
            CurveVersionLabel curveVersion,
            IEnumerable<DataRecord> data,
            FieldValueType valueType,
            IEnumerable<string> contractNames,
            GetResponseStatus status,
            string statusDescription = null)
        {
            // curveDate goes through ThrowIfNull, while null Data and ContractNames are replaced
            // by empty instances, so later enumeration needs no null checks.
            ExceptionHelpers.ThrowIfNull(curveDate, nameof(curveDate));

            CurveDate = curveDate;
            CurveVersion = curveVersion;
            Data = data ?? EmptyArray<DataRecord>.Instance;
            ValueType = valueType;
            ContractNames = contractNames ?? EmptyEnumerable<string>.Instance;
            Status = status;
            StatusDescription = statusDescription;
        }

        public ICurveDate CurveDate { get; }

        public CurveVersionLabel CurveVersion { get; }

        /// <summary>
        /// Records are read in a single forward pass against the ascending expiration dates, so
        /// they need to be in ascending date order too, or matches are skipped.
        /// </summary>
        public IEnumerable<DataRecord> Data { get; }

        public FieldValueType ValueType { get; }

        public IEnumerable<string> ContractNames { get; }

        public GetResponseStatus Status { get; }

        public string StatusDescription { get; }

        private sealed class DateComparer : IComparer<DateTime>
        {
            public int Compare(DateTime x, DateTime y)
            {
                return new QuadeRex.Date(x).CompareTo(new QuadeRex.Date(y));
            }
        }
    }

    /// <summary>
    /// The date axis shared by the whole table; Count sets the length of the dates column and of
    /// every data column.
    /// </summary>
    public sealed class ExpirationDatesData
    {
        public ExpirationDatesData(
            IEnumerable<DateTime> dates,
            IEnumerable<string> contractNames,
            bool intraday,
            TimeZoneInfo displayTimeZone)
        {
            // A null dates argument also discards any contractNames given and leaves Count at 0,
            // which gives an empty dates column and empty data columns.
            if (dates == null)
            {
                Dates = EmptyEnumerable<DateTime>.Instance;
                ContractNames = EmptyEnumerable<string>.Instance;
                Count = 0;
            }
            else
            {
                Dates = dates;
                ContractNames = contractNames ?? EmptyEnumerable<string>.Instance;
                // ICollection.Count avoids enumerating the sequence; otherwise Count() walks it
                // here and the columns walk it again, so a lazy sequence has to yield the same
                // dates each time for the row count to match.
                Count = (dates as System.Collections.ICollection)?.Count ?? dates.Count();
            }

            IsIntraday = intraday;
            // Read only for intraday tables with publisher display; it may be null, and
            // MakeDatesColumn then falls back to local time.
            DisplayTimeZone = displayTimeZone;
        }

        public IEnumerable<DateTime> Dates { get; }

        public IEnumerable<string> ContractNames { get; }

        public int Count { get; }

        public bool IsIntraday { get; }

        public TimeZoneInfo DisplayTimeZone { get; }
    }

    /// <summary>
    /// Base for curve-series layouts: subclasses supply the mapper, chart placement, date
    /// formatting and chart feeding, while this class builds and places the marker, header, names,
    /// curve-date, dates and data ranges.
    /// </summary>
    public abstract class CurveSeriesLayoutManagerBase : LayoutManager
    {
        /// <summary>
        /// Copied into the marker's CurveSeriesInfo in CreateMarker.
        /// </summary>
        private readonly DateTime _lastUpdateTime;

        /// <summary>
        /// Controls static behaviour and marking, the separate curve-date row, time-series order,
        /// weekend skipping and the stored description.
        /// </summary>
        protected readonly ForwardCurveInsertSettings Settings;

        protected readonly ICurveSeriesPreferences Preferences;

        private readonly ILayoutManagersConfig _config = LayoutManagersConfig.Default;

        protected CurveSeriesLayoutManagerBase(
            VeldeliaSymbolFrequency frequency,
            ExpirationDatesData expirationDates,
            IEnumerable<CurveSeriesSymbolData> symbols,
            ICurveSeriesPreferences preferences,
            ForwardCurveInsertSettings settings,
            DateTime lastUpdateTime,
            ILayoutManagersConfig config = null)
        {
            _lastUpdateTime = lastUpdateTime;

            // A null config falls back to the defaults; here the config only supplies
            // ShouldTimeStampRefresh for the marker.
            _config = config ?? LayoutManagersConfig.Default;

            Frequency = frequency;
            // The symbols are copied to an array, so GetTableHeader and RangesFor walk them in the
            // same order; the zero-based index j sent to each header formula comes from this
            // order.
            Symbols = (symbols != null) ? symbols.ToReadOnlyArray() : EmptyReadOnlyArray<CurveSeriesSymbolData>.Instance;
            Preferences = preferences;
            Settings = settings;

            // This virtual call runs before ExpirationDates is set and before any derived
            // constructor body runs, so an override cannot rely on ExpirationDates or on fields
            // the subclass sets in its constructor.
            Mapper = CreateMapper();

            ExpirationDates = expirationDates;
        }

        protected ReferenceMapper Mapper { get; }

        protected VeldeliaSymbolFrequency Frequency { get; }

        protected ReadOnlyArray<CurveSeriesSymbolData> Symbols { get; }

        protected ReadOnlyArray<string> ContractNames { get; }

        protected ExpirationDatesData ExpirationDates { get; }

        /// <summary>
        /// Receives the table origin, the cell where the first date sits (the origin offset by the
        /// header rows), and the arranged dates range.
        /// </summary>
        protected abstract void FormatDates(Point cell, Point current, IRange expDates);

        protected abstract ReferenceMapper CreateMapper();

        protected abstract Point LayChart(Point cell);

        protected abstract string GetFieldFormat(ISelectedCurveSeriesSymbol symbol);

        /// <summary>
        /// Called once per data column after it is arranged, in the same symbol-then-series order
        /// as the header cells.
        /// </summary>
        protected abstract void SetChartData(IRange dates, Point origin, ISelectedCurveSeriesSymbol symbol, ICurveDate curveDate, IRange dataColumn);

        protected abstract void FinalizeChart();

        protected abstract IInsertQuoteOptions CreateCurveOptions();

        /// <summary>
        /// Returns null when there is no timeline frequency, and the header then gets an empty
        /// string. A fixed native frequency is resolved once and reused for every curve date.
        /// Otherwise each curve date is looked up in CurveDateFrequencies, and a curve date missing
        /// from it gives an empty value.
        /// </summary>
        private static Func<ICurveDate, WithValue> MakeRescaleParamProvider(VeldeliaSymbolFrequency timeLineFrequency, ISelectedCurveSeriesSymbol symbol)
        {
            if (timeLineFrequency == null)
            {
                return null;
            }

            if (symbol.NativeFrequency != null)
            {
                var res = MakeRescaleParam(timeLineFrequency, symbol.NativeFrequency, symbol);

                return curveDate => res;
            }

            return curveDate =>
            {
                if (!symbol.CurveDateFrequencies.TryGetValue(curveDate, out VeldeliaSymbolFrequency curveDateFrequency))
                {
                    return StringValue.Empty;
                }

                return MakeRescaleParam(timeLineFrequency, curveDateFrequency, symbol);
            };
        }

        /// <summary>
        /// With no symbol frequency known, aggregation is preferred over interpolation. Otherwise a
        /// coarser timeline, such as a monthly timeline over daily data, uses the aggregation, and
        /// an equal or finer one uses the interpolation. A setting left unset gives
        /// StringValue.From(null).
        /// </summary>
        private static StringValue MakeRescaleParam(VeldeliaSymbolFrequency timeLineFrequency, VeldeliaSymbolFrequency symbolFrequency, ISelectedCurveSeriesSymbol symbol)
        {
            if (symbolFrequency == null)
            {
                if (symbol.RescaleAggregation.HasValue)
                {
                    return StringValue.From(RescaleFormula.Serialize(symbol.RescaleAggregation.Value));
                }

                if (symbol.RescaleInterpolation.HasValue)
                {
                    return StringValue.From(RescaleFormula.Serialize(symbol.RescaleInterpolation.Value));
                }

                return StringValue.Empty;
            }

            string rsStr = null;
            if (timeLineFrequency.IsCoarserThan(symbolFrequency))
            {
                if (symbol.RescaleAggregation.HasValue)
                {
                    rsStr = RescaleFormula.Serialize(symbol.RescaleAggregation.Value);
                }
            }
            else
            {
                if (symbol.RescaleInterpolation.HasValue)
                {
                    rsStr = RescaleFormula.Serialize(symbol.RescaleInterpolation.Value);
                }
            }

            return StringValue.From(rsStr);
        }

        /// <summary>
        /// The order matters: chart placement can move the start cell, the header has to exist
        /// before the marker that refers to it, and rows are stacked with a running index.
        /// </summary>
        public IEnumerable<IRange> RangesFor(Point cell)
        {
            // The cell returned by LayChart, not the one passed in, becomes the arranger's origin.
            cell = LayChart(cell);

            // Arrange takes a row offset, then a column offset, from the origin; the flag tells
            // the arranger whether symbols are laid out in rows.
            var arranger = new TableArranger(cell, Preferences.QuotesDirection == QuotesDirection.SymbolsInRows);

            var (header, names, curveDates) = GetTableHeader();

            var marker = CreateMarker(header);

            IRange dates = MakeDatesColumn();

            // The marker sits at the corner and the header row starts one column to its right,
            // above the data columns.
            arranger.Arrange(marker, 0, 0);
            arranger.Arrange(header, 0, 1);

            // i counts the rows above the dates. With both optional rows, curve dates land in row
            // 1, names in row 2 and dates in row 3; with neither, the dates start in row 1.
            int i = 1;

            if (curveDates != null)
            {
                curveDates = arranger.Arrange(curveDates, i++, 1);
            }

            if (names != null)
            {
                names = arranger.Arrange(names, i++, 0);
            }

            dates = arranger.Arrange(dates, i, 0);

            // Dates are coloured as static only when the behaviour is not the default one and
            // marking is switched on.
            if (Settings.StaticBehavior != default(StaticDataBehavior) && Settings.MarkStatic)
            {
                dates.Format.FontColor = Colors.StaticForeground;
            }

            FormatDates(arranger.Origin, arranger.Origin.Offset(i, 0), dates);

            // Column 0 holds the dates, so data columns start at 1 and advance once per series,
            // which lines them up under the header cells made in the same loop order.
            int j = 1;
            foreach (var symbol in Symbols)
            {
                foreach (var curveDateSeries in symbol.Series)
                {
                    IRange range = MakeSymbolDataColumn(ExpirationDates.Dates, ExpirationDates.Count, curveDateSeries);
                    range = arranger.Arrange(range, i, j++);

                    {
                        // Volatility columns get a fresh default format whose number format comes
                        // from the symbol's selected precision, replacing whatever format the
                        // range had before.
                        if (symbol.ResolvedField?.ValueType == YearlyVolatility
                            || symbol.ResolvedField?.ValueType == Volatility)
                        {
                            range.Format = RangeFormat.GetDefault();
                            range.Format.NumberFormat = symbol.Symbol.SelectedPrecision.ToDisplayName();
                        }
                    }

                    SetChartData(dates, arranger.Origin, symbol.Symbol, curveDateSeries.CurveDate, range);
                }
            }

            // Runs only after every column has been passed to SetChartData.
            FinalizeChart();

            // The arranger is returned as the sequence of placed ranges.
            return arranger;
        }

        /// <summary>
        /// Builds a header row with one GvCurveSeriesHeader formula per series. It also builds a
        /// names row beginning with "Date" when columns are displayed, and a curve-date row when
        /// curve dates go in their own row.
        /// </summary>
        private (IRange header, IRange names, IRange curveDates) GetTableHeader()
        {
            // Only sizes the rows; it counts each symbol's curve dates with the weekend setting.
            int internalColumns = Symbols.Sum(s => s.Symbol.GetCurveDates(Settings.SkipWeekends).Count());

            // Builds IF(GvIsDateTime(d), TEXT(d, GvLocalFormat("short date")), d), so a referenced
            // cell holding a date is shown as a short date and any other content is shown as it
            // is.
            WithValue MakeCellRefDateFormula(WithValue date)
            {
                var ifFormula = new GenericFormula("IF");

                var gvIsDateTime = new GenericFormula("GvIsDateTime");
                gvIsDateTime.Add(date);
                ifFormula.Add(gvIsDateTime);

                {
                    var text = new GenericFormula("TEXT");
                    text.Add(date);
                    var gvLocalFormat = new GenericFormula("GvLocalFormat");
                    gvLocalFormat.Add(StringValue.From("short date"));
                    text.Add(gvLocalFormat);
                    ifFormula.Add(text);
                }

                ifFormula.Add(date);

                return ifFormula;
            }

            // Builds TEXT(date, GvLocalFormat("short date")) so that a fixed curve date is shown
            // in the local short-date format.
            WithValue MakeExactDateFormula(ExactDate exact)
            {
                var textExact = new GenericFormula("TEXT");

                var cellRef = new ExcelFormulas.Date(exact.Date);
                textExact.Add(cellRef);

                var gvLocalFormat = new GenericFormula("GvLocalFormat");
                gvLocalFormat.Add(StringValue.From("short date"));
                textExact.Add(gvLocalFormat);

                return textExact;
            }

            var header = new Row(internalColumns);

            Row names;
            // The "Date" cell goes above the dates column; each series then adds its field name.
            switch (Preferences.ColumnDisplay)
            {
                case ColumnDisplay.None:
                    names = null;
                    break;
                default:
                    names = new Row(internalColumns);
                    names.Add(Cell.From("Date"));
                    break;
            }

            var curveDates = Settings.CurveDatesInSeparateRow ? new Row(internalColumns) : null;

            // Index 0 of the names row is "Date", so each series' field-name cell is taken from
            // index 1 onward and referred to absolutely in its header formula.
            int nameColumn = 1;

            var headerOutputParts = Preferences.HeaderOutputParts;
            {
                // When curve dates have their own row, the CurveDate part is cleared so the header
                // does not show them twice; otherwise it is forced on so the date still appears
                // somewhere.
                if (Settings.CurveDatesInSeparateRow)
                {
                    headerOutputParts &= ~CurveSeriesHeaderOutputParts.CurveDate;
                }
                else
                {
                    headerOutputParts |= CurveSeriesHeaderOutputParts.CurveDate;
                }
            }
            var outputParts = PrimitiveValue.From((int)headerOutputParts);

            for (int j = 0; j < Symbols.Length; j++)
            {
                CurveSeriesSymbolData symbolData = Symbols[j];

                ISelectedCurveSeriesSymbol symbol = symbolData.Symbol;

                // The same quote parameters are appended to every header formula of this symbol.
                IEnumerable<WithValue> curveParams = new Parameters(symbol.AsSymbolData(QueryContexts.Curve)).Quotes();

                string escapedSymbol = symbol.Leaf.Symbol.Escape();
                var cellSymbol = StringValue.From(escapedSymbol);

                var symbolIndex = PrimitiveValue.From(j);

                string headerSymbol = string.Empty;
                var cellHeaderSymbol = StringValue.Empty;

                // With no selected value type, the enum's default (0) is sent.
                var symbolValueType = PrimitiveValue.From((int)symbol.SelectedValueType.GetValueOrDefault());

                var displayTimeZone = PrimitiveValue.From((int)Preferences.TimeZoneDisplay);

                #region TimeSeriesFrequency

                StringValue timeSeriesFrequency;
                Func<ICurveDate, WithValue> rescaleParamProvider;
                // Without a timeline frequency, both the frequency and the rescale arguments are
                // left empty.
                if (Frequency != null)
                {
                    var tsf = StringValue.From(Frequency.Serialized());
                    Func<ICurveDate, WithValue> rpp = MakeRescaleParamProvider(Frequency, symbol);

                    timeSeriesFrequency = tsf;
                    rescaleParamProvider = rpp;
                }
                else
                {
                    var tsf = StringValue.Empty;
                    rescaleParamProvider = null;

                    timeSeriesFrequency = tsf;
                }

                #endregion TimeSeriesFrequency

                {
                    // ok stays true while the header text is a normal description; once it already
                    // carries an error, a failing series does not replace it.
                    bool ok = true;
                    if (Preferences.ColumnDisplay != ColumnDisplay.None)
                    {
                        string str;
                        // A valid header needs an Ok status, a SymbolResolutionResult marked valid
                        // and a non-empty escaped symbol; it reads "SYM - Description", or just
                        // "SYM" when there is no description.
                        if (symbolData.Status == GetResponseStatus.Ok && symbol.Leaf is SymbolResolutionResult resolved)
                        {
                            if (resolved.IsValidSymbol == true && !string.IsNullOrEmpty(escapedSymbol))
                            {
                                string escapedDesc = symbol.Leaf.Description?.Escape();
                                str = (escapedDesc != null) ? escapedSymbol + " - " + escapedDesc : escapedSymbol;
                            }
                            else
                            {
                                ok = false;
                                // A given StatusDescription is appended straight after the symbol
                                // with no separator; only the fallback text carries " - ERROR:".
                                str = escapedSymbol + (symbolData.StatusDescription ?? " - ERROR: Invalid symbol.");
                            }
                        }
                        else
                        {
                            ok = false;
                            str = escapedSymbol + (symbolData.StatusDescription ?? " - ERROR: Invalid symbol.");
                        }

                        headerSymbol = str;
                    }

                    foreach (var dateSeries in symbolData.Series)
                    {
                        var curveDate = dateSeries.CurveDate;

                        WithValue cellName;
                        // Without a names row the field name is embedded as text; with one, a cell
                        // is added to the row and the formula refers to it.
                        if (names == null)
                        {
                            cellName = StringValue.From(symbol.SelectedFieldName);
                        }
                        else
                        {
                            names.Add(Cell.From(symbol.SelectedFieldName));
                            cellName = new CellReference(names[nameColumn++], ReferenceType.Absolute);
                        }

                        var cd = curveDate?.DateValue ?? StringValue.Empty;

                        CurveVersionLabel curveVersion = dateSeries.CurveVersion;
                        // The final version sends an empty label, and any other version sends its
                        // name.
                        var cv = (curveVersion.IsFinal) ? StringValue.Empty : StringValue.From(curveVersion.Name);

                        // A null curve date gives no server parameter, and StringValue.From
                        // receives null.
                        string serverParams = (curveDate == null) ? null : CurveDateUtils.ToServerParam(symbol.Leaf.Symbol, curveDate, Preferences.TimeZoneDisplay);
                        var sp = StringValue.From(serverParams);

                        var headerFormula = new GenericFormula("GvCurveSeriesHeader");
                        headerFormula.Add(cellSymbol);

                        string sd = null;
                        if (symbolData.Status == GetResponseStatus.Fail)
                        {
                            sd = symbolData.StatusDescription ?? "Invalid symbol.";
                        }

                        // Checked after the symbol status, so a series failure message replaces
                        // the symbol failure message.
                        if (dateSeries.Status == GetResponseStatus.Fail)
                        {
                            sd = dateSeries.StatusDescription ?? "Failed to get data.";
                        }

                        // For example, a valid symbol whose series failed gets "SYM - ERROR:
                        // Failed to get data.", built from the unescaped symbol. With
                        // ColumnDisplay None, headerSymbol stays empty and ok stays true, so
                        // failures still get this text.
                        if (sd != null && ok)
                        {
                            cellHeaderSymbol = StringValue.From(symbol.Leaf.Symbol + " - ERROR: " + sd);
                        }
                        else
                        {
                            cellHeaderSymbol = StringValue.From(headerSymbol);
                        }

                        // The arguments are positional: header text, curve date, server
                        // parameters, frequency, rescale, symbol index, name, output parts, value
                        // type, quote parameters, time zone, last-update formula, version. The
                        // order has to be kept.
                        headerFormula.Add(cellHeaderSymbol);
                        headerFormula.Add(cd);
                        headerFormula.Add(sp ?? StringValue.Empty);
                        headerFormula.Add(timeSeriesFrequency);
                        headerFormula.Add(rescaleParamProvider?.Invoke(curveDate) ?? StringValue.Empty);
                        headerFormula.Add(symbolIndex);
                        headerFormula.Add(cellName);
                        headerFormula.Add(outputParts);
                        headerFormula.Add(symbolValueType);
                        headerFormula.AddRange(curveParams);
                        headerFormula.Add(displayTimeZone);

                        header.Add(new Cell(headerFormula));

                        // Only the default (live) behaviour nests GvCurveSeriesLastUpdateTime;
                        // static tables get an empty placeholder, so the version argument keeps
                        // its position.
                        if (Settings.StaticBehavior == default(StaticDataBehavior))
                        {
                            GenericFormula dt = new GenericFormula("GvCurveSeriesLastUpdateTime");
                            dt.Add(cellSymbol);
                            dt.Add(cd);
                            dt.Add(symbolValueType);
                            dt.Add(displayTimeZone);
                            dt.Add(cv);

                            headerFormula.Add(dt);
                        }
                        else
                        {
                            headerFormula.Add(StringValue.Empty);
                        }

                        headerFormula.Add(cv);

                        if (Settings.CurveDatesInSeparateRow)
                        {
                            WithValue cellCurveDate;
                            // Exact dates become a text formula, Today becomes the literal
                            // "Today", a cell reference becomes the IF formula, and any other kind
                            // uses its DisplayString.
                            switch (curveDate)
                            {
                                case ExactDate exactCurveDate:
                                    cellCurveDate = MakeExactDateFormula(exactCurveDate);
                                    break;
                                case Today _:
                                    cellCurveDate = new StringValue("Today");
                                    break;
                                case CellReferenceDate cellRef:
                                    cellCurveDate = MakeCellRefDateFormula(cellRef.DateValue);
                                    break;
                                default:
                                    cellCurveDate = StringValue.From(curveDate.DisplayString);
                                    break;
                            }

                            curveDates.Add(new Cell(cellCurveDate));
                        }
                    }
                }
            } // for j COLUMNS (j < Symbols.Length) [PER SYMBOL]

            // Formatting - OPTIONAL.
            if (!Preferences.KeepExistingFormatting)
            {
                // Bold is applied only for ColumnDisplay.Bold; the names row takes only the bold
                // flag, not the alignment or wrapping.
                var headerFormat = RangeFormat.GetDefault();
                {
                    headerFormat.Bold = Preferences.ColumnDisplay == ColumnDisplay.Bold;
                    headerFormat.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                    headerFormat.VerticalAlignment = XlVAlign.xlVAlignBottom;
                    headerFormat.WrapText = true;
                    headerFormat.AutoFit = true;
                }

                header.Format = headerFormat;

                if (curveDates != null)
                {
                    curveDates.Format = headerFormat;
                }

                if (names != null)
                {
                    names.Format.Bold = headerFormat.Bold;
                }
            }

            return (header, names, curveDates);
        }

        protected static bool IsIntraday(VeldeliaSymbolFrequency frequency)
        {
            // Only the two intraday frequency types count; a null frequency gives false.
            switch (frequency?.FrequencyType)
            {
                case VeldeliaSymbolFrequencyType.Intraday:
                case VeldeliaSymbolFrequencyType.IntradayByBarsInSession:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds the dates column. Intraday dates are converted for display and written as
        /// OLE-automation numbers, so the time of day is kept, while other dates are written as
        /// DATE formulas.
        /// </summary>
        private IRange MakeDatesColumn()
        {
            var values = ExpirationDates.Dates;
            var range = new Column(ExpirationDates.Count);

            IEnumerable<WithValue> dates = EmptyEnumerable<WithValue>.Instance;
            if (ExpirationDates.IsIntraday)
            {
                // Intraday dates are treated as UTC. UTC display leaves them unchanged, Publisher
                // converts to DisplayTimeZone when one is known, and every other case, including
                // Publisher with no zone, uses ToLocalTime.
                switch (Preferences.TimeZoneDisplay)
                {
                    case TimeZoneDisplay.UTC:
                        break;

                    case TimeZoneDisplay.Publisher when ExpirationDates.DisplayTimeZone != null:
                        values = values.Select(dt => TimeZoneInfo.ConvertTimeFromUtc(dt, ExpirationDates.DisplayTimeZone));
                        break;

                    default:
                        values = values.Select(dt => dt.ToLocalTime());
                        break;
                }

                dates = values.Select(ToOleAutomationDate);
            }
            else
            {
                dates = values.Select(ToExcelDate);
            }

            var cells = dates.Select(f => new Cell(f));

            WithValue ToExcelDate(DateTime date)
            {
                return new ExcelFormulas.Date(date);
            }

            // The Select chains are lazy, so the conversions run here, once, while the cells are
            // added.
            cells.Iter(range.Add);

            if (Settings.TimeSeriesOrder == TimeSeriesOrder.NewerToOlder)
            {
                // MakeSymbolDataColumn applies the same Rotate to Ok data columns, so the rows
                // stay matched.
                range.Rotate();
            }

            return range;
        }

        /// <summary>
        /// Merges the ascending dates with the ascending records. For dates 1,2,3 and records at
        /// 2,3,4 it gives empty, v2, v3, and the record at 4 is dropped. The column always has one
        /// cell per date.
        /// </summary>
        private IRange MakeSymbolDataColumn(IEnumerable<DateTime> dates, int datesLength, CurveDateSeries series)
        {
            var column = new Column(datesLength);

            if (series.Status == GetResponseStatus.Ok)
            {
                using (var datesIter = dates.GetEnumerator())
                using (var valuesIter = series.Data.GetEnumerator())
                {
                    var datesIterValid = datesIter.MoveNext();
                    var valuesIterValid = valuesIter.MoveNext();

                    // Volatility values are cast to double, so their boxed values must be doubles
                    // or the cast throws; other types go through PrimitiveValue.From.
                    var numericConversionRequired = series.ValueType == Volatility || series.ValueType == YearlyVolatility;

                    Func<object, WithValue> getCellValue = numericConversionRequired ? o => new DoubleValue((double)o) : (Func<object, WithValue>)(o => PrimitiveValue.From(o));

                    while (datesIterValid && valuesIterValid)
                    {
                        switch (datesIter.Current.CompareTo(valuesIter.Current.Date))
                        {
                            case int i when i < 0:
                                // dates < values
                                column.Add(Cell.Empty());
                                datesIterValid = datesIter.MoveNext();
                                break;

                            case 0:
                                // dates == values
                                column.Add((valuesIter.Current.Value == null) ? Cell.Empty() : new Cell(getCellValue(valuesIter.Current.Value)) { IsValue = true });
                                datesIterValid = datesIter.MoveNext();
                                valuesIterValid = valuesIter.MoveNext();
                                break;

                            // A record dated before the current axis date has no row and is
                            // skipped.
                            case int i when i > 0:
                            default:
                                // dates > values
                                valuesIterValid = valuesIter.MoveNext();
                                break;
                        }
                    }

                    // Dates left over after the records run out are padded with empty cells.
                    while (datesIterValid)
                    {
                        column.Add(Cell.Empty());
                        datesIterValid = datesIter.MoveNext();
                    }

                    if (Settings.TimeSeriesOrder == TimeSeriesOrder.NewerToOlder)
                    {
                        column.Rotate();
                    }
                }
            }
            else
            {
                // A failed series puts "ERROR: " and its description in the first cell and fills
                // the rest of the column with empty cells; with no dates the column stays empty.
                if (datesLength > 0)
                {
                    column.Add(new Cell(StringValue.From("ERROR: " + series.StatusDescription)));
                    for (int i = 1; i < column.Length; i++)
                    {
                        column.Add(Cell.Empty());
                    }
                }
            }

            return column;
        }

        private sealed class EnumeratorComparer : IComparer<IEnumerator<DateTime>>
        {
            public int Compare(IEnumerator<DateTime> x, IEnumerator<DateTime> y)
            {
                return x.Current.CompareTo(y.Current);
            }
        }

        /// <summary>
        /// Builds the GvCurveSeriesInfo marker. Stored settings are loaded from
        /// Settings.Description, then the date count, last update time and intraday flag are
        /// overwritten before the info is saved back as a description string. The marker refers to
        /// the header range through GvCurveSeriesHeaders and adds date-from and date-to cells only
        /// when they are set.
        /// </summary>
        private IRange CreateMarker(IRange descriptionsRange)
        {
            var info = new CurveSeriesInfo
            {
                Preferences = this.Preferences,
            };

            PropertyStore.Load(info, Settings.Description);
            info.NumberOfDates = ExpirationDates.Count;
            info.LastUpdateTime = _lastUpdateTime;
            info.IsIntraday = ExpirationDates.IsIntraday;

            // The saved text has its surrounding quote characters trimmed before it is wrapped as
            // a string value.
            var description = new StringValue(PropertyStore.Save(info).Trim('\"'));

            var marker = new MarkerRange("GvCurveSeriesInfo", description, _config.ShouldTimeStampRefresh);

            var gvHeaders = new GenericFormula("GvCurveSeriesHeaders");
            gvHeaders.Add(new RangeReference(descriptionsRange, ReferenceType.Floating));

            marker.AddParameter(gvHeaders);

            if (!string.IsNullOrEmpty(info.DateFromCell))
            {
                marker.AddParameter(Cell.From(PrimitiveValue.From(info.DateFromCell)));
            }

            if (!string.IsNullOrEmpty(info.DateToCell))
            {
                marker.AddParameter(Cell.From(PrimitiveValue.From(info.DateToCell)));
            }

            marker.Format.VerticalAlignment = XlVAlign.xlVAlignCenter;
            marker.Format.HorizontalAlignment = XlHAlign.xlHAlignCenter;

            return marker;
        }

        // Explicitly CLR's double; Excel won't parse the date if it is converted to decimal.
        internal static WithValue ToOleAutomationDate(DateTime date)
        {
            // ToOADate counts days as the whole part and the time as the fraction, so 6 p.m. adds
            // 0.75.
            return new DoubleValue(date.ToOADate());
        }
    }

    public static class DateOptionsExtensions
    {
        /// <summary>
        /// The number of rows the date options give: the intraday dates (or the periods asked for when none are known yet),
        /// else the dates of the history.
        /// </summary>
        public static int GetNumberOfPeriods(this IDateOptions dateOptions) =>
            dateOptions.SelectedPeriod == AggregationType.Intraday
                ? dateOptions.IntradayDates?.Count() ?? dateOptions.NumOfPeriods ?? 0
                : HistoryDateMaker.For(dateOptions).GetDates().Count();

        /// <summary>
        /// The last date of the fetched series (the "now" of a static table), or null before any was fetched.
        /// </summary>
        public static DateTime? GetLastDate(this IDateOptions dateOptions) =>
            dateOptions.PrefetchedDates?.Count > 0 ? dateOptions.PrefetchedDates.Max : (DateTime?)null;

        /// <summary>
        /// Maps SelectedPeriod to an Aggregation. An unset intraday compression becomes 60, a
        /// missing price selection becomes the enum default, and an unsupported period throws
        /// NotSupportedException.
        /// </summary>
        public static Aggregation ToAggregation(this IDateOptions dateOptions, AggregatedPriceSelection? priceSelection = null)
        {
            // The seasonal range is bounded only when both start and end are set; otherwise an
            // unbounded seasonal aggregation is returned, and any other seasonal type throws.
            Aggregation GetSeasonal(IDateOptions i, AggregatedPriceSelection j)
            {
                if (i.SeasonalStart.HasValue && i.SeasonalEnd.HasValue)
                {
                    var startDate = i.SeasonalStart.GetValueOrDefault();
                    var endDate = i.SeasonalEnd.GetValueOrDefault();
                    var seasonalRange = i.SelectedSeasonalRange;

                    switch (seasonalRange)
                    {
                        case SeasonalType.Seasonal:
                            return Aggregation.Seasonal(SeasonalType.Seasonal, startDate, endDate, j);

                        case SeasonalType.CrossSeasonal:
                            return Aggregation.Seasonal(SeasonalType.CrossSeasonal, startDate, endDate, j);

                        case SeasonalType.OneDay:
                            return Aggregation.Seasonal(SeasonalType.OneDay, startDate, endDate, j);

                        default:
                            throw new NotSupportedException(string.Format("Unsupported value for {0} enum: {1}", nameof(SeasonalType), i.SelectedSeasonalRange));
                    }
                }

                switch (i.SelectedSeasonalRange)
                {
                    case SeasonalType.Seasonal:
                        return Aggregation.Seasonal(SeasonalType.Seasonal, j);

                    case SeasonalType.CrossSeasonal:
                        return Aggregation.Seasonal(SeasonalType.CrossSeasonal, j);

                    case SeasonalType.OneDay:
                        return Aggregation.Seasonal(SeasonalType.OneDay, j);

                    default:
                        throw new NotSupportedException(string.Format("Unsupported value for {0} enum: {1}", nameof(SeasonalType), i.SelectedSeasonalRange));
                }
            }

            // The local function above runs only when called, so this null check still runs before
            // any option is read.
            if (dateOptions == null)
            {
                throw new ArgumentNullException(nameof(dateOptions));
            }

            switch (dateOptions.SelectedPeriod)
            {
                case AggregationType.Daily:
                    return Aggregation.Daily;

                case AggregationType.Intraday:
                    return Aggregation.Intraday(dateOptions.IntradayCompression.GetValueOrDefault(60));

                case AggregationType.Weekly:
                    return Aggregation.Weekly(priceSelection.GetValueOrDefault());

                case AggregationType.Monthly:
                    return Aggregation.Monthly(priceSelection.GetValueOrDefault());

                case AggregationType.Quarterly:
                    return Aggregation.Quarterly(priceSelection.GetValueOrDefault());

                case AggregationType.Yearly:
                    return Aggregation.Yearly(priceSelection.GetValueOrDefault());

                case AggregationType.Seasonal:
                    return GetSeasonal(dateOptions, priceSelection.GetValueOrDefault());

                default:
                    throw new NotSupportedException(string.Format("Unsupported value for {0} enum: {1}", nameof(AggregationType), dateOptions.SelectedPeriod));
            }
        }
    }
}
