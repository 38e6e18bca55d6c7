using System;
using System.Globalization;
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    public static class RangeDateExtensions
    {
        /// <summary>
        /// The date in the cell that <paramref name="cellReference"/> names (as the active sheet reads it); Success is false
        /// when the reference or its value can't be read as a date, and an empty cell gives no date.
        /// </summary>
        public static (DateTime? Date, bool Success) GetDateFromRange(this string cellReference)
        {
            try
            {
                var value = ExcelUtilities.Evaluate(cellReference, (Worksheet)StormUi.Instance.Application.ActiveSheet);
                if (value is Range cell)
                    value = cell.Value2;

                switch (value)
                {
                    case null:
                        return (null, true);
                    case double number:
                        return (DateTime.FromOADate(number), true);
                    case DateTime date:
                        return (date, true);
                    case string text when DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed):
                        return (parsed, true);
                    default:
                        return (null, false);
                }
            }
            catch (Exception)
            {
                return (null, false);
            }
        }
    }
}
