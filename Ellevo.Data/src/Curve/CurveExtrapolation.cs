/*
 * Describes how a curve is extended beyond its data: an extrapolation type, a numeric value, a
 * period unit and a count of periods. The constructor checks them once, and they are read-only
 * afterwards.
 */
using System;

namespace Ellevo.Data.Curve {
    public class CurveExtrapolation {
        public ExtrapolationType Type { get; }

        public double Value { get; }
        
        public ExtrapolationPeriod Period { get; }
        
        public int Count { get; }

        public CurveExtrapolation(ExtrapolationType type, double value, ExtrapolationPeriod period, int count) {
            if (type == ExtrapolationType.None) {
                throw new ArgumentException("Cannot create curve extrapolation without a type", nameof(type));
            }

            // A count of 1 is the smallest accepted; zero or negative counts throw.
            if (count < 1) {
                throw new ArgumentOutOfRangeException(nameof(count), count, "Extrapolation period must be positive");
            }
            
            Type = type;
            Value = value;
            Period = period;
            Count = count;
        }
    }
}
