/*
 * Three aggregation methods, numbered 0 to 2, plus alias names that reuse those numbers.
 */
using QuadeRex;
using Ellevo.Data.Curve;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data
{
    public enum HighLowAggregationMethod
    {
        MinMax = 0,
        Average,
        Daily,
        /// <summary>
        /// Aliases share values with MinMax or Average, so either name may print for 0 or 1.
        /// </summary>
        ForFactSeries = MinMax,
        Min2Max3 = MinMax,
        ForFutureSeries = Average,
    }
}
