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
    }
}
