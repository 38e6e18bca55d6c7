/*
 * A plain data holder for one point of a forward curve: a display date, prices, volume, open
 * interest, settlement and the contract's price symbol, any of which may be absent.
 */
using QuadeRex.Diagnostics;
using System;

namespace Ellevo.Data.TorriRix
{

    public class ForwardCurveBar
    {

        /// <summary>
        /// ForwardCurveTimeSeriesBase.From reads DisplayDate.Value, so bars searched there need
        /// this set.
        /// </summary>
        public DateTime? DisplayDate { get; set; }

        public double? Last { get; set; }

        public double? Close { get; set; }

        public double? Open { get; set; }

        public double? High { get; set; }

        public double? Low { get; set; }

        public long? OpenInterest { get; set; }

        public long? Volume { get; set; }

        public double? Settle { get; set; }

        public string PriceSymbol { get; set; }

        /// <summary>
        /// Prints every property through the structural string helper, which is handy in traces.
        /// </summary>
        public override string ToString()
        {
            return this.ToStructuralString();
        }

    }
}
