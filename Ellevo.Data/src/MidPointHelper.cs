/*
 * Computes a midpoint as the average of a min field and a max field, read through their valuation
 * readers, and pairs it with the field the midpoint belongs to. TryMake is the only way to build
 * one. It checks that both fields share a role group and that each exposes a valuation reader, and
 * returns null instead of a helper when either check fails. Read then takes both values from a
 * FieldValueReader and yields null if either is absent.
 */
using System;

// ReSharper disable once CheckNamespace

namespace Ellevo.Data
{
    public sealed class MidPointHelper
    {
        private MidPointHelper(Field<double?> field,
            FieldReaderHelper<double?> minFieldValuationReader,
            FieldReaderHelper<double?> maxFieldValuationReader)
        {
            Field = field;
            _minFieldValuationReader = minFieldValuationReader;
            _maxFieldValuationReader = maxFieldValuationReader;
        }

        /// <summary>
        /// The midpoint's own field; Read does not use it and only computes the value.
        /// </summary>
        public Field<double?> Field { get; }

        public static MidPointHelper TryMake(
            Field minRoleField,
            Field maxRoleField,
            Field<double?> midPointField)
        {
            if (minRoleField == null) throw new ArgumentNullException(nameof(minRoleField));
            if (maxRoleField == null) throw new ArgumentNullException(nameof(maxRoleField));
            if (midPointField == null) throw new ArgumentNullException(nameof(midPointField));

            // Role groups are compared ordinally, and two null groups count as equal.
            if (!string.Equals(minRoleField.RoleGroup, maxRoleField.RoleGroup)) return null;

            var minFieldValuationReader = minRoleField.TryGetValuationReaderHelper();
            if (minFieldValuationReader == null) return null;

            var maxFieldValuationReader = maxRoleField.TryGetValuationReaderHelper();
            if (maxFieldValuationReader == null) return null;

            return new MidPointHelper(midPointField, minFieldValuationReader, maxFieldValuationReader);
        }


        public double? Read(FieldValueReader reader)
        {
            // A null reader gives null instead of throwing. The max value is not read when the min
            // value is missing.
            if (reader == null) return null;

            var minValue = _minFieldValuationReader.Get(reader);
            if (!minValue.HasValue) return null;

            var maxValue = _maxFieldValuationReader.Get(reader);
            if (!maxValue.HasValue) return null;

            // Plain average: a min of 10 and a max of 14 give 12.
            return (minValue.Value + maxValue.Value) / 2.0;

        }

        private readonly FieldReaderHelper<double?> _minFieldValuationReader;
        private readonly FieldReaderHelper<double?> _maxFieldValuationReader;
    }
}
