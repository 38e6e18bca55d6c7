/*
 * Holds either a number or a Field, with a private tag recording which constructor ran. Match
 * calls exactly one of two callbacks depending on the tag. The member that was not set stays at
 * its default.
 */
using System;

namespace Ellevo.Data
{
    public class ValueOrField
    {
        enum Tag { Value, Field }
        private readonly Tag _tag;
        private readonly double _value;
        private readonly Field _field;

        public ValueOrField(double value)
        {
            _tag = Tag.Value;
            _value = value;
        }

        public ValueOrField(Field field)
        {
            _tag = Tag.Field;
            _field = field;
        }

        /// <summary>
        /// The number callback receives the stored double; the field callback receives the stored
        /// Field. The default branch only runs for a tag outside the enum.
        /// </summary>
        public T Match<T>(Func<double,T> value, Func<Field, T> field)
        {
            switch (_tag)
            {
                case Tag.Value: return value(_value);
                case Tag.Field: return field(_field);
                default: throw new ArgumentException("Invalid tag");
            }
        }

        public override bool Equals(object? obj) => Equals(obj as ValueOrField);

        /// <summary>
        /// Compares the tag, the number and the field. Because the tags differ, a number instance
        /// never equals a field instance.
        /// </summary>
        public bool Equals(ValueOrField? other)
            => other != null
            && (_tag, _value) == (other._tag, other._value)
            && object.Equals(_field, other._field);

        public override int GetHashCode()
            => QuadeRex.HashCodeUtils.Combine(_tag, _value, _field);
    }
}
