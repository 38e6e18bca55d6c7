/*
 * Turns field specs into typed Field objects. From picks the nullable CLR type from the spec's
 * value type and calls Make, which sets the data type and any role override. Make then builds a
 * plain CustomField when the spec has no aggregation method, or an AggregableCustomField carrying
 * the weight field otherwise. GetFieldValueTypeMapping returns only the CLR type for a value type.
 * A spec whose key matches "weight" gets Var in place of Num and, if it has no role, the
 * TradeCountWeight role.
 */
namespace Ellevo.Data.TorriRix
{
    using QuadeRex;
    using System;

    public static class FidField
    {
        /// <summary>
        /// nameOverride becomes the field name and displayName the display name. DateTime is held
        /// as long? while UTCDateTime and HighPrecisionTimeStamp are held as DateTime?. A value
        /// type with no case throws NotSupportedException.
        /// </summary>
        public static Field From(in FieldSpec spec, FieldDataType? dataType = null, Field? weightField = null, string? nameOverride = null, string? displayName = null) =>
            spec.ValueType switch
            {
                FieldValueType.AnnualDate => Make<AnnualDate?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.Bool => Make<bool?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.Date => Make<Date?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.DateTime => Make<long?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.UTCDateTime => Make<DateTime?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.Double => Make<double?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.DoublePrice => Make<double?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.Int16 => Make<short?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.Int32 => Make<int?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.Int64 => Make<long?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.String => Make<string?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.TimeOfDay => Make<TimeOfDay?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.UInt32 => Make<uint?>(spec, dataType, weightField, nameOverride, displayName),
                // The registry's types, read as the query's field values hold them (FieldSetHelpers.GetCustomFieldType).
                FieldValueType.Decimal or FieldValueType.PrecisionPrice or FieldValueType.HighPrecisionQuantity => Make<double?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.HighPrecisionTimeStamp => Make<DateTime?>(spec, dataType, weightField, nameOverride, displayName),
                FieldValueType.HighPrecisionTimeSpan => Make<TimeOfDay?>(spec, dataType, weightField, nameOverride, displayName),
                _ => throw new NotSupportedException($"Unsupported field value type: {spec.ValueType}"),
            };

        /// <summary>
        /// The caller chooses T. With no dataType, the default mapping for the spec's value type is
        /// used, then adjusted for weight keys.
        /// </summary>
        public static Field<T> Make<T>(in FieldSpec spec, FieldDataType? dataType = null, Field? weightField = null, string? name = null, string? abbreviatedName = null)
        {
            var dt = GetFieldDataType(spec, dataType);
            var roleOverride = GetRoleOverride(spec);
            return Make<T>(spec, dt, weightField, name, roleOverride, abbreviatedName);
        }

        /// <summary>
        /// With no aggregation method the weight field is dropped. Name and display name both
        /// default to spec.Name, and the role and role group fall back to the spec's own values one
        /// by one.
        /// </summary>
        private static Field<T> Make<T>(in FieldSpec spec, FieldDataType fieldDataType, Field? weightField = null, string? nameOverride = null, (FieldRole Role, string? RoleGroup)? roleOverride = null, string? displayName = null) => spec.AggregationMethod == FieldAggregationMethod.None ?
            new CustomField<T>(
            nameOverride ?? spec.Name,
            fieldDataType,
            spec.Description,
            roleOverride?.Role ?? spec.Role,
            roleOverride?.RoleGroup ?? spec.RoleGroup,
            displayName ?? spec.Name) :
            new AggregableCustomField<T>(
            nameOverride ?? spec.Name,
            fieldDataType,
            spec.Description,
            roleOverride?.Role ?? spec.Role,
            roleOverride?.RoleGroup ?? spec.RoleGroup,
            spec.AggregationMethod,
            weightField,
            displayName ?? spec.Name);

        /// <summary>
        /// The weight rule also applies to an explicit override: a weight-keyed spec given Num
        /// still becomes Var.
        /// </summary>
        private static FieldDataType GetFieldDataType(in FieldSpec fieldSpec, FieldDataType? dataTypeOverride)
        {
            var fieldDataType = dataTypeOverride ?? GetDefaultDataTypeMapping(fieldSpec.ValueType);

            if (FieldSpecHelper.MatchesFieldKey(fieldSpec.Key, "weight") && fieldDataType == FieldDataType.Num)
                return FieldDataType.Var;

            return fieldDataType;
        }

        private static (FieldRole Role, string? RoleGroup)? GetRoleOverride(in FieldSpec fieldSpec)
        {
            // An existing role is kept; only an unspecified one becomes TradeCountWeight, and the
            // spec's role group is kept.
            if (FieldSpecHelper.MatchesFieldKey(fieldSpec.Key, "weight") && fieldSpec.Role == FieldRole.Unspecified)
                return (FieldRole.TradeCountWeight, fieldSpec.RoleGroup);

            return null;
        }

        /// <summary>
        /// Int64 and DateTime both map to the Int32 data type. Every unlisted type, such as Bool,
        /// String, Int16 or Decimal, gets Var.
        /// </summary>
        private static FieldDataType GetDefaultDataTypeMapping(FieldValueType fieldValueType) => fieldValueType switch
        {
            FieldValueType.Double => FieldDataType.Num,
            FieldValueType.DoublePrice => FieldDataType.Num,
            FieldValueType.Int32 => FieldDataType.Int32,
            FieldValueType.Int64 => FieldDataType.Int32,
            FieldValueType.DateTime => FieldDataType.Int32,
            FieldValueType.Date => FieldDataType.Date,
            FieldValueType.TimeOfDay => FieldDataType.Time,
            FieldValueType.UTCDateTime => FieldDataType.UTCTimestamp,
            FieldValueType.AnnualDate => FieldDataType.UInt64,
            _ => FieldDataType.Var,
        };

        /// <summary>
        /// String maps to plain string, as a reference type needs no nullable wrapper. Unlisted
        /// types throw ArgumentException rather than the NotSupportedException thrown by From.
        /// </summary>
        public static Type GetFieldValueTypeMapping(FieldValueType fieldValueType) => fieldValueType switch
        {
            FieldValueType.Bool => typeof(bool?),
            FieldValueType.Int16 => typeof(short?),
            FieldValueType.Int32 => typeof(int?),
            FieldValueType.UInt32 => typeof(uint?),
            FieldValueType.Int64 => typeof(long?),
            FieldValueType.Double => typeof(double?),
            FieldValueType.DoublePrice => typeof(double?),
            // The registry's numeric types, read as the query's field values hold them (as Make reads them).
            FieldValueType.Decimal or FieldValueType.PrecisionPrice or FieldValueType.LowPrecisionPrice or FieldValueType.HighPrecisionQuantity => typeof(double?),
            FieldValueType.DateTime => typeof(long?),
            FieldValueType.String => typeof(string),
            FieldValueType.Date => typeof(Date?),
            FieldValueType.TimeOfDay => typeof(TimeOfDay?),
            FieldValueType.UTCDateTime => typeof(DateTime?),
            FieldValueType.AnnualDate => typeof(AnnualDate?),
            _ => throw new ArgumentException($"Unsupported field type {fieldValueType}."),
        };
    }
}
