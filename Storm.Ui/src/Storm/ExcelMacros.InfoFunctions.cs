/*
 * Excel worksheet functions, marked with StormRtdFormula, that subscribe a quote publisher or a
 * table anchored at the calling cell through Excel's WorksheetFunction.RTD. Most table functions
 * return "*" as cell text, may schedule a refresh of the table at that cell, and then call
 * AddTable. AddTable tags the worksheet with a GUID custom property and sends a "tableinfo" topic
 * built from the cell's address. Every RTD call goes through InvokeNonHistoryRtd, which resolves
 * arguments into the shared _rtdArg buffer and retries once with a freshly fetched
 * WorksheetFunction object if the first call throws.
 */
using System;
using System.Linq;
using Ellevo.Connectivity;
using QuadeRex;
using QuadeRex.Authentication;
using Ellevo.Data;
using Storm;
using Storm.Ui;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using Storm.Layout;
using QuadeRex.Collections;
using Newtonsoft.Json;
using Storm.DataSource;
using Storm.Rtd;

namespace Storm
{
    public partial class ExcelMacros : Extensibility.IDTExtensibility2
    {

        /// <summary>
        /// Copies resolved parameters into the shared _rtdArg buffer and makes a late-bound RTD
        /// call with a fixed 28 topic slots. Any failure ends in a trace and a null result. More
        /// parameters than _rtdArg holds throws inside the fill loop and lands in the outer catch.
        /// </summary>
        private object InvokeNonHistoryRtd(string server, params object[] parameters)
        {
            // Counts the slots filled so far; the outer catch reports this count.
            var iParam = 0;
            try
            {
                foreach (var p in parameters)
                {
                    _rtdArg[iParam++] = Resolve(p);
                }
                // Because _rtdArg is a field reused across calls, unused trailing slots must
                // become Type.Missing; otherwise values left from an earlier, longer call would be
                // sent as extra topics.
                while (iParam < _rtdArg.Length)
                {
                    _rtdArg[iParam++] = Type.Missing;
                }
                try
                {
                    return ((dynamic)_worksheetFunction).RTD(
                        __rtdSrvName, server, _rtdArg[0], _rtdArg[1], _rtdArg[2], _rtdArg[3], _rtdArg[4],
                        _rtdArg[5], _rtdArg[6], _rtdArg[7], _rtdArg[8], _rtdArg[9], _rtdArg[10], _rtdArg[11],
                        _rtdArg[12], _rtdArg[13], _rtdArg[14], _rtdArg[15], _rtdArg[16], _rtdArg[17], _rtdArg[18],
                        _rtdArg[19], _rtdArg[20], _rtdArg[21], _rtdArg[22],  _rtdArg[23], _rtdArg[24], _rtdArg[25],
                        _rtdArg[26], _rtdArg[27]
                    );
                }
                catch
                {
                    try
                    {
                        // The cached WorksheetFunction object is fetched again from the
                        // application and the call is retried once; this retry passes null where
                        // the first attempt passed server.
                        _worksheetFunction = __application.WorksheetFunction;
                        return ((dynamic)_worksheetFunction).RTD(
                            __rtdSrvName, null, _rtdArg[0], _rtdArg[1], _rtdArg[2], _rtdArg[3], _rtdArg[4],
                            _rtdArg[5], _rtdArg[6], _rtdArg[7], _rtdArg[8], _rtdArg[9], _rtdArg[10], _rtdArg[11],
                            _rtdArg[12], _rtdArg[13], _rtdArg[14], _rtdArg[15], _rtdArg[16], _rtdArg[17], _rtdArg[18],
                            _rtdArg[19], _rtdArg[20], _rtdArg[21], _rtdArg[22],  _rtdArg[23], _rtdArg[24], _rtdArg[25],
                            _rtdArg[26], _rtdArg[27]
                        );
                    }
                    catch (Exception e)
                    {
                        // A failed retry is traced with 2 rather than with the parameter count.
                        TraceWorksheetRTDException(e, 2);
                        return null;
                    }
                }
            }
            catch(Exception e)
            {
                TraceWorksheetRTDException(e, iParam);
                return null;
            }
        }




        /// <summary>
        /// Subscribes the topic "publisher", symbol, dateTime, followed by any optional arguments
        /// in order, and returns the RTD value, or null if the call failed.
        /// </summary>
        [StormRtdFormula]
        public object GvPublisher(object symbol, object dateTime, params object[] optional)
        {

            return InvokeNonHistoryRtd(
                _server,
                 new object[] { "publisher", symbol, dateTime }.AppendItems(optional).ToArray()
            );
        }

        /// <summary>
        /// Local time, not UTC, at each recalculation.
        /// </summary>
        [StormRtdFormula]
        public DateTime GvNow()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Keeps one id per worksheet in its "GvHasTableInfo" custom property. The first call
        /// stores a new GUID, and later calls read that stored value back, so the id stays the same
        /// for the sheet.
        /// </summary>
        private string GetWorksheetId(Excel.Worksheet worksheet)
        {
            var id = (string)null;
            if (!CustomDocumentProperties.GetCustomProperties(worksheet).Contains("GvHasTableInfo"))
            {
                id = Guid.NewGuid().ToString();
                worksheet.CustomProperties.Add("GvHasTableInfo", id);
            }
            else
            {
                id = (string)CustomDocumentProperties.GetCustomProperty(worksheet, "GvHasTableInfo");
            }
            return id;
        }

        /// <summary>
        /// Registers the table whose formula is being evaluated (ThisCell), using its A1-style
        /// address (for example "$B$3"), the worksheet id, the table type and the optional date
        /// bounds. The RTD return value is discarded.
        /// </summary>
        private void AddTable(TableSubscriptionManager.TableType type, DateTime? from = null, DateTime? to = null)
        {
            var thisCell = __application.ThisCell;
            var address = thisCell.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            var worksheet = thisCell.Worksheet;
            var worksheetId = GetWorksheetId(worksheet);
            InvokeNonHistoryRtd(_server, new object[] { "tableinfo", address, worksheetId, type, from, to });
        }

        private void ScheduleRefreshIfNeeded(Excel.Range cell, params object[] optional)
        {
            // optional[0] is read as a boxed double holding a DateTime.ToBinary value, truncated
            // to long.
            long? timestamp = optional.Length == 0 ? default(long?) : (long)(double)optional[0];
            // Without a timestamp a normal refresh is always scheduled.
            if (timestamp != null)
            {
                var dt = DateTime.FromBinary(timestamp.Value);
                // A timestamp less than 5 seconds old schedules nothing; one 8 seconds old
                // schedules a refresh of the kind chosen below.
                if (DateTime.UtcNow - dt > TimeSpan.FromSeconds(5))
                {
                    // In case rtd was just created, or if the ThisRow is stale, but RefreshCall
                    // is newer (in the case of a forced refresh).
                    if (timestamp.Value < RTD.RefreshCallTimestamp)
                    {
                        ScheduleRefreshStaticTable(cell);
                    }
                    else
                    {
                        ScheduleRefreshTable(cell);
                    }
                }
            }
            else
            {
                ScheduleRefreshTable(cell);
            }
        }

        /// <summary>
        /// Handles history tables. optional[1] and optional[2] give the from and to dates, and
        /// optional[0] gives the refresh timestamp. The table is registered with the resolved dates
        /// unless date resolution throws.
        /// </summary>
        [StormRtdFormula]
        public string GvTableInfo(string options, params object[] optional)
        {
            if (IgnoreTableFormulas) { return "*"; }

            // Get the cell that the table is in.  We'll use this to know when to refresh the table, among
            // other things.
            var cell = __application.ThisCell;

            DateTime? from, to;
            try
            {
                // A missing or unresolvable date becomes null rather than an error.
                from = TryResolveDate(optional.Length > 1 ? optional[1] : null, out DateTime dtFrom) ? dtFrom : default(DateTime?);
                to = TryResolveDate(optional.Length > 2 ? optional[2] : null, out DateTime dtTo) ? dtTo : default(DateTime?);
            }
            catch (InvalidOperationException)
            {
                // When date resolution throws InvalidOperationException, only the timestamp-based
                // refresh runs and the table is not registered on this evaluation.
                ScheduleRefreshIfNeeded(cell, optional);
                return "*";
            }

            if (TableFinder.TryGetTableInfo(cell, out Storm.Ui.TableInfo tableInfo))
            {
                var layoutDt = tableInfo.DateOptions;
                if (layoutDt.SelectedSpecType == HistoryRequestSpecType.DateRange)
                {
                    if (layoutDt.IsAggregatedPeriod())
                    {
                        if (from != null)
                        {
                            from = layoutDt.Normalize(from.Value);
                        }
                        if (to != null)
                        {
                            to = layoutDt.Normalize(to.Value);
                        }
                    }
                    // Reversed bounds are swapped, so a from later than the to still yields a
                    // forward range.
                    if (from != null && to != null && from > to)
                    {
                        var tmp = to;
                        to = from;
                        from = tmp;
                    }


                    // Quick hack to make tables display end-of-day when we explicitly intended to display
                    // data for the entire date.
                    if (layoutDt.SelectedPeriod == AggregationType.Daily && to != null)
                    {
                        // For daily periods, a to at midnight becomes the last tick of that same
                        // day, one tick before the next midnight.
                        if (to.Value.TimeOfDay == default) { to = to.Value.Date.AddDays(1).AddTicks(-1); }
                    }


                    // Check if the formulas specify dates that are different from what was deserialized
                    // from the table info. In that case, we need to update the table info and refresh the table
                    // instead of only refreshing the table.
                    if (from != layoutDt.StartDate || to != layoutDt.EndDate)
                    {
                        ScheduleForceRefreshTable(cell);
                    }
                }
                else
                {
                    // Layouts that are not date ranges fall back to the timestamp check in
                    // optional[0].
                    ScheduleRefreshIfNeeded(cell, optional);
                }
            }
            // Registration happens whether or not table info was found at the cell.
            AddTable(TableSubscriptionManager.TableType.History, from, to);
            return "*";
        }

        [StormRtdFormula]
        public string GvQuoteInfo(string options)
        {
            return "*";
        }

        [StormRtdFormula]
        public string GvOptionChainInfo(string options)
        {
            return "*";
        }


        /// <summary>
        /// Chart tables use only the timestamp check and register without date bounds.
        /// </summary>
        [StormRtdFormula]
        public string GvChartInfo(string options, params object[] optional)
        {
            if (IgnoreTableFormulas) { return "*"; }
            var cell = __application.ThisCell;
            ScheduleRefreshIfNeeded(cell, optional);
            AddTable(TableSubscriptionManager.TableType.Chart);
            return "*";
        }

        [StormRtdFormula]
        public string GvMoneynessInfo(string options)
        {

            if (IgnoreTableFormulas) { return "*"; }
            // Moneyness tables never need to be refreshed manually, because they're always
            // driven by prices.  For that reason, we don't need to schedule refreshes.
            AddTable(TableSubscriptionManager.TableType.Moneyness);
            return "*";
        }


        /// <summary>
        /// Same flow as charts, registered as a forward-curve table.
        /// </summary>
        [StormRtdFormula]
        public string GvForwardCurveInfo(string options, params object[] optional)
        {
            if (IgnoreTableFormulas) { return "*"; }
            var cell = __application.ThisCell;
            ScheduleRefreshIfNeeded(cell, optional);
            AddTable(TableSubscriptionManager.TableType.ForwardCurve);
            return "*";
        }



        /// <summary>
        /// Unlike its siblings, this registers even when IgnoreTableFormulas is set, since it has
        /// no such check.
        /// </summary>
        [StormRtdFormula]
        public string GvMatrixInfo(string options)
        {
            AddTable(TableSubscriptionManager.TableType.Matrix);
            return "*";
        }

        /// <summary>
        /// Chooses between a forced refresh, an after-update refresh or none, then always
        /// registers. optional[1] holds header text for CurveSeriesHeaders.TryParse, and later
        /// slots hold the date-from and date-to cell ranges.
        /// </summary>
        [StormRtdFormula]
        public string GvCurveSeriesInfo(string options, params object[] optional)
        {

            if (IgnoreTableFormulas) { return "*"; }
            // Get the cell that the table is in.  We'll use this to know when to refresh the table, among
            // other things.
            var cell = __application.ThisCell;

            var isUpdated = false;
            var isChanged = false;
            var lastUpdateTime = DateTime.MinValue;
            //See if we can find an existing table info, so we have the right timestamp
            if (optional.Length > 1 && TableFinder.TryGetCurveSeriesInfo(cell, out CurveSeriesInfo tableInfo))
            {
                lastUpdateTime = tableInfo.LastUpdateTime;

                //See if we can parse the update and change headers and compare the new update time
                if (CurveSeriesHeaders.TryParse(optional[1].ToString(), out var headerValues))
                {
                    // With a stored LastUpdateTime of 10:00 and a header MostRecentUpdate of
                    // 10:05, isUpdated is true and 10:05 becomes the time passed on to the
                    // refresh.
                    isUpdated = headerValues.MostRecentUpdate > tableInfo.LastUpdateTime;
                    isChanged = headerValues.CurveDateChanged;
                    if (isUpdated)
                    {
                        lastUpdateTime = headerValues.MostRecentUpdate;
                    }
                }
                
                // If both are false we need to check for start and end dates changed
                if (!isUpdated && !isChanged)
                {
                    // Date ranges are consumed in order only for cells configured in tableInfo;
                    // with no DateFromCell, the range in slot 2 is compared against DateTo.
                    var curveParamIndex = 2;
                    if (!string.IsNullOrEmpty(tableInfo.DateFromCell) && curveParamIndex < optional.Length)
                    {
                        var newCellRange = optional[curveParamIndex++] as Excel.Range;
                        // A slot that is not a range, or a cell that does not hold a DateTime,
                        // yields null; only the date part is compared.
                        DateTime? newDate = newCellRange != null && newCellRange.Value is DateTime dt ? dt.Date : default(DateTime?);

                        isChanged |= tableInfo.DateFrom?.Date != newDate;
                    }
                    if (!string.IsNullOrEmpty(tableInfo.DateToCell) && curveParamIndex < optional.Length)
                    {
                        var newCellRange = optional[curveParamIndex++] as Excel.Range;
                        DateTime? newDate = newCellRange != null && newCellRange.Value is DateTime dt ? dt.Date : default(DateTime?);

                        isChanged |= tableInfo.DateTo?.Date != newDate;
                    }
                }
            }

            // A change takes priority over an update; both refresh kinds receive lastUpdateTime,
            // which is DateTime.MinValue when no curve-series info was found.
            if (isChanged)
            {
                ScheduleForceRefreshTable(cell, lastUpdateTime);
            }
            else if (isUpdated)
            {
                ScheduleAfterUpdateRefresh(cell, lastUpdateTime);
            }
            AddTable(TableSubscriptionManager.TableType.CurveSeries);
            return "*";
        }
    }

}
