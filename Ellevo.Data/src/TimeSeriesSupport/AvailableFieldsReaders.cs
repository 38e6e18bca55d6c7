/*
 * Builds, once per time series, lists of field-and-getter pairs from the series' available fields,
 * grouped by value type: nullable doubles, floats, longs, ints, uints and shorts, then strings,
 * enums and bools. Each getter is a delegate that reads its field from a FieldReader, and
 * RealizedFields runs these delegates to snapshot a record and later to refresh it. Enum fields
 * are picked out by their runtime type, so their getters are built by reflection over that type
 * and return the value as an int.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ellevo.Data.TimeSeriesSupport {
    internal sealed class AvailableFieldsReaders {
        /// <summary>
        /// Gets the open generic definition of GetFieldGetterMethod by making a delegate to its
        /// Field&lt;int&gt; instance and stripping the int, so MakeGetter can close it over any
        /// field type at run time.
        /// </summary>
        private static readonly MethodInfo FieldGetterMethodTemplate = new Func<Field<int>, Func<FieldReader, object>>(GetFieldGetterMethod).Method.GetGenericMethodDefinition();

        public readonly KeyValuePair<Field, Func<FieldReader, double?>>[] DoubleReaders;
        public readonly KeyValuePair<Field, Func<FieldReader, float?>>[] FloatReaders;
        public readonly KeyValuePair<Field, Func<FieldReader, long?>>[] LongReaders;
        public readonly KeyValuePair<Field, Func<FieldReader, int?>>[] IntReaders;
        public readonly KeyValuePair<Field, Func<FieldReader, uint?>>[] UIntReaders;
        public readonly KeyValuePair<Field, Func<FieldReader, short?>>[] ShortReaders;
        public readonly KeyValuePair<Field, Func<FieldReader, string>>[] StringReaders;
        public readonly KeyValuePair<Field, Func<FieldReader, int>>[] EnumReaders;
        public readonly KeyValuePair<Field, Func<FieldReader, bool>>[] BoolReaders;

        public AvailableFieldsReaders(TimeSeries timeSeries) {
            DoubleReaders = MakeFieldReaders<double?>(ExtractFields<double?>(timeSeries.AvailableFields));
            FloatReaders = MakeFieldReaders<float?>(ExtractFields<float?>(timeSeries.AvailableFields));
            LongReaders = MakeFieldReaders<long?>(ExtractFields<long?>(timeSeries.AvailableFields));
            IntReaders = MakeFieldReaders<int?>(ExtractFields<int?>(timeSeries.AvailableFields));
            UIntReaders = MakeFieldReaders<uint?>(ExtractFields<uint?>(timeSeries.AvailableFields));
            ShortReaders = MakeFieldReaders<short?>(ExtractFields<short?>(timeSeries.AvailableFields));
            StringReaders = MakeFieldReaders<string>(ExtractFields<string>(timeSeries.AvailableFields));
            EnumReaders = MakeEnumFieldReaders(ExtractEnumFields(timeSeries.AvailableFields));
            BoolReaders = MakeFieldReaders<bool>(ExtractFields<bool>(timeSeries.AvailableFields));
        }

        /// <summary>
        /// Picks fields by their static Field&lt;T&gt; type; when fieldType is given, only those
        /// whose DataType equals it are kept.
        /// </summary>
        private static Field<T>[] ExtractFields<T>(IEnumerable<Field> fields, FieldDataType? fieldType = null) {
            var fs = fields.OfType<Field<T>>();
            return fieldType == null ? fs.ToArray() : fs.Where(f => f.DataType == fieldType).ToArray();
        }
        private static Field[] ExtractEnumFields(IEnumerable<Field> fields) {
            var fs = fields.Where(field => field.Type.IsEnum);
            return fs.ToArray();
        }
        private static KeyValuePair<Field, Func<FieldReader, T>>[] MakeFieldReaders<T>(Field<T>[] fields) {
            var result = new KeyValuePair<Field, Func<FieldReader, T>>[fields.Length];
            for (var i = 0; i < fields.Length; i++) {
                var field = fields[i];
                // Each iteration captures its own field local, so every delegate reads the field
                // at its own index.
                result[i] = new KeyValuePair<Field, Func<FieldReader, T>>(field, fr => fr.Get(field));
            }
            return result;
        }
        private static KeyValuePair<Field, Func<FieldReader, int>>[] MakeEnumFieldReaders(Field[] fields) {
            var result = new KeyValuePair<Field, Func<FieldReader, int>>[fields.Length];
            for (var i = 0; i < fields.Length; i++) {
                var field = fields[i];
                var getter = MakeGetter(field);
                // The getter returns the enum boxed as object; unboxing it as int succeeds when
                // the enum's underlying type is int.
                result[i] = new KeyValuePair<Field, Func<FieldReader, int>>(field, reader => (int) getter(reader));
            }
            return result;
        }
        private static Func<FieldReader, object> MakeGetter(Field field) {
            // Invoke needs field to be a Field<T> whose T is field.Type, because the closed method
            // takes Field<field.Type> as its argument.
            return (Func<FieldReader, object>) FieldGetterMethodTemplate.MakeGenericMethod(field.Type).Invoke(null, new object[] {field});
        }
        private static Func<FieldReader, object> GetFieldGetterMethod<T>(Field<T> field) {
            return fieldReader => fieldReader.Get(field);
        }
    }
}
