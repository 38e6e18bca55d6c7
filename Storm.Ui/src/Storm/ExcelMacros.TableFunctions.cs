/*
 * Worksheet functions that either forward a table lookup to the RTD server or act as marker
 * formulas. GvTableIndex and GvTableMetadata resolve their arguments and pass them, with a topic
 * string, to the cached worksheet function's RTD call. If that call throws, they fetch the
 * worksheet function from the application again and retry once, returning null if the retry also
 * throws. The marker functions return "*" on every path and register table subscriptions through
 * AddTable. GvTableMarker and GvCalendarInfo also schedule a refresh of the calling cell's table
 * when the dates passed in differ from the ones recorded for that table.
 */
using System;
using System.Globalization;
using TableType = Storm.TableSubscriptionManager.TableType;

namespace Storm
{
    public partial class ExcelMacros : Extensibility.IDTExtensibility2
    {
        [Storm.Ui.StormRtdFormula]
        public object GvTableIndex(object symbol, object keyField, object key, 
                                    object field, object date = null, object includeEmptyTenors = null)
        {
            // The key is converted to a string after resolving, and a null key stays null. The
            // date is passed through unresolved.
            var args = new object[] {
                Resolve(symbol),
                Resolve(keyField),
                Resolve(key)?.ToString(),
                Resolve(field),
                date,
                Resolve(includeEmptyTenors)
            };
            try
            {
                return _worksheetFunction.RTD(__rtdSrvName, _server, "tableindex", args[0], args[1], args[2], args[3], args[4], args[5]);
            }
            catch
            {
                try
                {
                    // Replaces the cached reference before the single retry, so later calls also
                    // use the fresh one.
                    _worksheetFunction = __application.WorksheetFunction;
                    return _worksheetFunction.RTD(__rtdSrvName, _server, "tableindex", args[0], args[1], args[2], args[3], args[4], args[5]);
                }
                catch { return null; }
            }
        }

        [Storm.Ui.StormRtdFormula]
        public object GvTableMetadata(object symbol, object field, object date = null, 
                                        bool formatAsString = false, object includeEmptyTenors = null)
        {
            // formatAsString is a plain bool and date is left unresolved; only the symbol, field
            // and includeEmptyTenors go through Resolve.
            var args = new object[] {
                Resolve(symbol),
                Resolve(field),
                date,
                formatAsString,
                Resolve(includeEmptyTenors)
            };
            try
            {
                return _worksheetFunction.RTD(__rtdSrvName, _server, "tablemetadata", args[0], args[1], args[2], args[3], args[4]);
            }
            catch
            {
                try
                {
                    _worksheetFunction = __application.WorksheetFunction;
                    return _worksheetFunction.RTD(__rtdSrvName, _server, "tablemetadata", args[0], args[1], args[2], args[3], args[4]);
                }
                catch { return null; }
            }
        }

        [Storm.Ui.StormRtdFormula]
        public object GvTableMarker(string data, params object[] optional)
        {
            // While table formulas are ignored, the placeholder is returned without subscribing to
            // anything.
            if (IgnoreTableFormulas)
            {
                return "*";
            }

            var thisCell = __application.ThisCell;
            // A cell that TableFinder does not recognise as a marker returns the placeholder
            // without subscribing.
            if (!Storm.Ui.TableFinder.TryGetMarker(thisCell, out var marker))
            {
                return "*";
            }

            // Only a first optional argument that strictly resolves as a date is checked. An
            // OnDate that does not parse in MM-dd-yyyy form becomes null.
            if (optional.Length > 0 && TryResolveDateStrict(optional[0], out DateTime? date))
            {
                DateTime? onDate = DateTime.TryParseExact(marker.OnDate, "MM-dd-yyyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate)
                    ? parsedDate
                    : (DateTime?)null;
                var normalizedDate = date?.Date;
                var normalizedOnDate = onDate?.Date;
                // Times of day are dropped before comparing. Two nulls count as equal, but a null
                // on only one side counts as different and triggers a refresh.
                if (normalizedDate != normalizedOnDate)
                {
                    ScheduleRefreshTable(thisCell, true);
                }
            }

            // We don't have any specific parameters for a marker, it simply signifies that more data is expected
            // so just subscribe to the table with default options
            AddTable(TableType.Table, default, default);

            return "*";
        }

        [Storm.Ui.StormRtdFormula]
        public object GvCalendarInfo(string data, params object[] optional)
        {
            if (IgnoreTableFormulas)
            {
                return "*";
            }

            var thisCell = __application.ThisCell;

            // we must always remain subscribed to the Calendar table for incoming notifications
            AddTable(TableType.Calendars);

            if (!Storm.Ui.TableFinder.TryGetCalendarInfo(thisCell, out var data2))
            {
                return "*";
            }

            var index = 0;
            var needRefresh = false;

            // The start date takes optional[0] only when the calendar records a start date cell.
            // Otherwise the end date is read from optional[0].
            if (optional != null && optional.Length > index && !string.IsNullOrEmpty(data2.StartDateCell))
            {
                var date = TryResolveAsDate(optional[index++]);
                // The flag is OR-ed, so a mismatch in either the start or the end date is enough
                // to schedule one refresh.
                needRefresh |= data2.Start?.Date != date?.Date;
            }

            if (optional.Length > index && !string.IsNullOrEmpty(data2.EndDateCell))
            {
                var date = TryResolveAsDate(optional[index]);
                needRefresh |= data2.End?.Date != date?.Date;
            }

            if (needRefresh)
            {
                ScheduleRefreshTable(thisCell);
            }

            return "*";
        }

        [Storm.Ui.StormRtdFormula]
        public object GvSymbolProperties(int symbols, int properties, string orientation = null)
        {
            if (IgnoreTableFormulas)
            {
                return "*";
            }
            
            // The symbols, properties and orientation arguments are not read. Each recalculation
            // simply registers the SymbolProperties subscription.
            AddTable(TableType.SymbolProperties);

            return "*";
        }
    }
}
