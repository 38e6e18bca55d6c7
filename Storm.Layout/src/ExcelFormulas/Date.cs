using System;

namespace Storm.Layout.ExcelFormulas
{
    /// <summary>
    /// The spreadsheet DATE(y, m, d) formula of a date.
    /// </summary>
    public sealed class Date : ExcelDateFormula
    {
        public Date(DateTime date) : base(date)
        {
        }
    }
}
