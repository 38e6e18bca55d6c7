/*
 * Groups a field set id, an aggregation type and a read-only array of fields, and defines equality
 * and hashing over the field set id and the fields.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    internal sealed class FieldSubsetInfo : IEquatable<FieldSubsetInfo>
    {
        public readonly QuadeRex.Collections.ReadOnlyArray<FieldWithSpec> Fields;
        public readonly FieldSetId FieldSetId;
        public readonly AggregationType Aggregation;

        public FieldSubsetInfo(FieldSetId fieldSetId, AggregationType aggregationType, IEnumerable<FieldWithSpec> fields)
        {
            FieldSetId = fieldSetId ?? throw new ArgumentNullException(nameof(fieldSetId));
            // The fields are wrapped in a ReadOnlyArray so the list cannot be changed through this
            // object.
            Fields = new QuadeRex.Collections.ReadOnlyArray<FieldWithSpec>(fields);
            Aggregation = aggregationType;
        }

        public bool Equals(FieldSubsetInfo other)
        {
            // Matching uses the field set id and the fields array only; Aggregation plays no part
            // in equality.
            return
                (FieldSetId.Equals(FieldSetId, other?.FieldSetId)) &&
                (this.Fields == other.Fields);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FieldSubsetInfo);
        }

        public override int GetHashCode()
        {
            // The hash uses the same two members as Equals, so equal instances hash the same.
            return QuadeRex.HashCodeUtils.Combine(FieldSetId, Fields);
        }
    }
}
