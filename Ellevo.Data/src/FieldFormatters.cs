/*
 * Turns a field's value, read from a FieldValueReader, into display text, choosing the routine by
 * the field's runtime generic type. Format asks GetFormatter for a delegate and passes it every
 * formatting option. Each routine casts the field back to its own Field<T>, reads the typed value
 * and uses only the options that fit that type. Double and fixed-point values go through price
 * formatting, integral values through quantity formatting, and other types through ToString. A
 * missing value yields null.
 */
using System;
using System.Globalization;

namespace Ellevo.Data
{
	public static class FieldFormatters
    {
        /// <summary>
        /// Dispatch happens on every call, so options a type does not use are accepted but have no
        /// effect on the text; for example, quantityFormatType changes nothing for a double field.
        /// </summary>
        public static string Format(
            this FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType = QuantityFormatType.None,
            IPriceFormattable? priceFormat = null,
            PriceFormatType formatType = PriceFormatType.Default,
            string? effectiveOverride = null,
            bool separateThousands = false,
            CultureInfo? cultureInfo = null) => GetFormatter(field)(
            reader,
            field,
            quantityFormatType,
            priceFormat,
            formatType,
            effectiveOverride,
            separateThousands,
            cultureInfo);

        /// <summary>
        /// Each case names a different closed Field&lt;T&gt;, so order matters only against the
        /// catch-all. A Field&lt;decimal?&gt;, for instance, falls through to the default
        /// formatter, and a null field throws NullReferenceException here rather than inside a
        /// formatter.
        /// </summary>
        public static FieldFormatterDelegate GetFormatter(this Field field) =>
	        field switch
	        {
		        Field<double?> => __doubleFormatterDelegate,
		        Field<QuadeRex.FixedPoint?> => __fixedPointFormatterDelegate,
		        Field<short?> => __shortFormatterDelegate,
		        Field<int?> => __intFormatterDelegate,
		        Field<uint?> => __uintFormatterDelegate,
		        Field<long?> => __longFormatterDelegate,
		        Field<string?> => __stringFormatterDelegate,
		        Field<bool?> => __boolFormatterDelegate,
		        Field<DateTime?> => __dateTimeFormatterDelegate,
		        Field<QuadeRex.Date?> => __dateFormatterDelegate,
		        Field<QuadeRex.TimeOfDay?> => __timeOfDayFormatterDelegate,
		        Field<QuadeRex.AnnualDate?> => __annualDateFormatterDelegate,
		        null => throw new NullReferenceException(),
		        _ => __defaultFormatterDelegate
	        };


        /// <summary>
        /// Each delegate is built once in a static field, so GetFormatter returns the same instance
        /// on every call instead of creating a new delegate from the method group.
        /// </summary>
        private static readonly FieldFormatterDelegate __defaultFormatterDelegate = DefaultFormatter;

        /// <summary>
        /// The fallback reads through GetSlow, which takes the untyped Field, and uses the value's
        /// parameterless ToString, so cultureInfo and all the other options are ignored.
        /// </summary>
        private static string? DefaultFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo) =>
	        (reader.GetSlow(field))?.ToString();

        private static readonly FieldFormatterDelegate __fixedPointFormatterDelegate = FixedPointFormatter;

        private static string? FixedPointFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo)
        {
            // The cast holds only because GetFormatter picked this delegate for a
            // Field<FixedPoint?>; invoking it directly with any other field throws
            // InvalidCastException.
            var value = reader.Get((Field<QuadeRex.FixedPoint?>)field);
            // A present value is explicitly converted to double and priced with the given
            // IPriceFormattable, or with PriceFormatUtils.DefaultFormatting when none is given,
            // honouring formatType, effectiveOverride and separateThousands; the other branch runs
            // only for null and returns null.
            return value is { } vv
	            ? (priceFormat ?? PriceFormatUtils.DefaultFormatting).FormatEx(
		            (double) vv, formatType, effectiveOverride, separateThousands)
	            : value?.ToString((cultureInfo ?? CultureInfo.CurrentCulture)) ?? null;
        }

        private static readonly FieldFormatterDelegate __doubleFormatterDelegate = DoubleFormatter;
        private static string? DoubleFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo)
        {
	        var value = reader.Get((Field<double?>)field);
	        // This follows the same price path as the fixed-point routine but passes the double
	        // straight to FormatEx; a null value gives null.
	        return value is { } vv
		        ? (priceFormat ?? PriceFormatUtils.DefaultFormatting).FormatEx(
			        vv, formatType, effectiveOverride, separateThousands)
		        : value?.ToString((cultureInfo ?? CultureInfo.CurrentCulture)) ?? null;
        }

        private static readonly FieldFormatterDelegate __shortFormatterDelegate = ShortFormatter;
        private static string? ShortFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo)
        {
	        var value = reader.Get((Field<short?>)field);
	        // The integral routines share this shape: the value is written with the ToString
	        // overload that takes a QuantityFormatType plus cultureInfo, which falls back to
	        // CultureInfo.CurrentCulture. Price options are ignored.
	        return value is { } vv
		        ? vv.ToString(quantityFormatType, (cultureInfo ?? CultureInfo.CurrentCulture))
		        : null;
        }

        private static readonly FieldFormatterDelegate __intFormatterDelegate = IntFormatter;
        private static string? IntFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo)
        {
	        var value = reader.Get((Field<int?>)field);
	        // This matches the short routine except for the cast, so the same quantity format and
	        // culture apply to an int.
	        return value is { } vv
		        ? vv.ToString(quantityFormatType, (cultureInfo ?? CultureInfo.CurrentCulture))
		        : null;
        }

        private static readonly FieldFormatterDelegate __uintFormatterDelegate = UIntFormatter;
        private static string? UIntFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo)
        {
	        // uint needs its own case because a Field<uint?> is a different closed type and does
	        // not match the Field<int?> pattern.
	        var value = reader.Get((Field<uint?>)field);
	        return value is { } vv
		        ? vv.ToString(quantityFormatType, (cultureInfo ?? CultureInfo.CurrentCulture))
		        : null;
        }

        private static readonly FieldFormatterDelegate __longFormatterDelegate = LongFormatter;
        private static string? LongFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo)
        {
	        var value = reader.Get((Field<long?>)field);
	        // long follows the same quantity path; the four integral routines differ only in the
	        // type they cast to.
	        return value is { } vv
		        ? vv.ToString(quantityFormatType, (cultureInfo ?? CultureInfo.CurrentCulture))
		        : null;
        }

        private static readonly FieldFormatterDelegate __boolFormatterDelegate = BoolFormatter;
        private static string? BoolFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo)
        {
	        var value = reader.Get((Field<bool?>)field);
	        // Booleans take only the culture; the quantity and price options have no effect.
	        return value is { } vv
		        ? vv.ToString((cultureInfo ?? CultureInfo.CurrentCulture))
		        : null;
        }

        private static readonly FieldFormatterDelegate __stringFormatterDelegate = StringFormatter;
        /// <summary>
        /// Strings are returned exactly as stored, with no culture or format applied, so null stays
        /// null.
        /// </summary>
        private static string? StringFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo) => reader.Get((Field<string?>)field);

        private static readonly FieldFormatterDelegate __dateTimeFormatterDelegate = DateTimeFormatter;
        private static string? DateTimeFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo)
        {
            var value = reader.Get((Field<DateTime?>)field);
            // DateTime uses its culture-specific default pattern; effectiveOverride is not
            // applied, so a custom date format cannot be passed through Format.
            return value is { } vv
	            ? vv.ToString((cultureInfo ?? CultureInfo.CurrentCulture))
	            : null;
        }

        private static readonly FieldFormatterDelegate __dateFormatterDelegate = DateFormatter;
        private static string? DateFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo)
        {
	        var value = reader.Get((Field<QuadeRex.Date?>)field);
	        // The library Date type is formatted by its own ToString that takes a culture, with
	        // CurrentCulture used when none is given.
	        return value is { } vv
		        ? vv.ToString((cultureInfo ?? CultureInfo.CurrentCulture))
		        : null;
        }

        private static readonly FieldFormatterDelegate __timeOfDayFormatterDelegate = TimeOfDayFormatter;
        private static string? TimeOfDayFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo)
        {
	        var value = reader.Get((Field<QuadeRex.TimeOfDay?>)field);
	        // TimeOfDay follows the same culture-only path as Date.
	        return value is { } vv
		        ? vv.ToString((cultureInfo ?? CultureInfo.CurrentCulture))
		        : null;
        }

        private static readonly FieldFormatterDelegate __annualDateFormatterDelegate = AnnualDateFormatter;

        private static string? AnnualDateFormatter(
            FieldValueReader reader,
            Field field,
            QuantityFormatType quantityFormatType,
            IPriceFormattable? priceFormat,
            PriceFormatType formatType,
            string? effectiveOverride,
            bool separateThousands,
            CultureInfo? cultureInfo)
        {
            var value = reader.Get((Field<QuadeRex.AnnualDate?>)field);
            // AnnualDate is handled like the other date types: culture only, and null when the
            // value is missing.
            return value is { } vv
	            ? vv.ToString((cultureInfo ?? CultureInfo.CurrentCulture))
	            : null;
        }
	}
}
