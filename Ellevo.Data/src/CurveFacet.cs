using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides curves. 
    /// </summary>
    public interface CurveFacet : MarketConnection
    {
        /// <summary>
        /// GetCurve will throw an exception if there is an error other than server GC_FAIL in which case it will set result.RawResponse to the status packet returned by the server.
        /// </summary>
        /// <param name="symbolEntity">symbol for which to get the curve</param>
        /// <param name="options">options to use when requesting the curve</param>
        /// <returns></returns>
        TimeSeries GetCurve(SymbolEntity symbolEntity, CurveOptions options);

        /// <summary>
        /// The ordered list of valid <see cref="CurveValueType"/> values.
        /// Applicable dynamically to selected agent (such as forward curve or volatility curve).
        /// Empty list if no agent is selected or agent does not support different value types.
        /// </summary>
        LiveList<CurveValueType> SupportedCurveValueTypes { get; }


        /// <summary>
        /// Returns list of available dates at which curve is available. The result is the same as if CAL=cali was sent to the server.
        /// </summary>
        /// <param name="symbol">symbol</param>
        /// <returns></returns>
        CurveDates GetCurveDates(string symbol);

        /// <summary>
        /// Acquires full <see cref="Quote"/> for a symbol with all the possible times and <see cref="Field"/>s on it.
        /// Throws an exception if there is an error other than server GC_FAIL in which case it will set result.RawResponse to the status packet returned by the server. 
        /// Warning: This method is resource intensive. It is recommended that use of <see cref="SynchronizedQuote"/> and/or <see cref="TimeSeries"/> is preferred.
        /// </summary>
        /// <param name="symbolEntity"></param>
        /// <returns></returns>
        Quote GetQuote(SymbolEntity symbolEntity);
    }
}
