using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The fields of a price bar of a series (those the bar iterators read: prices, mid point, volume, open interest, weight).
    /// </summary>
    internal static class SupportedFields
    {
        private static readonly Field[] __barFields =
        {
            Fields.Open, Fields.High, Fields.Low, Fields.Close, Fields.MidPoint,
            Fields.Volume, Fields.OpenInterest, Fields.Weight
        };

        public static IEnumerable<Field> For(AggregationType aggregation) => __barFields;
    }
}
