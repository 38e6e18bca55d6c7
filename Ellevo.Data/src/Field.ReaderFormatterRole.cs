using System;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Defines subset of methods of value types.
    /// </summary>
    public interface FieldValueReader
    {
        /// <summary>
        /// Returns field value.
        /// </summary>
        T Get<T>(Field<T> field);

        /// <summary>
        /// Obtains object field values based on field type. Use Get method whenever possible instead.
        /// </summary>
        object GetSlow(Field field);
    }

    /// <summary>
    /// Function delegate for formatting field values. This provides a hook that can be used by applications to override formatting of values. The default
    /// implementation of the formatting function will be used if any of the delegate's parameters are left null.
    /// <para/>
    /// Returning null means "do not use this implementation; use the next one or the default".
    /// </summary>
    /// <param name="reader">Value reader.</param>
    /// <param name="field">Field being formatted.</param>
    /// <param name="priceFormat">Object representing price format.</param>
    /// <param name="quantityFormatType">Quantity format type</param>
    /// <param name="formatType">Default format type to use or None to request formatter to build one</param>
    /// <param name="effectiveOverride">Effective date override for future data point, ignored for non-future data point field</param>
    /// <param name="seprateThousands">Whether thousands will be separated.</param>
    /// <param name="cultureInfo"></param>
    /// <returns>Formatted value, or null to use default formatting function.</returns>
    public delegate string FieldFormatterDelegate(
        FieldValueReader reader,
        Field field,
        QuantityFormatType quantityFormatType = QuantityFormatType.None,
        IPriceFormattable priceFormat = null,
        PriceFormatType formatType = PriceFormatType.Default,
        string effectiveOverride = null,
        bool seprateThousands = false,
        System.Globalization.CultureInfo cultureInfo = null);

    /// <summary>
    /// Predefined field roles.
    /// </summary>
    public enum FieldRole
    {
        None = 0,
        HistoricKey = 1,
        First = 2,
        Last = 3,
        Max = 4,
        Min = 5,
        Volume = 6,
        OpenInterest = 7,
        MidPoint = 8,
        Weight = 9,
        Timeframe = 10,
        // Names callers give to the members above, and members of their own.
        FirstPrice = First,
        Open = First,
        LastPrice = Last,
        Close = Last,
        DailyMinPrice = Min,
        Low = Min,
        DailyMaxPrice = Max,
        High = Max,
        NewOpenInterest = OpenInterest,
        NewVolume = Volume,
        CurrentMidPrice = MidPoint,
        Key = HistoricKey,
        PrimaryKey = HistoricKey,
        NotSpecified = None,
        Unspecified = None,
        WeightField = Weight,
        Mid = MidPoint,
        AskPrice = 11,
        BidPrice = 12,
        DailyRepeatId = 13,
        DescribingPrimary = 14,
        Mark = 15,
        TradeCountWeight = 16,
        UsedForPricing = 17,
        Value = 18,
        SeasonalityArea = 19,
        Ask = AskPrice,
        Bid = BidPrice
    }
}
