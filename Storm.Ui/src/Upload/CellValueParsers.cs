/*
 * Converts the value of single Excel cells into upload strings, with GetParserFor choosing a
 * converter by field value type. Each converter first checks IsEmpty: empty numeric and bool cells
 * yield the NaN marker, empty date cells an empty string, and NonEmptiesOnly rejects them.
 * Non-empty values become invariant text, and unusable ones are reported through ThrowBadFormat
 * with the cell's A1 address.
 */
using System;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Diagnostics;
using Ellevo.Data;

namespace Storm.Ui.Upload
{
  public static class CellValueParsers
  {
    #region Static Value parser methods

    /// <summary>
    /// Marker returned for empty cells by the integer, double and bool parsers.
    /// </summary>
    public const string EmptyCellNumber = "NaN";

    public static readonly CellValueParser Int16Parser = Parse<short>;

    public static readonly CellValueParser Int32Parser = Parse<int>;

    public static readonly CellValueParser UInt32Parser = Parse<uint>;

    public static readonly CellValueParser Int64Parser = Parse<long>;

    public static readonly CellValueParser DoubleParser = ParseDouble;

    public static readonly CellValueParser DateParserEmptyAllowed = ParseDate;

    public static readonly CellValueParser BoolParser = ParseBool;

    /// <summary>
    /// A null Value2 gives an empty string; any other value, whitespace included, passes through
    /// ToString unchanged.
    /// </summary>
    public static readonly CellValueParser Default = cell => cell.Value2?.ToString() ?? string.Empty;

    public static readonly CellValueParser NonEmptiesOnly = NonEmpty;

    public static bool IsEmpty(Range cell)
    {
      // A cell counts as empty when it holds nothing or only whitespace text; a numeric zero or a
      // false value is not empty.
      return cell.Value2 == null || (cell.Value2 is string text && string.IsNullOrWhiteSpace(text));
    }

    public static void ThrowIfEmpty(Range cell)
    {
      if (IsEmpty(cell))
      {
        ThrowBadFormat(cell, "missing value");
      }
    }

    public static (CellValueParser, bool) GetParserFor(in FieldSpec field)
    {
      // Decimal maps to the double parser and Forex to the Int64 parser. The second element is
      // true for the bool, date and fallback parsers and false for the numeric ones.
      return field.ValueType switch
      {
        FieldValueType.Bool => (BoolParser, true),
        FieldValueType.Int16 => (Int16Parser, false),
        FieldValueType.Int32 => (Int32Parser, false),
        FieldValueType.UInt32 => (UInt32Parser, false),
        FieldValueType.Int64 => (Int64Parser, false),
        FieldValueType.Decimal => (DoubleParser, false),
        FieldValueType.Double => (DoubleParser, false),
        FieldValueType.Forex => (Int64Parser, false),
        FieldValueType.ShortDateTime => (DateParserEmptyAllowed, true),
        FieldValueType.DateTime => (DateParserEmptyAllowed, true),
        FieldValueType.Date => (DateParserEmptyAllowed, true),
        FieldValueType.DateTimeOffset => (DateParserEmptyAllowed, true),
        _ => (Default, true)
      };
    }

    private static string NonEmpty(Range cell)
    {
      if (IsEmpty(cell))
      {
        ThrowBadFormat(cell, "Missing value");
      }
      return ((object)cell.Value2).ToString();
    }

    private static string ParseBool(Range cell)
    {
      if (IsEmpty(cell))
      {
        return EmptyCellNumber;
      }
      object value = cell.Value2;
      bool boolValue;
      // A cell holding a boolean gives a bool here; any other value is read as text by the
      // invariant bool parser.
      if (value is bool b)
      {
        boolValue = b;
      }
      else
      {
        string text = value.ToString();
        var parsed = ServerSetHelpers.TryParseInvariantBool(text);
        if (!parsed.HasValue)
        {
          ExceptionHelpers.ThrowFormat($"Invalid bool value - {text}");
        }
        boolValue = parsed.Value;
      }
      // Output is always lower-case, however the cell spelled the value.
      return boolValue ? "true" : "false";
    }

    private static string ParseDate(Range cell)
    {
      if (IsEmpty(cell))
      {
        return string.Empty;
      }

      if (TryParseDateTime(cell, out var date))
      {
        // Seconds precision with no fraction or offset, so an OA date whose fractional part is 0.5
        // ends in T12:00:00.
        return date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
      }

      ThrowBadFormat(cell, "Invalid date format.");
      return null;
    }

    public static DateTime ParseDateTime(Range cell)
    {
      object value = cell.Value2;
      // Excel stores dates as OLE Automation doubles, so numeric cells are converted directly.
      if (value is double oaDate)
      {
        return DateTime.FromOADate(oaDate);
      }
      // Text is tried first in the current culture, then in the invariant culture.
      if (!DateTime.TryParse(value.ToString(), out var date) && !DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, default, out date))
      {
        ThrowBadFormat(cell, "Invalid date format.");
      }
      return date;
    }

    public static bool TryParseDateTime(Range cell, out DateTime dt)
    {
      object value = cell.Value2;
      if (value is double oaDate)
      {
        dt = DateTime.FromOADate(oaDate);
        return true;
      }
      string crap = value.ToString();
      bool parsedBool = DateTime.TryParse(crap, out dt);
      // Same order as ParseDateTime, but a failure returns false instead of reporting a bad cell.
      return parsedBool || DateTime.TryParse(crap, CultureInfo.InvariantCulture, default, out dt);
    }

    private static string ParseDouble(Range cell)
    {
      try
      {
        if (IsEmpty(cell))
        {
          return EmptyCellNumber;
        }
        // If Value2 cannot convert to double, the catch reports a bad cell with the exception
        // message appended in parentheses.
        double number = cell.Value2;
        return number.ToString(CultureInfo.InvariantCulture);
      }
      catch (Exception e)
      {
        ThrowBadFormat(cell, "is not a valid decimal number.", e.Message);
        return null;
      }
    }

    private static void ThrowBadFormat(Range cell, string message, string extended = null)
    {
      // The address is relative A1 style, so a message reads like "Bad cell at B3: missing value".
      ExceptionHelpers.ThrowFormat($"Bad cell at {cell.Address[false, false, XlReferenceStyle.xlA1]}: {message}{(extended == null ? string.Empty : $" ({extended})")}");
    }

    private static string Parse<T>(Range cell)
    {
      if (IsEmpty(cell))
      {
        return EmptyCellNumber;
      }
      T value = (T)cell.Value2;
      string result = value.ToString();
      string str = result;
      // Every character must be a digit, except a leading minus followed by more characters: "-12"
      // passes, while "-" and "1.5" do not.
      for (int i = 0; i < str.Length; i++)
      {
        if (!char.IsDigit(str[i]) && !(i == 0 && str[i] == '-' && str.Length > 1))
        {
          ThrowBadFormat(cell, "is not a valid integer.");
        }
      }
      return result;
    }
    #endregion Static Value parser methods
  }
}
