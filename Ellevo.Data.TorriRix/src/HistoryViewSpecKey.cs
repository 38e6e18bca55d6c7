/*
 * A value key made of a field set id and an aggregation type, with equality and hashing over both
 * parts so it can serve as a dictionary or set key.
 */
using System;

namespace Ellevo.Data.TorriRix
{
    internal class HistoryViewSpecKey : IEquatable<HistoryViewSpecKey>
    {
        public FieldSetId FieldSetId { get; }
        public AggregationType AggregationType { get; }

        public HistoryViewSpecKey(FieldSetId fieldSetId, AggregationType aggregationType)
        {
            FieldSetId = fieldSetId ?? throw new ArgumentNullException(nameof(fieldSetId));
            AggregationType = aggregationType;
        }

        public override int GetHashCode()
        {
            // The hash combines both parts, consistent with Equals.
            return QuadeRex.HashCodeUtils.Combine(FieldSetId.GetHashCode(), AggregationType.GetHashCode());
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HistoryViewSpecKey);
        }

        public bool Equals(HistoryViewSpecKey other)
        {
            if (other == null) return false;
            // Identical references match immediately; otherwise both the field set id and the
            // aggregation type must be equal.
            if (this == other) return true;
            return
                (FieldSetId == other.FieldSetId) &&
                (AggregationType == other.AggregationType);
        }
    }
}
