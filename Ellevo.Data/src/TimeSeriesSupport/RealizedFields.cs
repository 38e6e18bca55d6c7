/*
 * Stores one record's values. The constructor runs every getter from an AvailableFieldsReaders
 * against a FieldReader and keeps the resulting field-value pairs in one array per value type,
 * along with the record's time. Reads go through GetSlow, which picks the array by the field's
 * type and then searches it by name, and Get only casts that result. UpdateFrom re-reads the same
 * fields from another reader for the same time and replaces values in place. It depends on the
 * arrays having been built from readers with the same fields in the same order.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Data.TimeSeriesSupport {
    internal class RealizedFields {
        private readonly KeyValuePair<Field, double?>[] _doubleFields;
        private readonly KeyValuePair<Field, float?>[] _floatFields;
        private readonly KeyValuePair<Field, long?>[] _longFields;
        private readonly KeyValuePair<Field, int?>[] _intFields;
        private readonly KeyValuePair<Field, uint?>[] _uintFields;
        private readonly KeyValuePair<Field, short?>[] _shortFields;
        private readonly KeyValuePair<Field, string>[] _stringFields;
        private readonly KeyValuePair<Field, int>[] _enumFields;
        private readonly KeyValuePair<Field, bool>[] _boolFields;

        public RealizedFields(FieldReader source, AvailableFieldsReaders fieldReaders) {
            Time = source.Time;
            _doubleFields = Evaluate(source, fieldReaders.DoubleReaders);
            _floatFields = Evaluate(source, fieldReaders.FloatReaders);
            _longFields = Evaluate(source, fieldReaders.LongReaders);
            _intFields = Evaluate(source, fieldReaders.IntReaders);
            _uintFields = Evaluate(source, fieldReaders.UIntReaders);
            _shortFields = Evaluate(source, fieldReaders.ShortReaders);
            _stringFields = Evaluate(source, fieldReaders.StringReaders);
            _enumFields = Evaluate(source, fieldReaders.EnumReaders);
            _boolFields = Evaluate(source, fieldReaders.BoolReaders);
        }

        public DateTime Time { get; }
        /// <summary>
        /// A field that is not found gives null, which casts to null for a reference or nullable T
        /// but throws when T is a non-nullable value type such as bool.
        /// </summary>
        public T Get<T>(Field<T> field) { return (T) GetSlow(field); }

        public object GetSlow(Field field) {
            object result;
            // The numeric cases match only the nullable Field types; a Field<int> without the
            // nullable wrapper falls to default and yields null.
            switch (field) {
                case Field<double?> dblField:
                    result = GetFieldValue(_doubleFields, dblField);
                    break;
                case Field<float?> fltField:
                    result = GetFieldValue(_floatFields, fltField);
                    break;
                case Field<long?> lngField:
                    result = GetFieldValue(_longFields, lngField);
                    break;
                case Field<uint?> unsField:
                    result = GetFieldValue(_uintFields, unsField);
                    break;
                case Field<int?> intField:
                    result = GetFieldValue(_intFields, intField);
                    break;
                case Field<short?> srtField:
                    result = GetFieldValue(_shortFields, srtField);
                    break;
                default: {
                    // Enums are tested by runtime type, the same test that filled _enumFields, and
                    // yield the stored int rather than an enum value. A null field skips this test
                    // and reaches the inner default.
                    if (field != null && field.Type.IsEnum) {
                        result = GetFieldValue(_enumFields, field);
                        break;
                    }
                    switch (field) {
                        case Field<string> strField:
                            result = GetFieldValue(_stringFields, strField);
                            break;
                        case Field<bool> boolField:
                            result = GetFieldValue(_boolFields, boolField);
                            break;
                        default:
                            result = null;
                            break;
                    }
                }
                    break;
            }
            return result;
        }
        public void UpdateFrom(FieldReader source, AvailableFieldsReaders fieldReaders) {
            // The time check keeps values from two different records from being mixed in one
            // snapshot.
            if (Time != source.Time) {
                throw new ApplicationException("Time mismatch in RecordsBackTimeSeries iterator record update.");
            }
            Update(_doubleFields, source, fieldReaders.DoubleReaders);
            Update(_floatFields, source, fieldReaders.FloatReaders);
            Update(_longFields, source, fieldReaders.LongReaders);
            Update(_intFields, source, fieldReaders.IntReaders);
            Update(_uintFields, source, fieldReaders.UIntReaders);
            Update(_shortFields, source, fieldReaders.ShortReaders);
            Update(_stringFields, source, fieldReaders.StringReaders);
            Update(_enumFields, source, fieldReaders.EnumReaders);
            Update(_boolFields, source, fieldReaders.BoolReaders);
        }
        /// <summary>
        /// A linear search that compares names rather than field identity. The first match wins, an
        /// absent name gives null, and the value comes back boxed.
        /// </summary>
        private static object GetFieldValue<T>(KeyValuePair<Field, T>[] fieldValues, Field field) {
            for (var i = 0; i < fieldValues.Length; i++) {
                var fieldValue = fieldValues[i];
                if (fieldValue.Key.Name == field.Name) {
                    return fieldValue.Value;
                }
            }
            return null;
        }
        private static KeyValuePair<Field, T>[] Evaluate<T>(FieldReader source, KeyValuePair<Field, Func<FieldReader, T>>[] fieldReaders) {
            var result = new KeyValuePair<Field, T>[fieldReaders.Length];
            for (var i = 0; i < fieldReaders.Length; i++) {
                var fieldReader = fieldReaders[i];
                // Pairs keep the readers' order, which Update later checks position by position.
                result[i] = new KeyValuePair<Field, T>(fieldReader.Key, fieldReader.Value(source));
            }
            return result;
        }
        private static void Update<T>(KeyValuePair<Field, T>[] values, FieldReader source, KeyValuePair<Field, Func<FieldReader, T>>[] fieldReaders) {
            // Walks values by index and reads fieldReaders at the same index. The reader array
            // therefore needs at least as many entries, with keys equal by == at each position.
            // Any difference throws before later fields are touched, though earlier ones have
            // already been replaced.
            for (var i = 0; i < values.Length; i++) {
                var fieldReader = fieldReaders[i];
                if (values[i].Key == fieldReader.Key) {
                    // KeyValuePair is immutable, so the whole pair is replaced in the array slot.
                    values[i] = new KeyValuePair<Field, T>(fieldReader.Key, fieldReader.Value(source));
                } else {
                    throw new ApplicationException("Field mismatch in RecordsBackTimeSeries iterator record update. Expected " + values[i].Key + "; got " + fieldReader.Key);
                }
            }
        }
    }
}
