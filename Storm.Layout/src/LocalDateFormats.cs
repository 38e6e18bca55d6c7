/*
 * Names the date and time format identifiers used for layout cells and maps curve date format
 * types onto them.
 */
namespace Storm.Layout
{
    public static class LocalDateFormats
    {
        public const string ShortDate = "short date";
        public const string LongDate = "long date";
        public const string YearMonth = "year/month";
        public const string MonthDay = "month/day";
        public const string ShortTime = "short time";
        public const string LongTime = "long time";
        public const string LongDateTime = "long datetime";
        public const string ShortDateTime = "short datetime";
        public const string Custom = "custom";
        
        /// <summary>
        /// Only five format types are mapped. Any other value yields null, so callers must handle a
        /// missing id.
        /// </summary>
        public static string GetFormatIdFor(CurveDateFormatType dateFormatType) {
            switch (dateFormatType) {
                case CurveDateFormatType.Short: return LocalDateFormats.ShortDate;
                case CurveDateFormatType.Long: return LocalDateFormats.LongDate;
                case CurveDateFormatType.YearMonth: return LocalDateFormats.YearMonth;
                case CurveDateFormatType.MonthDay: return LocalDateFormats.MonthDay;
                case CurveDateFormatType.Custom: return LocalDateFormats.Custom;
                default: return null;
            }
        }
    }
}
