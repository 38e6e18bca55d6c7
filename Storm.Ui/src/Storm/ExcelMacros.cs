/*
 * Excel worksheet functions for an add-in that mostly forward their arguments as topics to an RTD
 * server, with a few header functions that build display text locally. Most functions put a topic
 * name string first, then the caller's arguments, and pass the array to the shared helpers
 * History, InvokeRtd or InvokeNonHistoryRtd together with the shared _server value. The two
 * functions that call RTD directly use the cached _worksheetFunction; if that call throws, they
 * reload it from __application and retry once, returning null when the retry fails too. Date
 * arguments that are COM objects whose Value is a DateTime are sent as OLE Automation serial
 * numbers rather than as the object.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Interop.Excel;
using Ellevo;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using QuadeRex.Text;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm;
using Storm.Layout;
using Excel = Microsoft.Office.Interop.Excel;
using static Storm.Ui.ExcelUtilities;

namespace Storm
{
    public partial class ExcelMacros
        : IDTExtensibility2
    {
        /// <summary>
        /// The calling cell's row, column and sheet name go into the RTD topic, so identical
        /// formulas in different cells make different topics. The value returned by RTD is ignored;
        /// the cell shows whatever GvQuote returns for the "Last" field.
        /// </summary>
        [global::Storm.Ui.StormRtdFormula]
        public object GvUpdatableQuote(object symbol, object precision, object cell, params object[] optional)
        {
            var range = cell as Excel.Range;
            var col = range.Column;
            var row = range.Row;
            var sheetName = range.Worksheet.Name;

            // The arguments are resolved once, before the try, so the first attempt and the retry
            // send the same values.
            object[] p = { Resolve(symbol), Resolve(precision), row, col, sheetName };
            try
            {
                ((dynamic)_worksheetFunction).RTD(__rtdSrvName, _server, "updatablequote", p[0], p[1], p[2], p[3], p[4]);

                return GvQuote(symbol, "Last");
            }
            catch
            {
                try
                {
                    // The cached WorksheetFunction is replaced from the application before the
                    // single retry. A second failure returns null to the cell instead of throwing.
                    _worksheetFunction = __application.WorksheetFunction;
                    ((dynamic)_worksheetFunction).RTD(__rtdSrvName, _server, "updatablequote", p[0], p[1], p[2], p[3], p[4]);

                    return GvQuote(symbol, "Last");
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The six history wrappers differ only in the frequency tag they pass to History ("daily",
        /// "weekly", "monthly", "quarterly", "yearly", "contractsmonthly"). The arguments go on
        /// unchanged.
        /// </summary>
        [global::Storm.Ui.StormRtdFormula]
        public object GvDaily(object symbol, object field, object date, params object[] optional)
        {
            return History("daily", symbol, field, date, optional);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvWeekly(object symbol, object field, object date, params object[] optional)
        {
            return History("weekly", symbol, field, date, optional);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvMonthly(object symbol, object field, object date, params object[] optional)
        {
            return History("monthly", symbol, field, date, optional);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvQuarterly(object symbol, object field, object date, params object[] optional)
        {
            return History("quarterly", symbol, field, date, optional);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvYearly(object symbol, object field, object date, params object[] optional)
        {
            return History("yearly", symbol, field, date, optional);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvContractsMonthly(object symbol, object field, object date, params object[] optional)
        {
            return History("contractsmonthly", symbol, field, date, optional);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvIntraday(object symbol, object field, object compression, object barDate, params object[] optional)
        {
            // Unlike the other wrappers, intraday hands its arguments to InvokeRtd one by one
            // instead of packing a topic array itself.
            return InvokeRtd(_server, "intraday", symbol, field, compression, barDate, optional);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvOptionChain(object underlying, object atmCount, object atmIndex, object callOrPut, object field, params object[] optional)
        {
            // Topic order is "optionchain", underlying, atmCount, atmIndex, callOrPut, field,
            // followed by every optional argument.
            return InvokeNonHistoryRtd(_server, new object[] { "optionchain", underlying, atmCount, atmIndex, callOrPut, field }.AppendItems(optional).ToArray());
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvForwardCurve(object symbol, object field, object type, object date, object month, params object[] optional)
        {
            // The raw date is the default. It is replaced only when the date is a COM object whose
            // Value is a DateTime, which is then sent as its OADate double. A plain string or
            // number passes through untouched, and any failure reading Value keeps the original
            // too.
            object dateParam2 = date;
            try
            {
                if (Marshal.IsComObject(date))
                {
                    object xDoubleDate = ((dynamic)date).Value;
                    if (xDoubleDate is DateTime)
                    {
                        var egCurveDateTime = (DateTime)xDoubleDate;
                        dateParam2 = egCurveDateTime.ToOADate();
                    }
                }
            }
            catch (Exception)
            {
                // Fall through, use original parameter.
            }

            // ElementOrNull is called with index 8 to fill the curve-version slot, so the topic
            // has the same shape as MvForwardCurve's. The full optional array is still appended
            // after month.
            var fourthOptional = ElementOrNull(optional, 8);

            return InvokeNonHistoryRtd(
                _server,
                new object[] { "forwardcurve", symbol, field, type, dateParam2, fourthOptional, month }
                .AppendItems(optional)
                .ToArray());
        }

        [global::Storm.Ui.StormRtdFormula]
        public object MvForwardCurve(object symbol, object field, object type, object date, object curveVersion, object month, params object[] optional)
        {
            object dateParam2 = date;
            try
            {
                if (Marshal.IsComObject(date))
                {
                    object xDoubleDate = ((dynamic)date).Value;
                    if (xDoubleDate is DateTime)
                    {
                        var egCurveDateTime = (DateTime)xDoubleDate;
                        dateParam2 = egCurveDateTime.ToOADate();
                    }
                }
            }
            catch (Exception)
            {
                // Fall through, use original parameter.
            }

            // Same topic layout as GvForwardCurve, except the curve version comes from the
            // explicit parameter.
            return InvokeNonHistoryRtd(
                _server,
                new object[] { "forwardcurve", symbol, field, type, dateParam2, curveVersion, month }
                .AppendItems(optional)
                .ToArray());
        }

        /// <summary>
        /// Uses the same test as the inline blocks above: true only for a COM object whose Value is
        /// a DateTime. Any exception, such as an object without a Value member, is swallowed and
        /// ends in false with dt left at default(DateTime).
        /// </summary>
        bool IsExcelDate(object obj, out DateTime dt)
        {
            try
            {
                if (Marshal.IsComObject(obj))
                {
                    object dateProperty = ((dynamic)obj).Value;
                    if (dateProperty is DateTime)
                    {
                        dt = (DateTime)dateProperty;
                        return true;
                    }
                }
            }
            catch
            {
            }

            dt = default(DateTime);
            return false;
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvCurveHeader(string symbol, object date, string description = null, string field = "", params object[] optional)
        {
            // ElementOrNull is called with index 10 to take the curve version, and all the work is
            // then passed to MvCurveHeader.
            var curveVersion = ElementOrNull(optional, 10);
            return MvCurveHeader(symbol, date, curveVersion, description, field, optional);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object MvCurveHeader(string symbol, object date, object curveVersion, string description, string field = "", params object[] optional)
        {
            var sb = new StringBuilder();
            // A non-empty description is returned as is. Otherwise the symbol is used, with the
            // field on a new line when one is given. For example, symbol "ABC" with field "Settle"
            // gives "ABC", Environment.NewLine, "Settle".
            if (String.IsNullOrEmpty(description))
            {
                sb.Append(symbol);

                // Append the field, if it was set.
                if (!String.IsNullOrEmpty(field))
                    sb.Append(Environment.NewLine + field);

                return sb.ToString();
            }
            else
            {
                return description;
            }
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvCurveSeriesHeader(object rawSymbol, object rawDescription, object curveDate, object appliedCurveDate, object frequency, object rescaleParam, object ordinal, object rawField, object outputParts, params object[] optional)
        {
            return CurveSeriesHeader(rawSymbol, rawDescription, curveDate, null, appliedCurveDate, frequency, rescaleParam, ordinal, rawField, outputParts, optional);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object MvCurveSeriesHeader(object rawSymbol, object rawDescription, object curveDate, object curveVersion, object appliedCurveDate, object frequency, object rescaleParam, object ordinal, object rawField, object outputParts, params object[] optional)
        {
            return CurveSeriesHeader(rawSymbol, rawDescription, curveDate, curveVersion, appliedCurveDate, frequency, rescaleParam, ordinal, rawField, outputParts, optional);
        }

        /// <summary>
        /// Builds the header from up to two sections chosen by flags. The description section works
        /// like MvCurveHeader but ends lines with '\n' rather than Environment.NewLine. The
        /// effective-date section adds the date and then the curve version, each on its own line.
        /// </summary>
        object CurveSeriesHeader(object rawSymbol, object rawDescription, object curveDate, object curveVersion, object appliedCurveDate, object frequency, object rescaleParam, object ordinal, object rawField, object outputParts, params object[] optional)
        {
            var symbol = rawSymbol?.ToString();
            var description = rawDescription?.ToString();
            var field = Resolve(rawField)?.ToString();

            var sb = new StringBuilder();

            // Description alone is the default. Excel passes numbers as doubles, so a numeric
            // outputParts is truncated to int and taken as the flag set, and any other type keeps
            // the default.
            var outputPartsFlags = CurveSeriesHeaderOutputParts.Description;
            if (outputParts is double outputPartsDbl) outputPartsFlags = (CurveSeriesHeaderOutputParts)(int)outputPartsDbl;

            if (outputPartsFlags.HasFlag(CurveSeriesHeaderOutputParts.Description))
            {
                if (String.IsNullOrEmpty(description))
                {
                    sb.Append(symbol);

                    // Append the field, if it was set.
                    if (!String.IsNullOrEmpty(field))
                        sb.Append(Environment.NewLine + field);
                }
                else
                {
                    sb.Append(description);
                }
            }

            // When Description is not selected, the text starts with the '\n' that goes before the
            // date.
            if (outputPartsFlags.HasFlag(CurveSeriesHeaderOutputParts.EffectiveDate))
            {
                var rawcurveDate = Resolve(curveDate);
                var rawCurveVersion = Resolve(curveVersion);
                var rawAppliedCurveDate_ = Resolve(appliedCurveDate)?.ToString();

                var c = rawcurveDate;
                var cs = rawCurveVersion?.ToString();
                string ad;
                // Order of preference: a resolved curveDate that is a DateTime. Then the applied
                // curve date string, if CurveDateParser turns it into an ExactDate. Then
                // curveDate's own text. Finally "Today" when that text is null or whitespace.
                if (c is DateTime d)
                {
                    ad = d.ToShortDateString();
                }
                else
                {
                    var egCurveDate = CurveDateParser.ParseCurveDate(rawAppliedCurveDate_, rawAppliedCurveDate_, true) as ExactDate;
                    ad = egCurveDate != null
                        ? egCurveDate.Date.ToShortDateString()
                        : (rawcurveDate?.ToString()?.NullIfWhiteSpace() ?? "Today");
                }

                sb.Append('\n').Append(ad);
                // The curve version line is added only when the resolved version is non-null, so
                // the Gv variant, which passes null, never shows one.
                if (cs != null) sb.Append('\n').Append(cs);
            }

            return sb.ToString();
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvCurveSeriesHeaders(object range)
        {
            // A non-range argument gets an error message back instead of an exception.
            var curveSeriesHeaders = range as Excel.Range;
            if (curveSeriesHeaders == null)
                return "Invalid parameter. Range of formulas expected.";

            // Starts at DateTime.MinValue so that any real update time replaces it. An empty range
            // therefore serializes MinValue and false.
            var dt = DateTime.MinValue;
            var requiresEffectiveDateUpdate = false;
            foreach (Excel.Range cell in EnumerateCells(curveSeriesHeaders))
            {
                // Each cell's formula text is parsed back into its header arguments, with symbols
                // resolved at Precise precision.
                var h =
                    FormulaParser.ParseCurveSeriesHeaderFormula(
                        (string)cell.Formula,
                        FormulaParser.ResolveSymbol,
                        SymbolPrecision.Precise);

                dt = MathEx.Max(dt, h.LastUpdateTime);

                // Only headers whose curve date points at a cell are checked. The server parameter
                // is computed again from symbol, curve date and time zone and compared with the
                // applied date stored in the formula. The |= keeps the flag true once any cell
                // differs.
                if (h.CurveDate is CellReferenceDate)
                {
                    var ap = CurveDateUtils.ToServerParam(h.Symbol, h.CurveDate, h.TimeZone);
                    requiresEffectiveDateUpdate |= h.AppliedCurveDate != ap;
                }
            }

            var result = new CurveSeriesHeaders(dt, requiresEffectiveDateUpdate);
            return result.Serialize();
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvCurveSeriesLastUpdateTime(object symbol, object curveDate, object valueType, object timeZone, params object[] optional)
        {
            // The first optional argument is the start date, or "latest" when none is given. Any
            // further optional arguments are appended only when present. For example, optional
            // {"x", a, b} gives "curveserieslastupdatetime", symbol, curveDate, "x", valueType,
            // timeZone, a, b.
            var startDate = optional.Length > 0 ? optional[0] : "latest";
            var baseParams = new object[] { "curveserieslastupdatetime", symbol, curveDate, startDate, valueType, timeZone };
            if (optional.Skip(1).IsNonEmpty())
            {
                // Pass the entire set of parameters (applied curve series config &c.)
                baseParams = baseParams.AppendItems(optional.Skip(1)).ToArray();
            }

            return InvokeNonHistoryRtd(_server, baseParams);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvMoneyness(object contractSymbol, object moneynessPercentage, object optionGroup, params object[] optional)
        {
            return InvokeNonHistoryRtd(_server, new object[] { "moneyness", contractSymbol, moneynessPercentage, optionGroup }.AppendItems(optional).ToArray());
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvCurveDate(object symbol, object type, object date, params object[] optional)
        {
            // Type goes last, after the optional arguments, not next to symbol. For example,
            // optional {o1} gives "curvedate", symbol, date, o1, type.
            return InvokeNonHistoryRtd(_server, new object[] { "curvedate", symbol, date }.AppendItems(optional).Append(type).ToArray());
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvCurveEffectiveDate(object symbol, object type, object date, params object[] optional)
        {
            // ElementOrNull is called with index 7 for the curve version, and the call is then
            // passed to MvCurveEffectiveDate.
            var curveVersion = ElementOrNull(optional, 7);
            return MvCurveEffectiveDate(symbol, type, date, curveVersion, optional);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object MvCurveEffectiveDate(object symbol, object type, object date, object curveVersion, params object[] optional)
        {
            // Same layout as curvedate with the curve version added after date:
            // "curveeffectivedate", symbol, date, curveVersion, the optional arguments, then type.
            return InvokeNonHistoryRtd(_server, new object[] { "curveeffectivedate", symbol, date, curveVersion }.AppendItems(optional).Append(type).ToArray());
        }

        [global::Storm.Ui.StormRtdFormula]
        public object GvTableData(object symbol, object key, object field, object date = null, object includeEmptyTenors = null)
        {
            // The key field is fixed to "Tenor", and the other arguments are passed on unchanged.
            return GvTableIndex(symbol, "Tenor", key, field, date, includeEmptyTenors);
        }

        [global::Storm.Ui.StormRtdFormula]
        public object MvTableIndex(object symbol, object keyField, object key, object field, object date, object curveVersion, object includeEmptyTenors, params object[] optional)
        {
            // The key is resolved and then converted to a string. Date and curveVersion go through
            // without Resolve. The optional arguments are not part of the topic.
            object[] p = { Resolve(symbol), Resolve(keyField), Resolve(key)?.ToString(), Resolve(field), date, curveVersion, Resolve(includeEmptyTenors) };
            try
            {
                return ((dynamic)_worksheetFunction).RTD(__rtdSrvName, _server, "mv_tableindex", p[0], p[1], p[2], p[3], p[4], p[5], p[6]);
            }
            catch
            {
                try
                {
                    // Same single reload-and-retry as GvUpdatableQuote, except the RTD result
                    // itself is returned. A second failure returns null.
                    _worksheetFunction = __application.WorksheetFunction;
                    return ((dynamic)_worksheetFunction).RTD(__rtdSrvName, _server, "mv_tableindex", p[0], p[1], p[2], p[3], p[4], p[5], p[6]);
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
