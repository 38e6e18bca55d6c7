/*
 * Each public method builds a layout manager for one kind of market data from the caller's
 * options, pairs it with the target cell in an ExcelInserter, and returns the result of its Insert
 * call. The keep-existing-formatting preference is passed to Insert. History insertion does more:
 * it may run an auto-fit step first, and it picks its layout manager from the selected aggregation
 * period. Callers only choose which data kind to insert.
 */
using Ellevo.Data;
using Microsoft.Office.Interop.Excel;
using Storm.Layout;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;

namespace Storm.Ui;

internal static class InsertHelpers
{
    public static InsertResult InsertHistoryData(
        Range cell,
        IHistoryOptions historyOptions,
        FieldValueTypes? types = null,
        bool forceAutoFit = false,
        bool replaceDescriptionsOnly = false,
        DateTime? refreshTimestamp = null)
    {
        var dateSelection = historyOptions.DateOptions.SelectedPeriod;
        var preferences = historyOptions.Preferences;
        var keepFormatting = preferences.KeepExistingFormatting;
        // Auto-fit matters when something beyond plain field columns is laid out: either the
        // column display is not Fields, or descriptions are shown in the header.
        var autoFitNeeded = preferences.ColumnDisplay != ColumnDisplay.Fields || preferences.ShowDescriptionsInHeader;
        
        // Because && binds tighter than ||, forceAutoFit runs the auto-fit even when formatting is
        // kept. Otherwise both conditions must hold. For example, keepFormatting true with
        // forceAutoFit false skips it.
        if (!keepFormatting && autoFitNeeded || forceAutoFit)
        {
            // A failed auto-fit is only traced, so the data insertion below still runs.
            try
            {
                UglyAutoFitHack.Insert(cell, historyOptions);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        // Intraday uses the requested value types and the refresh timestamp, and Seasonal uses
        // neither. Any other period falls back to the static time series layout. The cast on the
        // seasonal arm gives the switch arms a common LayoutManager type.
        var layoutManager = dateSelection switch
        {
            AggregationType.Intraday => new IntradayLayoutManager(historyOptions, types, cell, refreshTimestamp),
            AggregationType.Seasonal => new SeasonalLayoutManager(historyOptions, cell) as LayoutManager,
            _ => new StaticTimeSeriesLayoutManager(historyOptions, cell, refreshTimestamp),
        };
        
        // Only history insertion forwards replaceDescriptionsOnly. The other methods use the
        // inserter's two-argument constructor.
        var inserter = new ExcelInserter(cell, layoutManager, replaceDescriptionsOnly);
        var result = inserter.Insert(keepFormatting);
        return result;
    }

    public static InsertResult InsertQuoteData(Range cell,
        IInsertQuoteOptions preferences,
        IEnumerable<ISelectedSymbol> symbols,
        IEnumerable<string> fields,
        Dictionary<string, FieldSpec> allFields,
        string description,
        bool ignoreErrors)
    {
        // The ignoreErrors flag and the full field-spec dictionary go to the quote layout, which
        // also receives the anchor cell.
        var layoutManager = new QuoteLayoutManager(preferences, symbols, fields, allFields, description, ignoreErrors, cell);
        var inserter = new ExcelInserter(cell, layoutManager);
        var result = inserter.Insert(preferences.KeepExistingFormatting);
        return result;
    }

    public static InsertResult InsertForwardCurveData(Range cell,
        IInsertQuoteOptions preferences,
        IEnumerable<SelectedForwardCurveSymbol> symbols,
        IEnumerable<ForwardCurveDate> expirationDates,
        ForwardCurveInsertSettings settings,
        InsertChartInfo? chartInfo = null)
    {
        // The optional chartInfo is handed to the layout manager; no chart work happens here.
        var layoutManager = new ForwardCurveLayoutManager(cell, preferences, symbols, expirationDates, settings, chartInfo);
        var inserter = new ExcelInserter(cell, layoutManager);
        var result = inserter.Insert(preferences.KeepExistingFormatting);
        return result;
    }

    public static InsertResult InsertCurveSeriesData(
        Range cell,
        VeldeliaSymbolFrequency frequency,
        bool firstTime,
        ICurveSeriesPreferences preferences,
        ExpirationDatesData expirationDates,
        IEnumerable<CurveSeriesSymbolData> symbolsData,
        ForwardCurveInsertSettings settings,
        DateTime lastUpdateTime,
        InsertChartInfo? chartInfo = null)
    {
        // firstTime and lastUpdateTime are passed straight through to the curve series layout
        // along with the expiration dates and symbol data.
        var layoutManager = new CurveSeriesLayoutManager(cell, frequency, firstTime, expirationDates, symbolsData, preferences,
            settings, lastUpdateTime, chartInfo);
        var inserter = new ExcelInserter(cell, layoutManager);
        var result = inserter.Insert(preferences.KeepExistingFormatting);
        return result;
    }

    public static InsertResult InsertMatrixData(
        Range cell,
        IInsertQuoteOptions preferences,
        SelectedMatrixSymbol symbol,
        string description,
        IEnumerable<ForwardCurveDate> expirationDates,
        bool isSpread,
        DateDisplayMode dateDisplayMode)
    {
        // isSpread and the date display mode only affect the matrix layout; the insertion flow is
        // the same as for the other data kinds.
        var layoutManager = new MatrixLayoutManager(cell, preferences, symbol, description, expirationDates, isSpread, dateDisplayMode);
        var inserter = new ExcelInserter(cell, layoutManager);
        var result = inserter.Insert(preferences.KeepExistingFormatting);
        return result;
    }

    public static InsertResult InsertOptionChainData(Range cell,
        IOptionChainPreferences preferences,
        IEnumerable<ISelectedOptionChainSymbol> symbols,
        IEnumerable<string> fields,
        OptionChainOptions options)
    {
        // The option chain layout manager is not given the cell; only the inserter receives it.
        var layoutManager = new OptionChainLayoutManager(preferences, symbols, fields, options);
        var inserter = new ExcelInserter(cell, layoutManager);
        var result = inserter.Insert(preferences.KeepExistingFormatting);
        return result;
    }

    public static InsertResult InsertMoneynessData(
        Range cell,
        ISelectedMatrixSymbol symbol,
        IEnumerable<ISelectedMatrixSymbol> symbols,
        IEnumerable<MoneynessContract> dates,
        IEnumerable<string> fields,
        IInsertQuoteOptions options,
        string description)
    {
        // Only the single symbol is passed to the moneyness layout; the cell goes to the inserter.
        var layoutManager = new MoneynessLayoutManager(symbol, fields, dates, options, description);
        var inserter = new ExcelInserter(cell, layoutManager);
        var result = inserter.Insert(options.KeepExistingFormatting);
        return result;
    }
}
