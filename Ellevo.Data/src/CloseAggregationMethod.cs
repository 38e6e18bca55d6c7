/*
 * Names the ways a close value is aggregated; several names share one value.
 */
namespace Ellevo.Data
{
    public enum CloseAggregationMethod
    {
        Average = 0,
        Last = 1,
        /// <summary>
        /// LastValue, OnDateBar and Trade all equal Last (1), so they compare equal.
        /// </summary>
        LastValue = Last,
        Daily = 2,
        OnDateBar = Last,
        Trade = Last,
        VwapCloseAggregationMethod = 3
    }
}
