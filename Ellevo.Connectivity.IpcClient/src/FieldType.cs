namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The kind of value a <see cref="FieldValue"/> holds. The members from <see cref="Decimal"/> on are
    /// the names callers give these kinds (aliases), or kinds of field the server's registry names that
    /// hold no value of their own here.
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

        Decimal = PbcValue,
        FixedPoint = PbcValue,
        PriceRaw = PbcValue,
        Int32 = Integer,
        Real64 = Double,
        SByte = BoolArray + 1,
        UInt8,
        UInt64,
        NonNullableDouble,
        NonNullableInt32,
        NonNullableInt64,
        NonNullableUInt32,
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
