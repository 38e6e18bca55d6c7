using System.Linq;

namespace Storm.Ui
{
    /// <summary>
    /// Excel's international date and time settings (<see cref="ExcelDateFormatting.GetDateFormatInfo"/>), and the
    /// short date format they make.
    /// </summary>
    public sealed class DateFormatInfo
    {
        public string YearCode { get; set; }
        public string MonthCode { get; set; }
        public string DayCode { get; set; }
        public string DateSeparator { get; set; }
        public bool YearIn4Digits { get; set; }
        public bool MonthLeadingZero { get; set; }
        public bool DayLeadingZero { get; set; }
        public DateOrder DateOrder { get; set; }
        public bool Using24HourClock { get; set; }
        public string HourCode { get; set; }
        public string MinuteCode { get; set; }
        public string SecondCode { get; set; }
        public bool TimeLeadingZero { get; set; }
        public string TimeSeparator { get; set; }

        /// <summary>
        /// The date format in Excel's local codes: day-month-year with leading zeros and "/" is "dd/mm/yyyy".
        /// </summary>
        public string ShortDateFormat
        {
            get
            {
                var year = Repeat(YearCode, YearIn4Digits ? 4 : 2);
                var month = Repeat(MonthCode, MonthLeadingZero ? 2 : 1);
                var day = Repeat(DayCode, DayLeadingZero ? 2 : 1);
                var parts = DateOrder == DateOrder.DayMonthYear ? new[] { day, month, year }
                    : DateOrder == DateOrder.YearMonthDay ? new[] { year, month, day }
                    : new[] { month, day, year };
                return string.Join(DateSeparator, parts);
            }
        }

        private static string Repeat(string code, int count) => string.Concat(Enumerable.Repeat(code, count));
    }
}
