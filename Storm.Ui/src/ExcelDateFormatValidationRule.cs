/*
 * Checks a curve date format string for a WPF binding by trying to format a date with it; if the
 * formatter throws anything, the input is reported invalid.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Storm.Ui;

internal class ExcelDateFormatValidationRule : ValidationRule
{
    public static ValidationResult Validate(string dateFormat)
    {
        // A null value, or any binding value that is not a string, is checked as the empty format.
        dateFormat ??= String.Empty;

        try
        {
            InsertForwardCurveWindow.FormatDate(dateFormat);

            return ValidationResult.ValidResult;
        }
        catch
        {
            return new ValidationResult(false, "Invalid curve date format.");
        }
    }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        return Validate(value as string);
    }
}
