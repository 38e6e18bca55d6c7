/*
 * Turns a raw date entry and its evaluated text into one of four ICurveDate kinds. ParseCurveDate
 * tests the raw text as a cell reference first, then tries the evaluated text as an absolute date,
 * then as a relative period such as -3w, and falls back to the Today singleton. Each kind exposes
 * DateString, DateValue and DisplayString. Today yields empty text, ExactDate and
 * CellReferenceDate write yyyy/MM/dd with the invariant culture, and DateBack rebuilds the -Nx
 * text that the period regex reads back.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Storm.Layout
{
	public class CurveDateParser
	{
        /// <summary>
        /// Unanchored, so it matches anywhere in the text: x-12m gives groups 12 and m. Only the
        /// lowercase unit letters match.
        /// </summary>
        private static readonly Regex _periodRegex = new Regex(@"-(\d+)(d|w|m|y)", RegexOptions.Compiled);
		
        // Regex for matching cell address. Supporting:
        // - Sheet!A1
        // - Sheet!$A$1
        // - A1
        // - $A$1
        // And sheet names, disallowing \/?*[]
        private static readonly Regex  _cellReferenceRegex = new Regex(@"^(([^\\\/\?\*\[\]]+)!)?\$?[A-Z]+\$?[0-9]+$");

        public static ICurveDate ParseCurveDate(string rawDate, string evaluatedDate)
        {
            // Reads dates in the user's current culture.
            return ParseCurveDate(rawDate, evaluatedDate, false);
        }

        /// <summary>
        /// With invariantCulture, a date is read as the server writes it (CellReferenceDate.FormatDate), not in the user's culture.
        /// </summary>
        public static ICurveDate ParseCurveDate(string rawDate, string evaluatedDate, bool invariantCulture)
        {
            var culture = invariantCulture ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
            // A null or empty rawDate skips every check and yields Today, whatever evaluatedDate
            // holds.
            if (!String.IsNullOrEmpty(rawDate))
            {
                // A cell reference keeps its address even when evaluatedDate cannot be parsed; the
                // date is then null.
                if (_cellReferenceRegex.IsMatch(rawDate))
                {
                    DateTime parsed;
                    return DateTime.TryParse(evaluatedDate, culture, DateTimeStyles.None, out parsed) 
                        ? new CellReferenceDate(rawDate, parsed)
                        : new CellReferenceDate(rawDate, null);
                }
                
                DateTime dateTime;
                // The absolute-date parse runs before the period check, so text that parses as a
                // date becomes an ExactDate.
                if (evaluatedDate != null && DateTime.TryParse(evaluatedDate, culture, DateTimeStyles.None, out dateTime))
                    return new ExactDate() {Date = dateTime};
                
                if (evaluatedDate != null && _periodRegex.IsMatch(evaluatedDate))
                {
                    Match match = _periodRegex.Match(evaluatedDate);
                    // int.Parse throws OverflowException when the digit run exceeds the int range,
                    // for example -99999999999d.
                    int num = int.Parse(match.Groups[1].Value);
                    string subPeriod = match.Groups[2].Value;
                    // For -6m this passes 6 and m, giving a DateBack of 6 months.
                    return CreateDateBack(num, subPeriod);
                }
            }
            return Today.Instance;
        }

        private static ICurveDate CreateDateBack(int num, string period)
        {
            switch (period)
            {
                case "d":
                    return new DateBack() {Number = num, DatePeriod = DateBack.Period.Day};
                case "w":
                    return new DateBack() {Number = num, DatePeriod = DateBack.Period.Week};
                case "m":
                    return new DateBack() {Number = num, DatePeriod = DateBack.Period.Month};
                case "y":
                    return new DateBack() {Number = num, DatePeriod = DateBack.Period.Year};
                // Reached only for strings the period regex never captures.
                default:
                    return null;
            }
        }
	}

    /// <summary>
    /// A singleton whose private constructor ensures every fallback shares Instance. Its three
    /// strings are all empty.
    /// </summary>
    public class Today : ICurveDate
    {
        private Today()
        {
        }

        public static Today Instance { get; } = new Today();

        public string DateString
        {
            get { return ""; }
        }

        public WithValue DateValue
        {
            get { return new StringValue(DateString); }
        }

        public string DisplayString
        {
            get { return DateString; }
        }
    }

    public class ExactDate : ICurveDate
    {
        /// <summary>
        /// Without an initializer the date defaults to the local date of construction, at midnight.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.Today;
        
        public string DateString
        {
            get { return Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture); }
        }

        public WithValue DateValue
        {
            get { return new StringValue(DateString); }
        }

        public string DisplayString
        {
            get { return DateString; }
        }
    }

    public class DateBack : ICurveDate
    {
        public enum Period
        {
            Day,
            Week,
            Month,
            Year
        }

        /// <summary>
        /// Together with Number, this decides the -Nx text that DateString produces.
        /// </summary>
        public DateBack.Period DatePeriod { get; set; }

		public DateBack()
		{
		}

        public DateBack(int number, Period period)
        {
            Number = number;
            DatePeriod = period;
        }

        public string DateString
        {
            get
            {
                // Round-trips with the parser's period regex: Number 3 with Week gives -3w, which
                // ParseCurveDate reads back as the same DateBack.
                switch(DatePeriod)
                {
                    case Period.Day:
                        return String.Format("-{0}d", Number);
                    case Period.Week:
                        return String.Format("-{0}w", Number);
                    case Period.Month:
                        return String.Format("-{0}m", Number);
                    case Period.Year:
                        return String.Format("-{0}y", Number);
                    default:
                        // Reached only for Period values outside the four named members.
                        return null;

                }
            }
        }

        public WithValue DateValue
        {
            get { return new StringValue(DateString); }
        }

        public string DisplayString
        {
            get { return DateString; }
        }

        public int Number { get; set; }

    }

	/// <summary>
	/// Holds a cell address and, when it is known, the date that the cell evaluated to.
	/// </summary>
	public class CellReferenceDate : ICurveDate
	{
		public CellReferenceDate(string address, DateTime? date)
		{
		    Address = address;
		    Date = date;
		}

		/// <summary>
		/// A cell whose date is not known yet stands for defaultDate.
		/// </summary>
		public CellReferenceDate(string address, DateTime? date, DateTime? defaultDate)
			: this(address, date ?? defaultDate)
		{
		}

		public string Address { get; }
		public DateTime? Date { get; }

		public string DateString
		{
			// An unknown date gives empty text, like Today.
			get { return Date?.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) ?? ""; }
		}

		public WithValue DateValue
		{
			// Unlike the other kinds, the value carries the address rather than DateString, so a
			// consumer gets the reference itself.
			get { return new PrimitiveValue<string>(Address); }
		}

		public string DisplayString
		{
			get { return Address; }
		}

		/// <summary>
		/// Uses the same pattern as DateString, so both write a date identically.
		/// </summary>
		public static string FormatDate(DateTime date)
		{
			return date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
		}
	}
}
