/*
 * Maps field data types and value types to Excel number-format strings, so cells show numbers and
 * dates in the current culture's layout. Numeric kinds get "0", and decimal kinds get the format
 * named by a SymbolPrecision. Date and time kinds take one of the patterns held by a
 * CultureSpecificPatterns value, whose constructor derives them from a CultureInfo's
 * DateTimeFormat. Every date and time lookup goes through EnsureCultureSpecificPatterns, so the
 * accessor methods and both switches share the same pattern set.
 */
using Ellevo.Data;
using QuadeRex.Reflection;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Storm.Layout;

public static partial class CultureSpecificFormatting
{
    /// <summary>
    /// Value fields use the given precision, or Normal when none is passed; data types not listed
    /// fall back to Excel's General format.
    /// </summary>
    public static string GetFieldFormat(Field field, SymbolPrecision? defaultPrecision = null)
    {
		// HU-13225 When sending number|string format to client side it sometime need to express it in localized format.
		return field.DataType switch
        {
            FieldDataType.Value => GetFormatFromPrecision(defaultPrecision ?? SymbolPrecision.Normal),
            FieldDataType.Numeric => "0",
            FieldDataType.Time => EnsureCultureSpecificPatterns().Time,
            FieldDataType.Date => EnsureCultureSpecificPatterns().Date,
            FieldDataType.DateTime => EnsureCultureSpecificPatterns().DateTime,
            FieldDataType.MonthAndYear => EnsureCultureSpecificPatterns().MonthAndYear,
            FieldDataType.AnnualDate => EnsureCultureSpecificPatterns().AnnualDate,
            _ => ExcelFormatting.GeneralFormatMoniker
        };
	}

    public static string GetFormatFromFieldValueType(FieldValueType type, SymbolPrecision? defaultPrecision = null)
    {
        return type switch
        {
            FieldValueType.IntegerNumber
            or FieldValueType.StandardNumber
            or FieldValueType.IntradayNumber
            or FieldValueType.TickNumber
            or FieldValueType.NumericLabel
                => "0",

            FieldValueType.DecimalNumber
            or FieldValueType.CurvePrice
                => GetFormatFromPrecision(defaultPrecision ?? SymbolPrecision.Normal),

            FieldValueType.DateLabel => EnsureCultureSpecificPatterns().Date,
            FieldValueType.TimeLabel => EnsureCultureSpecificPatterns().Time,
            FieldValueType.DateTimeLabel => EnsureCultureSpecificPatterns().DateTime,
            FieldValueType.MonthAndYearLabel => EnsureCultureSpecificPatterns().MonthAndYear,

            _ => "General" // this is a default number format in excel no localized needed
        };
    }

    public static string GetDateFormatPattern() => EnsureCultureSpecificPatterns().Date;
    public static string GetTimeFormatPattern() => EnsureCultureSpecificPatterns().Time;
    public static string GetDateTimeFormatPattern() => EnsureCultureSpecificPatterns().DateTime;
    public static string GetAnnualDateFormatPattern() => EnsureCultureSpecificPatterns().AnnualDate;
    public static string GetMonthAndYearFormatPattern() => EnsureCultureSpecificPatterns().MonthAndYear;

    /// <summary>
    /// Gets the Excel number format string for the specified symbol precision.
    /// </summary>
    public static string GetFormatFromPrecision(SymbolPrecision precision)
    {
        // The enum value's display name is used directly as the Excel format string.
        return precision.ToDisplayName();
    }

    private readonly struct CultureSpecificPatterns
    {
        public readonly CultureInfo CultureInfo;
        public readonly string Date;
        public readonly string Time;
        public readonly string DateTime;
        public readonly string MonthAndYear;
        public readonly string AnnualDate; // like "October 10"

        public CultureSpecificPatterns(CultureInfo cultureInfo)
        {
            CultureInfo = cultureInfo;

            var dateTimeFormat = CultureInfo.DateTimeFormat;

            // Example: "h:mm tt" becomes "hh:mm tt" and then "hh:mm AM/PM"; lowercasing runs
            // before the AM/PM swap so that marker keeps its capitals. An uppercase 24-hour "HH"
            // is not matched by "h+" and is only lowercased.
            Time = Regex.Replace(dateTimeFormat.ShortTimePattern, "h+", "hh")
                .ToLowerInvariant()
                .Replace("tt", "AM/PM");

            // Example: "M/d/yyyy" becomes "mm/d/yyyy" and then "mm/dd/yyyy", so month and day
            // always use two digits.
            Date = Regex.Replace(dateTimeFormat.ShortDatePattern, "M+", "mm");
            Date = Regex.Replace(Date, "d+", "dd").ToLowerInvariant();

            DateTime = Date + " " + Time;

            // Example: a year-month pattern "MMMM yyyy" becomes "mmm yyyy", and a month-day
            // pattern "MMMM d" likewise becomes "mmm d".
            MonthAndYear = Regex.Replace(dateTimeFormat.YearMonthPattern, "M+", "mmm").ToLowerInvariant();
            AnnualDate = Regex.Replace(dateTimeFormat.MonthDayPattern, "M+", "mmm").ToLowerInvariant();
        }
    }

    private static CultureSpecificPatterns __cachedPatterns;

    static CultureSpecificFormatting() { }
}
