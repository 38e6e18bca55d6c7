using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Storm.DataSource
{
    /// <summary>
    ///     An immutable struct that is used as a key in custom fields dictionaries.
    /// </summary>
    public readonly struct FieldKey : IEquatable<FieldKey>
    {
        private readonly String _key;
        private readonly UInt32 _flagsStore; // FieldValueType 6 bits + FieldAggregationMethod 5 bits + FieldRole 6 bits + IsSimulated bit = 18 bits
        
        private const Int32 __valueTypeOffset = 0;
        private const Int32 __valueTypeMask = 0x3f; // 6 bits => 0 ... 63
        
        private const Int32 __aggrMethodOffset = __valueTypeOffset + 6;
        private const Int32 __aggrMethodMask = 0x1f; // 5 bits => 0 ... 31
        
        private const Int32 __fieldRoleOffset = __aggrMethodOffset + 5;
        private const Int32 __fieldRoleMask = 0x3f; // 6 bits => 0 ... 63
        
        private const UInt32 __isSimulatedBit = 0b1_00000000_000000000; // bit 18
        
        /// <summary>
        ///     The field key.
        /// </summary>
        public String Key => _key;
        
        /// <summary>
        ///     Creates a new <see cref="FieldKey"/> from the specified <see cref="Mv.Data.FieldSpec"/>.
        /// </summary>
        /// <param name="fieldSpec">The field spec.</param>
        public FieldKey(in FieldSpec fieldSpec)
        {
            _key = fieldSpec.Key;
            _flagsStore =
                  ((UInt32)fieldSpec.ValueType << __valueTypeOffset) |
                  ((UInt32)fieldSpec.AggregationMethod << __aggrMethodOffset) |
                  ((UInt32)fieldSpec.Role << __fieldRoleOffset);
            if (fieldSpec.IsSimulated)
            {
                _flagsStore |= __isSimulatedBit;
            }
        }
        
        /// <summary>
        ///     Creates a new <see cref="FieldKey"/>.
        /// </summary>
        /// <param name="key">The custom field key.</param>
        /// <param name="valueType">The value type.</param>
        /// <param name="aggregationMethod">The aggregation method.</param>
        /// <param name="role">The role that the field fulfils.</param>
        /// <param name="isSimulated">Flag to indicate whether field is simulated or receoved from some market data connection.</param>
        private FieldKey(String key, FieldValueType valueType, FieldAggregationMethod aggregationMethod, FieldRole role, Boolean isSimulated)
        {
            ExceptionHelpers.ThrowIfNull(key, nameof(key));
            _key = key;
            _flagsStore =
                  ((UInt32)valueType << __valueTypeOffset) |
                  ((UInt32)aggregationMethod << __aggrMethodOffset) |
                  ((UInt32)role << __fieldRoleOffset);
            if (isSimulated)
            {
                _flagsStore |= __isSimulatedBit;
            }
        }
        
        /// <summary>
        ///     Creates a new simulated field key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="valueType">The value type.</param>
        /// <param name="aggregationMethod">The aggregation method.</param>
        /// <param name="role">The role.</param>
        public static FieldKey MakeSimulated(String key, FieldValueType valueType, FieldAggregationMethod aggregationMethod, FieldRole role)
            => new FieldKey(key, valueType, aggregationMethod, role, isSimulated: true);
        
        /// <summary>
        ///     Value type.
        /// </summary>
        public FieldValueType ValueType => (FieldValueType)(Int32)GetStorePortion(__valueTypeOffset, __valueTypeMask);
        
        /// <summary>
        ///     Aggregation method.
        /// </summary>
        public FieldAggregationMethod AggregationMethod => (FieldAggregationMethod)(Int32)GetStorePortion(__aggrMethodOffset, __aggrMethodMask);
        
        /// <summary>
        ///     Role.
        /// </summary>
        public FieldRole Role => (FieldRole)(Int32)GetStorePortion(__fieldRoleOffset, __fieldRoleMask);
        
        /// <summary>
        ///     Determines whether field is simulated or is received from some market data connection.
        /// </summary>
        public Boolean IsSimulated => (_flagsStore & __isSimulatedBit) != 0U;
        
        /// <summary>
        ///     Determines whether the current object is a default(FieldKey).
        /// </summary>
        public Boolean IsEmpty => Key == null && _flagsStore == 0;
        
        /// <summary>
        ///     Creates a <see cref="CustomField"/> from this key.
        /// </summary>
        public CustomField AsCustomField()
        {
            return new CustomField(Key, FieldSpecHelper.GetCustomFieldType(ValueType));
        }
        
        private Int64 GetStorePortion(Int32 offset, Int32 mask)
        {
            return (_flagsStore >> offset) & mask;
        }
        
        /// <summary>
        ///     Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns> true if the specified object is equal to the current object; otherwise, false.</returns>
        public override Boolean Equals(Object obj)
        {
            if (obj is FieldKey fieldKey)
            {
                return Equals(in fieldKey);
            }
            return false;
        }

        Boolean IEquatable<FieldKey>.Equals(FieldKey other)
        {
            return Equals(in other);
        }

        /// <summary>
        ///     Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="other">The object to compare with the current object.</param>
        /// <returns> true if the specified object is equal to the current object; otherwise, false.</returns>
        public Boolean Equals(in FieldKey other)
        {
            return String.Equals(Key, other.Key) &&
                   _flagsStore == other._flagsStore;
        }
        
        /// <summary>
        ///     Returns a hash code for this instance.
        /// </summary>
        /// <returns> A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. </returns>
        public override Int32 GetHashCode()
        {
            return HashCodeUtils.Combine(Key, _flagsStore);
        }


        /// <summary>
        ///     Returns a string that represents the current object.
        /// </summary>
        /// <returns> A string that represents the current object. </returns>
        public override String ToString()
        {
            return $"{Key} ({ValueType})";
        }

        /// <summary>
        ///     Implements operator ==.
        /// </summary>
        public static Boolean operator ==(FieldKey x, FieldKey y) => x.Equals(in y);
        
        /// <summary>
        ///     Implements operator !=.
        /// </summary>
        public static Boolean operator !=(FieldKey x, FieldKey y) => !x.Equals(in y);
        
        /// <summary>
        ///     Implicitly converts <see cref="Mv.Data.FieldSpec" /> into <see cref="FieldKey" />.
        /// </summary>
        /// <param name="fieldSpec">The field spec.</param>
        public static implicit operator FieldKey(in FieldSpec fieldSpec) => new FieldKey(in fieldSpec);
        
        /// <summary>
        ///     Implicitly converts <see cref="FieldKey" /> into <see cref="Mv.Connectivity.IpcClient.CustomField" />.
        /// </summary>
        /// <param name="fieldKey">The field key.</param>
        public static implicit operator CustomField(in FieldKey fieldKey) => fieldKey.AsCustomField();
    }
}
