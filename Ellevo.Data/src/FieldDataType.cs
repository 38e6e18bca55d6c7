using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides hints about how a field value should be interpreted.
    /// </summary>
    public enum FieldDataType
    {
        /// <summary>
        /// No hints. This is the default.
        /// </summary>
        General,

        /// <summary>
        /// Metadata field, e.g. name of a symbol.
        /// </summary>
        Metadata,

        /// <summary>
        /// Valuation field, such as price.
        /// </summary>
        Valuation,

        /// <summary>
        /// Quantity field, such as volume.
        /// </summary>
        Quantity,

        /// <summary>
        /// Time (of day) field.
        /// </summary>
        Time,

        /// <summary>
        /// A date.
        /// </summary>
        Date,

        /// <summary>
        /// A date and time.
        /// </summary>
        DateTime,

        /// <summary>
        /// Month and year.
        /// </summary>
        MonthAndYear,

        /// <summary>
        /// A contract's month and year.
        /// </summary>
        ContractDate = MonthAndYear,

        /// <summary>
        /// Annual date, e.g. December 25. Used for holidays, etc.
        /// </summary>
        AnnualDate,

        /// <summary>
        /// A value shown with the symbol's precision.
        /// </summary>
        Value,

        /// <summary>
        /// A whole number.
        /// </summary>
        Numeric,

        /// <summary>
        /// A fiscal year.
        /// </summary>
        FiscalYear,

        /// <summary>
        /// Text.
        /// </summary>
        String,

        /// <summary>
        /// A floating-point number.
        /// </summary>
        Double,

        /// <summary>
        /// A number that may also stand for a boolean.
        /// </summary>
        NumberAndBoolean,

        /// <summary>
        /// A long integer.
        /// </summary>
        Long,
        // Names callers give to the members above, and members of their own.
        Basic,
        BasisPoints,
        Binary,
        FixedDecimal,
        Int32,
        Num,
        Real,
        Text,
        TimeOfDay,
        TwoKBoundedDate,
        UInt64,
        UTCTimestamp,
        Var
    }
}
