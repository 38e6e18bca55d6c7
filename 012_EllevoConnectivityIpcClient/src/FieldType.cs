namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The kind of value a <see cref="FieldValue"/> holds. The members from <see cref="Decimal"/> on
    /// are kinds of field the server's field registry names; they hold no value of their own here.
    /// </summary>
    public enum FieldType
    {
        Empty = 0,
        Reset,
        Double,
        Int16,
        Integer,
        Int64,
        UInt32,
        PbcValue,
        String,
        CompressedString,
        Date,
        Time,
        DateTime,
        MonthDay,
        Bool,
        Blob,
        DoubleArray,
        Int16Array,
        IntArray,
        Int64Array,
        UInt32Array,
        PbcValueArray,
        StringArray,
        DateArray,
        TimeArray,
        DateTimeArray,
        MonthDayArray,
        BoolArray,

        Decimal,
        FixedPoint,
        Int32,
        Real64,
        SByte,
        UInt8,
        UInt64,
        NonNullableDouble,
        NonNullableInt32,
        NonNullableInt64,
        NonNullableUInt32,
        PriceRaw,
        PriceBaseCode,
        PresentationDate,
        MilitaryTime,
        DecimalStringNoNegativeZero,
        DecimalStringNegativeZero,
        DecimalStringFloorNegativeZero,
        DecimalStringSeconds,
        IntegerStringNoNegativeZero,
        IntegerStringNegativeZero,
        IntegerStringFloorNegativeZero,
        IntegerStringSeconds,
        QueryError
    }
}
