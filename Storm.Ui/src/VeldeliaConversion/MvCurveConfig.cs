/*
 * Carries the inputs for one conversion in one of three shapes, each filled by its own
 * constructor: forward-curve symbols with expiration dates, a table of prices, or curve-series
 * data. Each constructor sets ConversionType to the plain or Gcb variant of its shape, depending
 * on isGcb. It also sets FirstCell and only its own group of properties, so the properties of the
 * other shapes keep their default values.
 */
using Ellevo.Data;
using Storm.Layout;
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui.VeldeliaConversion;
public class MvCurveConfig
{
    /// <summary>
    /// Records which constructor filled the object, and therefore which group of properties holds
    /// data.
    /// </summary>
    public ConversionTypes ConversionType { get; }

    // Parameters set for all curves
    public Range FirstCell { get; }
    public SelectedForwardCurveSymbol[] CurveSymbols { get; }
    public IReadOnlyList<ForwardCurveDate> ExpirationDates { get; }
    public IInsertQuoteOptions QuoteOptions { get; }
    /// <summary>
    /// Set by both the forward-curve and the curve-series constructors; left at its default for
    /// table input.
    /// </summary>
    public ForwardCurveInsertSettings InsertSettings { get;}

    // Parameters set for curve series
    public VeldeliaSymbolFrequency Frequency { get; }
    public bool FirstTime { get; }
    public ICurveSeriesPreferences CurveSeriesPreferences { get; }
    public ExpirationDatesData ExpirationDatesCurveSeries { get; }
    public IEnumerable<CurveSeriesSymbolData> SymbolsData { get; }  // CurveSeriesSymbolData from Storm.Layout
    public TableData TableData { get; }
    // if user has a table of prices as input
    public MvCurveConfig(Range firstCell, SelectedForwardCurveSymbol[] curveSymbols, IReadOnlyList<ForwardCurveDate> expirationDates,
        IInsertQuoteOptions quoteOptions, ForwardCurveInsertSettings insertSettings, bool isGcb = false)
    {
        ConversionType = isGcb
            ? ConversionTypes.GcbForwardCurve
            : ConversionTypes.ForwardCurve;
        FirstCell = firstCell;
        CurveSymbols = curveSymbols;
        ExpirationDates = expirationDates;
        QuoteOptions = quoteOptions;
        InsertSettings = insertSettings;
    }
    /// <summary>
    /// Table input: only FirstCell and TableData are set.
    /// </summary>
    public MvCurveConfig(Range firstCell, TableData tableData, bool isGcb = false)
    {
        ConversionType = isGcb
            ? ConversionTypes.GcbTable
            : ConversionTypes.Table;
        FirstCell = firstCell;
        TableData = tableData;
    }

    /// <summary>
    /// Curve-series input; the settings argument fills InsertSettings, the one property this shape
    /// shares with the forward-curve shape besides FirstCell.
    /// </summary>
    public MvCurveConfig(Range firstCell, VeldeliaSymbolFrequency frequency, bool firstTime, ICurveSeriesPreferences curveSeriesPreferences,
        ExpirationDatesData expirationDatesCurveSeries, IEnumerable<CurveSeriesSymbolData> symbolsData, ForwardCurveInsertSettings settings, bool isGcb = false)
    {
        ConversionType = isGcb
            ? ConversionTypes.GcbCurveSeries
            : ConversionTypes.CurveSeries;
        FirstCell = firstCell;
        Frequency = frequency;
        this.FirstTime = firstTime;
        this.CurveSeriesPreferences = curveSeriesPreferences;
        ExpirationDatesCurveSeries = expirationDatesCurveSeries;
        SymbolsData = symbolsData;
        InsertSettings = settings;
    }
}
