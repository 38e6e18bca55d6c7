/*
 * Holds a pair of aggregation settings, one for high/low values and one for close values, and
 * gives the pair value semantics. Ordering compares the high/low method first and looks at the
 * close method only on a tie. Equality and hashing use both fields, and a null argument sorts
 * before any instance.
 */
using System;
using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Represents aggregation methods for High Low and Close values that can be set when specifying a <see cref="GenericSymbol"/>.
    /// </summary>
    public class AggregationMethods : IComparable<AggregationMethods>
    {
        public HighLowAggregationMethod HighLowMethod { get; set; }
        public CloseAggregationMethod CloseMethod { get; set; }

        /// <summary>
        /// Leaves both methods at the default values of their types.
        /// </summary>
        public AggregationMethods()
        {
        }

        public AggregationMethods(HighLowAggregationMethod highLowMethod, CloseAggregationMethod closeMethod)
        {
            this.HighLowMethod = highLowMethod;
            this.CloseMethod = closeMethod;
        }

        #region IComparable<AggregationMethods> Members

        /// <summary>
        /// A null other yields 1, so every instance ranks above null.
        /// </summary>
        public int CompareTo(AggregationMethods other)
        {
            if (other == null)
                return 1;

            var highLowCompare = Comparer<HighLowAggregationMethod>.Default.Compare(this.HighLowMethod, other.HighLowMethod);
            if (highLowCompare != 0)
                return highLowCompare;

            return Comparer<CloseAggregationMethod>.Default.Compare(this.CloseMethod, other.CloseMethod);
        }
        #endregion
        #region Equals & HashCode

        public override bool Equals(object? obj) => obj is AggregationMethods other && HighLowMethod == other.HighLowMethod && CloseMethod == other.CloseMethod;

        /// <summary>
        /// Equal instances have equal fields and therefore equal XOR-combined hashes.
        /// </summary>
        public override int GetHashCode() => HighLowMethod.GetHashCode() ^ CloseMethod.GetHashCode();
        #endregion
    }
}
