using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;

namespace Storm.Layout
{
    /// <summary>
    /// Encapsulates the results of a GetSeries call. Storing both the symbol and the field is not the best in terms of memory usage, but is done in order to simplify and improve overall readability of the code.
    /// </summary>
    public sealed class CurveSeriesSymbolData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CurveSeriesSymbolData"/> class.
        /// </summary>
        /// <param name="symbol">The symbol data that maps the symbol to a field and column range.</param>
        /// <param name="resolvedField">The field to query on the symbol.</param>
        /// <param name="series">The time series data result (one column, multiple rows).</param>
        public CurveSeriesSymbolData(ISelectedCurveSeriesSymbol symbol, FieldSpec? resolvedField, CurveDateSeries[] series, GetResponseStatus ok, string? statusDescription = null)
        {
            ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));
            ExceptionHelpers.ThrowIfNull(series, nameof(series));

            Symbol = symbol;
            ResolvedField = resolvedField;
            Series = series ?? QuadeRex.Collections.EmptyArray<CurveDateSeries>.Instance;
            Status = ok;
            StatusDescription = statusDescription;
        }

        /// <summary>
        /// Gets the status about whether this response was OK or needs to be reset.
        /// </summary>
        public GetResponseStatus Status { get; }

        /// <summary>
        /// Gets a description of the status about whether this response was OK or needs to be reset.
        /// </summary>
        public string? StatusDescription { get; }

        /// <summary>
        /// Gets the symbol this data corresponds to.
        /// </summary>
        public ISelectedCurveSeriesSymbol Symbol { get; }

        /// <summary>
        /// Gets the resolved field of the system.
        /// </summary>
        public FieldSpec? ResolvedField { get; }

        /// <summary>
        /// Gets the time series data for the symbol. If this array consists of only one element, this can be interpreted as a forward curve.
        /// </summary>
        public CurveDateSeries[] Series { get; }
    }
}
