using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Helper class that helps retrieving values from data fields.
    /// </summary>
    public static class FieldExtensions
    {
        /// <summary>
        /// Gets a valuation reader for the given field.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public static ValuationFieldReader GetValuationReaderHelper(this Field field)
        {
            return TryGetValuationReaderHelper(field) ?? throw new InvalidOperationException($"{field} cannot be read as a floating-point value.");
        }
        /// <summary>
        /// Tries to get a valuation reader for the given field.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static ValuationFieldReader TryGetValuationReaderHelper(this Field field)
        {
            if (field is Field<double?> doubleField) return new ValuationFieldReaderImpl(doubleField);
            else if (field is Field<float?> floatField) return new ValuationFieldReaderAdapterImpl<float?>(floatField, __floatToDouble);
            else if (field is Field<FixedPoint?> fixedPointField) return new ValuationFieldReaderAdapterImpl<FixedPoint?>(fixedPointField, __fixedPointToDouble);
            else if (field is Field<int?> intField) return new ValuationFieldReaderAdapterImpl<int?>(intField, __intToDouble);
            else if (field is Field<uint?> uintField) return new ValuationFieldReaderAdapterImpl<uint?>(uintField, __uintToDouble);
            else if (field is Field<long?> longField) return new ValuationFieldReaderAdapterImpl<long?>(longField, __longToDouble);
            else if (field is Field<short?> shortField) return new ValuationFieldReaderAdapterImpl<short?>(shortField, __shortToDouble);
            else if (field == null) throw new ArgumentNullException(nameof(field));
            return null;
        }

        /// <summary>
        /// Gets a quantity reader for the given field.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public static QuantityFieldReader GetQuantityReaderHelper(this Field field)
        {
            return TryGetQuantityReaderHelper(field) ?? throw new InvalidOperationException($"{field} cannot be read as an integer value.");
        }
        /// <summary>
        /// Tries to get a quantity reader for the given field.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static QuantityFieldReader TryGetQuantityReaderHelper(this Field field)
        {
            if (field is Field<long?> longField) return new QuantityFieldReaderImpl(longField);
            else if (field is Field<int?> intField) return new QuantityFieldReaderAdapterImpl<int?>(intField, __intToLong);
            else if (field is Field<uint?> uintField) return new QuantityFieldReaderAdapterImpl<uint?>(uintField, __uintToLong);
            else if (field is Field<short?> shortField) return new QuantityFieldReaderAdapterImpl<short?>(shortField, __shortToLong);
            else if (field == null) throw new ArgumentNullException(nameof(field));
            return null;
        }

        /// <summary>
        /// Returns if the field is an integer field.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static bool IsInteger(this Field field) => field.Type == typeof(int?) || field.Type == typeof(long?) || field.Type == typeof(uint?) || field.Type == typeof(short?);

        /// <summary>
        /// Returns if the field is a floating-point field.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static bool IsFloatingPoint(this Field field) => field.Type == typeof(double?) || field.Type == typeof(FixedPoint?) || field.Type == typeof(float?);

        /// <summary>
        /// Returns if the field is a numeric field.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static bool IsNumeric(this Field field) => field.IsFloatingPoint() || field.IsInteger();

        /// <summary>
        /// Returns if the field is a <see cref="DateTime"/> type field.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static bool IsDateTimeType(this Field field) => field.Type == typeof(DateTime?) || field.Type == typeof(Date?) || field.Type == typeof(TimeOfDay?);

        /// <summary>
        /// Returns if the field is in the given role and group.
        /// </summary>
        /// <param name="withFieldRole"></param>
        /// <param name="role"></param>
        /// <param name="roleGroup"></param>
        /// <returns></returns>
        public static bool IsInRole(this WithFieldRole withFieldRole, FieldRole role, string roleGroup = null) => withFieldRole != null && role == withFieldRole.Role && string.Equals(roleGroup, withFieldRole.RoleGroup);

        /// <summary>
        /// Finds a field by name, returns null if no such field exists.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="withFields"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static Field TryFindFieldByName<T>(this T withFields, string fieldName) where T : WithFields
        {
            if (withFields == null || fieldName == null) return null;
            return withFields.AvailableFields.TryFindByName(fieldName);
        }

        /// <summary>
        /// Gets the numeric fields available.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="withFields"></param>
        /// <returns></returns>
        public static IEnumerable<Field> GetAvailableNumericFields<T>(this T withFields) where T : WithFields => withFields.AvailableFields.Where(IsNumeric);

        /// <summary>
        /// Finds the default numeric field if available, otherwise returns the first available numeric field, otherwise returns null.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="withFields"></param>
        /// <returns></returns>
        public static Field GetDefaultNumericField<T>(this T withFields) where T : WithFields
        {
            var field = withFields.DefaultField;
            return (field != null && field.IsNumeric() ? field : null) ?? withFields.GetAvailableNumericFields().FirstOrDefault();
        }

        /// <summary>
        /// Finds a field by name, returns null if no such field exists.
        /// </summary>
        /// <param name="availableFields"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static Field TryFindByName(this IEnumerable<Field> availableFields, string fieldName)
        {
            if (availableFields == null || fieldName == null) return null;
            foreach (var field in availableFields)
                if (string.Equals(field.Name, fieldName))
                    return field;
            return null;
        }

        /// <summary>
        /// Returns if there is a field with the given name.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="withFields"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static bool ContainsFieldByName<T>(this T withFields, string fieldName) where T : WithFields
        {
            if (withFields == null || fieldName == null) return false;
            return withFields.AvailableFields.ContainsByName(fieldName);
        }

        /// <summary>
        /// Returns if there is a field with the given name.
        /// </summary>
        /// <param name="availableFields"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static bool ContainsByName(this IEnumerable<Field> availableFields, string fieldName)
        {
            if (availableFields == null || fieldName == null) return false;
            foreach (var field in availableFields)
                if (string.Equals(field.Name, fieldName))
                    return true;
            return false;
        }

        /// <summary>
        /// Finds fields by names, skips entries where no field exists by such name.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="withFields"></param>
        /// <param name="fieldNames"></param>
        /// <returns></returns>
        public static IEnumerable<Field> TryFindFields<T>(this T withFields, IEnumerable<string> fieldNames) where T : WithFields
        {
            if (withFields == null) return EmptyEnumerable<Field>.Instance;
            return withFields.AvailableFields.TryFindMultiple(fieldNames);
        }

        /// <summary>
        /// Finds fields by names, skips entries where no field exists by such name.
        /// </summary>
        /// <param name="availableFields"></param>
        /// <param name="fieldNames"></param>
        /// <returns></returns>
        public static IEnumerable<Field> TryFindMultiple(this IEnumerable<Field> availableFields, IEnumerable<string> fieldNames)
        {
            if (availableFields == null) return EmptyEnumerable<Field>.Instance;
            return TryFindMultipleImpl(fieldNames, availableFields);
        }
        internal static IEnumerable<Field> TryFindMultipleImpl(IEnumerable<string> fieldNames, IEnumerable<Field> availableFields)
        {
            foreach (var expectedFieldName in fieldNames)
                foreach (var field in availableFields)
                    if (string.Equals(expectedFieldName, field.Name))
                    {
                        yield return field;
                        break;
                    }
        }

        /// <summary>
        /// Tries to get a single field in a given role and roleGroup for the given <see cref="WithFields"/>. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="withFields"></param>
        /// <param name="role"></param>
        /// <param name="roleGroup"></param>
        /// <returns></returns>
        public static Field TryGetFieldInRole<T>(this T withFields, FieldRole role, string roleGroup = null) where T : WithFields
        {
            if (withFields == null || role == FieldRole.None) return null;
            return withFields.AvailableFields.TryGetFieldInRole(role, roleGroup);
        }

        /// <summary>
        /// Tries to get a single field in a given role and roleGroup for the given available fields. 
        /// </summary>
        /// <param name="availableFields"></param>
        /// <param name="role"></param>
        /// <param name="roleGroup"></param>
        /// <returns></returns>
        public static Field TryGetFieldInRole(this IEnumerable<Field> availableFields, FieldRole role, string roleGroup = null)
        {
            if (availableFields == null || role == FieldRole.None) return null;
            foreach (var field in availableFields)
            {
                if (field.IsInRole(role, roleGroup))
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Tries to get a valuation reader for a given <paramref name="roleGroup"/> and <paramref name="role"/>.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="withFields"></param>
        /// <param name="role"></param>
        /// <param name="roleGroup"></param>
        /// <returns></returns>
        public static FieldReaderHelper<double?> TryGetValuationReaderForRole<T>(this T withFields, FieldRole role, string roleGroup = null) where T : WithFields
        {
            var field = withFields.TryGetFieldInRole(role, roleGroup);
            return field?.TryGetValuationReaderHelper();
        }

        /// <summary>
        /// Tries to get a valuation reader for a given <paramref name="roleGroup"/> and <paramref name="role"/>.
        /// </summary>
        /// <param name="availableFields"></param>
        /// <param name="role"></param>
        /// <param name="roleGroup"></param>
        /// <returns></returns>
        public static FieldReaderHelper<double?> TryGetValuationReaderForRole(this IEnumerable<Field> availableFields, FieldRole role, string roleGroup = null)
        {
            var field = availableFields.TryGetFieldInRole(role, roleGroup);
            return field?.TryGetValuationReaderHelper();
        }

        /// <summary>
        /// Tries to get a quantity reader for a given <paramref name="roleGroup"/> and <paramref name="role"/>.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="withFields"></param>
        /// <param name="role"></param>
        /// <param name="roleGroup"></param>
        /// <returns></returns>
        public static FieldReaderHelper<long?> TryGetQuantityReaderForRole<T>(this T withFields, FieldRole role, string roleGroup = null) where T : WithFields
        {
            var field = withFields.TryGetFieldInRole(role, roleGroup);
            return field?.TryGetQuantityReaderHelper();
        }

        /// <summary>
        /// Tries to get a quantity reader for a given <paramref name="roleGroup"/> and <paramref name="role"/>.
        /// </summary>
        /// <param name="availableFields"></param>
        /// <param name="role"></param>
        /// <param name="roleGroup"></param>
        /// <returns></returns>
        public static FieldReaderHelper<long?> TryGetQuantityReaderForRole(this IEnumerable<Field> availableFields, FieldRole role, string roleGroup = null)
        {
            var field = availableFields.TryGetFieldInRole(role, roleGroup);
            return field?.TryGetQuantityReaderHelper();
        }

        /// <summary>
        /// Tries to get the O, H, L, C fields.
        /// </summary>
        /// <param name="withFields"></param>
        /// <param name="open"></param>
        /// <param name="high"></param>
        /// <param name="low"></param>
        /// <param name="close"></param>
        /// <param name="roleGroup"></param>
        /// <returns></returns>
        public static bool TryGetOhlcFields<T>(this T withFields, out Field open, out Field high, out Field low, out Field close, string roleGroup = null) where T : WithFields
        {
            open = high = low = close = null;

            if (withFields is WithSynchronizationStatus withSynchStatus && !WithSynchronizationStatusHelpers.IsStable(withSynchStatus)) return false;

            using (var fsEnum = withFields.AvailableFields.GetEnumerator())
            {
                if (!fsEnum.MoveNext()) return false;
                do
                {
                    var field = fsEnum.Current;
                    if (string.Equals(roleGroup, field.RoleGroup))
                    {
                        switch (field.Role)
                        {
                            case FieldRole.First:
                                open = field;
                                continue;
                            case FieldRole.Max:
                                high = field;
                                continue;
                            case FieldRole.Min:
                                low = field;
                                continue;
                            case FieldRole.Last:
                                close = field;
                                continue;
                        }

                    }
                } while (fsEnum.MoveNext());
            }

            return open != null && high != null && low != null && close != null;
        }

        /// <summary>
        /// Returns if the given <see cref="Field"/> entries contain a field with the given name.
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="name"></param>
        /// <param name="stringComparison"></param>
        /// <param name="role"></param>
        /// <param name="roleGroup"></param>
        /// <returns></returns>
        public static bool HasMatchingField(this IEnumerable<Field> fields, string name, StringComparison stringComparison = StringComparison.Ordinal, FieldRole? role = null, string roleGroup = null)
        {
            if (role.HasValue)
            {
                foreach (var field in fields)
                {
                    if (field.Name.Equals(name, stringComparison) &&
                        field.IsInRole(role.Value, roleGroup))
                        return true;
                }
            }
            else
            {
                foreach (var field in fields)
                {

                    if (field.Name.Equals(name, stringComparison))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns if the given <see cref="Field"/> entries contain a field with the given name.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="withFields"></param>
        /// <param name="name"></param>
        /// <param name="stringComparison"></param>
        /// <param name="role"></param>
        /// <param name="roleGroup"></param>
        /// <returns></returns>
        public static bool HasMatchingField<T>(this T withFields, string name, StringComparison stringComparison = StringComparison.Ordinal, FieldRole? role = null, string roleGroup = null) where T : WithFields => withFields.AvailableFields.HasMatchingField(name, stringComparison, role, roleGroup);

        /// <summary>
        /// Tries to find the given numeric field.
        /// <para>If <paramref name="fieldName"/> is null, it will also try to fall back to any available numeric field.</para>
        /// </summary>
        /// <param name="timeSeries"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static Field TryFindNumericFieldWithFallback(this TimeSeries timeSeries, string fieldName)
        {
            if (timeSeries == null) return null;

            if (fieldName == null)
            {
                var defaultField = timeSeries.DefaultField;
                if (defaultField != null && defaultField.IsNumeric())
                    return defaultField;
            }

            var availableFields = timeSeries.AvailableFields ?? EmptyEnumerable<Field>.Instance;
            if (fieldName == null)
            {
                Field field = null;
                using (var e = availableFields.GetEnumerator())
                {
                    // try find any field with Valuation or Quantity data type
                    if (e.MoveNext())
                    {
                        do
                        {
                            var ff = e.Current;
                            if (field == null && ff.IsNumeric()) field = ff;
                            if ((ff.DataType == FieldDataType.Valuation || ff.DataType == FieldDataType.Quantity))
                            {
                                if (ff.IsNumeric()) return ff;
                            }
                        } while (e.MoveNext());
                    }

                    return field;
                }
            }
            else
            {
                foreach (var f in availableFields)
                {
                    if (string.Equals(f.Name, fieldName) && f.IsNumeric()) return f;
                }
                return null;
            }
        }

        #region Converters should be cached, allocation every time is redundant for getting a field value
        private static readonly Converter<int?, double?> __intToDouble = i => i;
        private static readonly Converter<uint?, double?> __uintToDouble = ui => ui;
        private static readonly Converter<short?, double?> __shortToDouble = s => s;
        private static readonly Converter<long?, double?> __longToDouble = l => l;
        private static readonly Converter<float?, double?> __floatToDouble = f => f;
        private static readonly Converter<FixedPoint?, double?> __fixedPointToDouble = fp => fp;
        private static readonly Converter<int?, long?> __intToLong = i => i;
        private static readonly Converter<uint?, long?> __uintToLong = ui => ui;
        private static readonly Converter<short?, long?> __shortToLong = s => s;
        #endregion

        private sealed class ValuationFieldReaderImpl : FieldReaderHelperImpl<double?>, ValuationFieldReader
        {
            public ValuationFieldReaderImpl(Field<double?> field) : base(field) { }
        }
        private sealed class ValuationFieldReaderAdapterImpl<T> : FieldReaderHelperAdapterImpl<T, double?>, ValuationFieldReader
        {
            public ValuationFieldReaderAdapterImpl(Field<T> field, Converter<T, double?> converter) : base(field, converter) { }
        }

        private sealed class QuantityFieldReaderImpl : FieldReaderHelperImpl<long?>, QuantityFieldReader
        {
            public QuantityFieldReaderImpl(Field<long?> field) : base(field) { }
        }
        private sealed class QuantityFieldReaderAdapterImpl<T> : FieldReaderHelperAdapterImpl<T, long?>, QuantityFieldReader
        {
            public QuantityFieldReaderAdapterImpl(Field<T> field, Converter<T, long?> converter) : base(field, converter) { }
        }
    }
}
