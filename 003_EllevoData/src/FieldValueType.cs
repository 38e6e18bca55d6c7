namespace Ellevo.Data
{
    /// <summary>
    /// Field value type.
    /// </summary>
    public enum FieldValueType
    {
        None = 0,
        Boolean = 1,
        Int16 = 2,
        Int32 = 3,
        UInt32 = 4,
        Int64 = 5,
        Double = 6,
        FixedPoint = 7,
        Quantity = 8,
        String = 9,
        Date = 10,
        TimeOfDay = 11,
        DateTime = 12,
        AnnualDate = 13,

        // The display kinds the layouts format by.
        Time = TimeOfDay,
        IntegerNumber = 14,
        StandardNumber = 15,
        IntradayNumber = 16,
        TickNumber = 17,
        NumericLabel = 18,
        DecimalNumber = 19,
        CurvePrice = 20,
        DateLabel = 21,
        TimeLabel = 22,
        DateTimeLabel = 23,
        MonthAndYearLabel = 24,
        Quotation = 25,
        Rational = 26,
        SessionTime = 27,
        TimeSpan = 28,
        Volatility = 29,
        YearlyVolatility = 30,
    }
}
