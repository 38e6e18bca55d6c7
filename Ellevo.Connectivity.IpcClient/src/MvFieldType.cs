namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Data type of a field in the server's field registry (<c>gv.field.type</c>).
    /// </summary>
    public enum MvFieldType
    {
        Unknown = 0,
        String = 1,
        Int = 2,
        Price = 3,
        Time = 4,
        DateTime = 5,
        UInt = 6,
        Date = 7,
        Float = 8,
        Double = 9,
        Int64 = 10,
        Quantity = 11,
        Tenf = 12,
        Tsenf = 13,
        Decimal64 = 14,
        Volume = 15,
        Yield = 16,
        Money = 17,
        Number = 18,
        Size = 19,
        FieldArray = 20,
        Boolean = 21,
        MonthDay = 22,

        Int32 = Int,
        UNKNOWN = Unknown,
        STRING = String,
        INT = Int,
        PRICE = Price,
        TIME = Time,
        DATETIME = DateTime,
        UINT = UInt,
        DATE = Date,
        FLOAT = Float,
        DOUBLE = Double,
        INT64 = Int64,
        QUANTITY = Quantity,
        TENF = Tenf,
        TSENF = Tsenf,
        DECIMAL64 = Decimal64
    }
}
