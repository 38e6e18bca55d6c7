/*
 * Converts a range's From and To rules into Excel date formulas. Each side first uses a concrete
 * date already known on the range, or TODAY() for an open To; otherwise its rule is tokenized by a
 * regular expression. Each token becomes one formula step, and each step reads the previous one
 * through its name Date00, Date01 and so on. The steps are joined into a single LET expression.
 * Hour, minute and second tokens leave the date unchanged but raise a shared flag, which adds one
 * issue once both sides convert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuadeRex.Collections;
using Storm.Ui.Properties;

namespace Storm.Ui.VeldeliaConversion
{
    public static class GdmRuleConversor
    {
        /// <summary>
        /// Alternatives are tried left to right at each position, so the prefix letters win first
        /// and a bare number only matches as interval. "T-1M" splits into "T" and "-1M", and "Q"
        /// alone is a token of its own.
        /// </summary>
        private const string RegexRelative =
            @"(?<prefix>T|t|S|L)|" + // Reference options (Today, Start, Last, ...)
            @"(?<year>[+-]?[1-9][0-9][0-9][0-9]Y|[+-]?[1-9][0-9][0-9]Y|[+-]?[1-9][0-9]Y|[+-]?[1-9]Y|Y[1-9][0-9][0-9][0-9]|Y[1-9][0-9][0-9]|Y[1-9][0-9]|Y[1-9])|" + // +/-1Y, +/-2Y, +/-3Y, +/-4Y, Y1, Y2, Y3, Y4
            @"(?<quarter>[+-]?[1-9]+[0-9]*Q|Q[0-4]|Q)|" + // +/-1Q, +/-2Q, Q1, Q2, Q3, Q4
            @"(?<month>[+-]?[1-9]+[0-9]*M|M1[012]|M[1-9])|" + // +/-M1, +/-M2, +/-M3, M4, M5, ..., M12
            @"(?<week>[+-]?[1-9]+[0-9]*W|W5[0-3]|W[1-4][0-9]|W[1-9])|" + // +/-W1, +/-W2, +/-W3, W4, ..., W53
            @"(?<day>[+-]?[1-9]+[0-9]*D|D3[0-1]|D[1-2][0-9]|D[1-9])|" + // +/-D1, +/-D2, +/-D3, D4, ..., D31
            @"(?<weekday>d[0-6])|" + // d0, d1, d2, d3, d4, d5, d6
            @"(?<hour>[+-]?[1-9]+[0-9]*h|h2[0-3]|h1[0-9]|h[0-9])|" +  // +/-h1, +/-h2, +/-h3, h4, ..., h23
            @"(?<minute>[+-]?[1-9]+[0-9]*m|m[1-5][0-9]|m[0-9])|" +  // +/-m1, +/-m2, +/-m3, m4, ..., m59
            @"(?<second>[+-]?[1-9]+[0-9]*s|s[1-5][0-9]|s[0-9])|" + // +/-s1, +/-s2, +/-s3, s4, ..., s59
            @"(?<interval>[+-]?[1-9]+[0-9]*)";  // any number that was not preceded by any prefix

        public const string RefFromCell = "#&FROM&#";
        
        private const string YearFunction = "YEAR";
        private const string MonthFunction = "MONTH";
        private const string DayFunction = "DAY";
        private const string DateFunction = "DATE";
        private const string TodayFunction = "TODAY";
        private const string WorkdayFunction = "WORKDAY";

        private static readonly Regex RuleParser = new Regex(RegexRelative);

        /// <summary>
        /// From is parsed before To. A failed From leaves excelToFormula null and stops the
        /// conversion. timeOfDay is shared by both sides, and issues must be non-null whenever it
        /// ends up set.
        /// </summary>
        internal static bool TryParse(GdmRangeUri range, GdmFrequency frequency, List<string> issues,
            out string excelFromFormula, out string excelToFormula)
        {
            var timeOfDay = false;

            if (!TryParse(range.From, range, frequency, out excelFromFormula, ref timeOfDay))
            {
                excelToFormula = null;
                return false;
            }

            var result = TryParse(range.To, range, frequency, out excelToFormula, ref timeOfDay, true);

            if (result && timeOfDay)
            {
                issues.Add(Resources.VeldeliaConversion_Issues_GdmDateRulesWithTimeOfDay);
            }
            return result;
        }

        internal static bool TryParse(string expression, GdmRangeUri range, GdmFrequency frequency, out string excelFormula,
            ref bool timeOfDay, bool isTo = false)
        {
            // Returns the excel date formula, when not detecting a formula, returns the original string.
            // Reports missing mapping with missingMapping, if not success returns false.
            excelFormula = null;
            if (!isTo)
            {
                // If from is null, when parsing custom dates, it was added to range.Issues
                if (string.IsNullOrEmpty(expression))
                {
                    return false;
                }

                // FromDate may already be filled by CompleteOpenDates for an open From, in which
                // case no rule is parsed.
                if (range.FromDate != null)
                {
                    excelFormula = GetExcelFormula(range.FromDate.Value);
                }
            }
            else
            {
                if (range.ToDate != null)
                {
                    excelFormula = GetExcelFormula(range.ToDate.Value);
                }
                // "Today" when parsing relative dates; "Now" when parsing parameters
                else if (expression == GdmRangeUri.RangeMax || expression == GdmRangeUri.RangeMin ||
                         string.IsNullOrEmpty(expression))
                {
                    excelFormula = "=" + TodayFunction + "()";
                }
            }

            // A direct date or TODAY() short-circuits rule parsing.
            return excelFormula != null || TryParseRule(expression, range, frequency, out excelFormula, isTo, ref timeOfDay);
        }

        private static bool TryParseRule(string expression, GdmRangeUri range, GdmFrequency frequency, out string excelFormula, 
            bool isTo, ref bool timeOfDay)
        {
            var excelFormulas = new List<ExcelFormula>();
            var match = RuleParser.Match(expression);
            // Once an absolute or signed unit token is seen, later bare numbers match neither
            // branch below and are dropped, so in "T-1M2" the "2" adds nothing.
            var canAddIntervals = false; // This is necessary to avoid adding intervals after weeks, days, etc.
            while (match.Success)
            {
                switch (match.Value)
                {
                    case "T":
                    case "t":
                        AddReferenceTFormula(range, excelFormulas);
                        break;
                    case "S":
                        if (!isTo)
                        {
                            // S is not supposed to be in From section of relative rule, because S stands for the 
                            // start of the series, which won't be available when converting From.
                            // Needed for VeldeliaConversion issues.
                            throw new InvalidOperationException("A time-based rule with S can only be in the second part of the range (To)");
                        }

                        AddReferenceSFormula(range, excelFormulas);
                        break;
                    case "Q": // Quarters which have a different relationship with months.
                        var dateFormula = new DateExcelFormula(excelFormulas.Count);
                        dateFormula.SetQuarter(0);
                        excelFormulas.Add(dateFormula);
                        break;
                    case "L": // chained rules
                        throw new NotImplementedException();
                    default:
                        // A bare number such as "-5" becomes one frequency step.
                        if (!canAddIntervals && Information.IsNumeric(match.Value))
                        {
                            AddIntervalFormula(frequency, match, excelFormulas, ref timeOfDay);
                        }
                        else
                        {
                            // Letter-then-digits tokens such as "M3" set a part, while
                            // digits-then-letter tokens such as "-1M" add to one.
                            if (char.IsLetter(match.Value, 0) && Information.IsNumeric(match.Value.Substring(1)))
                            {
                                canAddIntervals = true;
                                AddAbsoluteFormula(match, excelFormulas, ref timeOfDay);
                            }
                            else if (char.IsLetter(match.Value, match.Value.Length - 1) &&
                                     Information.IsNumeric(match.Value.Substring(0, match.Value.Length - 1)))
                            {
                                canAddIntervals = true;
                                AddAdditionFormula(match, excelFormulas, ref timeOfDay);
                            }
                        }
                        break;
                }

                match = match.NextMatch();
            }

            // Input with no recognised tokens, such as "abc", yields no steps and fails.
            if (excelFormulas.Count == 0)
            {
                excelFormula = null;
                return false;
            }

            // Every step except the last becomes a "DateNN,formula," binding, and the last step is
            // the LET result. For "T-1M" with no T parameter, the result is =LET(Date00,TODAY(),
            // followed by DATE(YEAR(Date00),MONTH(Date00)-1,day)). Here day is the clamped day
            // from AddMonths.
            var excelFormulasWithReferences = excelFormulas.SkipLast(1)
                .Select(f => f.Reference + "," + f.Formula + ",").ToList();

            excelFormula = excelFormulasWithReferences.Count == 0
                ? "=" + excelFormulas.Last().Formula
                : "=LET(" + string.Join("\n", excelFormulasWithReferences) + '\n' + excelFormulas.Last().Formula + ")";

            return true;
        }

        private static string GetExcelFormula(DateTime date)
        {
            // Uses only the date part; the time of day is dropped.
            return $"={DateFunction}({date.Year},{date.Month},{date.Day})";
        }

        private static void AddAdditionFormula(Match exp, List<ExcelFormula> excelFormulas, ref bool timeOfDay)
        {
            var letter = exp.Value.Substring(exp.Value.Length - 1);
            // Everything before the unit letter is the signed count; "-1M" gives -1.
            var val = ParseInterval(exp.Value.Substring(0, exp.Value.Length - 1));

            var index = excelFormulas.Count;
            var dateFormula = new DateExcelFormula(index);

            switch (letter)
            {
                case "Y":
                    dateFormula.AddYears(val);
                    break;
                case "Q":
                    dateFormula.AddQuarters(val);
                    break;
                case "M":
                    dateFormula.AddMonths(val);
                    break;
                case "W":
                    dateFormula.AddWeeks(val);
                    break;
                case "D":
                    dateFormula.AddDays(val);
                    break;
                case "h":
                case "m":
                case "s":
                    // The step is still added with no changes, so it copies the previous date
                    // unchanged.
                    timeOfDay = true;
                    break;
                default:
                    throw new NotImplementedException($"Rule Conversor Addition Formula: {exp}");
            }

            excelFormulas.Add(dateFormula);
        }

        private static void AddAbsoluteFormula(Match exp, List<ExcelFormula> excelFormulas, ref bool timeOfDay)
        {
            var letter = exp.Value.Substring(0, 1);
            // Tokens here carry no sign, and Abs keeps the value positive.
            var val = Math.Abs(ParseInterval(exp.Value.Substring(1)));

            var index = excelFormulas.Count;
            var dateFormula = new DateExcelFormula(index);

            switch (letter)
            {
                case "Y":
                    dateFormula.SetYear(val);
                    break;
                case "Q":
                    dateFormula.SetQuarter(val);
                    break;
                case "M":
                    dateFormula.SetMonth(val);
                    break;
                case "W":
                    dateFormula.SetWeek(val);
                    break;
                case "D":
                    // in order to avoid bug in EOMONTH when setting days after DateFormula has already calculated a month
                    if (excelFormulas.Count > 0)
                        if (excelFormulas.Last() is DateExcelFormula prevDateFormula)
                            prevDateFormula.SetDay("1");; 
                    
                    dateFormula.SetDay(val); 
                    break;
                case "d":
                    dateFormula.SetWeekday(val); 
                    break;
                case "h":
                case "m":
                case "s":
                    timeOfDay = true;
                    break;
                default:
                    throw new NotImplementedException($"Rule Conversor Absolute Formula: {exp}");
            }

            excelFormulas.Add(dateFormula);
        }

        private static void AddIntervalFormula(GdmFrequency frequency, Match exp, List<ExcelFormula> excelFormulas,
            ref bool timeOfDay)
        {
            // Business frequency counts working days through WORKDAY; every other frequency moves
            // by its own calendar unit. With daily frequency, "T-5" gives
            // DATE(YEAR(Date00),MONTH(Date00),DAY(Date00)-5).
            var val = ParseInterval(exp.Value);
            WorkdayFormula workdayFormula;

            if (frequency.FrequencyMethod == FrequencyMethod.Business)
            {
                workdayFormula = new WorkdayFormula(excelFormulas.Count, val);
                excelFormulas.Add(workdayFormula);
            }
            else
            {
                var index = excelFormulas.Count;
                var dateFormula = new DateExcelFormula(index);

                switch (frequency.FrequencyMethod)
                {
                    case FrequencyMethod.Secondly:
                    case FrequencyMethod.Minutely:
                    case FrequencyMethod.Hourly:
                    case FrequencyMethod.Minutely5:
                    case FrequencyMethod.Minutely10:
                    case FrequencyMethod.Minutely15:
                    case FrequencyMethod.Minutely30:
                        // Intraday frequencies add an unchanged copy of the previous date and only
                        // raise the flag.
                        timeOfDay = true;
                        break;
                    case FrequencyMethod.Daily:
                        dateFormula.AddDays(val);
                        break;
                    case FrequencyMethod.Weekly:
                        dateFormula.AddWeeks(val);
                        break;
                    case FrequencyMethod.Monthly:
                        dateFormula.AddMonths(val);
                        break;
                    case FrequencyMethod.Quarterly:
                        dateFormula.AddQuarters(val);
                        break;
                    case FrequencyMethod.Annually:
                        dateFormula.AddYears(val);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(frequency.FrequencyMethod), frequency.FrequencyMethod, null);
                }

                excelFormulas.Add(dateFormula);
            }
        }

        private static void AddReferenceTFormula(GdmRangeUri range, List<ExcelFormula> excelFormulas)
        {
            // A T parameter that parses to a date after DateTime.MinValue fixes the base date. All
            // three parts are overwritten, so the step needs no predecessor; otherwise the step is
            // TODAY().
            if (range.HasParameter("T") && SeriesIndexer.TryParseToDate(range.GetParameter("T"), out var date) &&
                date > DateTime.MinValue)
            {
                var dateFormula = new DateExcelFormula(0);
                dateFormula.SetYear(date.Year);
                dateFormula.SetMonth(date.Month);
                dateFormula.SetDay(date.Day);
                excelFormulas.Add(dateFormula);
            }
            else
            {
                excelFormulas.Add(new ExcelFormula(0, TodayFunction + "()"));
            }
        }

        private static void AddReferenceSFormula(GdmRangeUri _, List<ExcelFormula> excelFormulas)
        {
            // The RefFromCell marker text is emitted verbatim as step 0.
            excelFormulas.Add(new ExcelFormula(0, RefFromCell));
        }

        private static int ParseInterval(string interval)
        {
            // Non-numeric text gives 0, and out-of-range values are clamped to the int bounds.
            if (!double.TryParse(interval, out var newInt))
            {
                return 0;
            }

            if (newInt > int.MaxValue)
            {
                return int.MaxValue;
            }

            return newInt < int.MinValue ? int.MinValue : Convert.ToInt32(newInt);
        }

        /// <summary>
        /// Holds year, month and day as Excel expression text that DATE() assembles. Each part
        /// starts as YEAR/MONTH/DAY of the previous step, so an untouched step copies the previous
        /// date. Excel's DATE rolls overflowing parts into the next unit.
        /// </summary>
        private class DateExcelFormula : ExcelFormula
        {
            private string Year { get; set; }

            private string Month { get; set; }

            private string Day { get; set; }

            private string NumberDaysMonthReference => $"DAY(EOMONTH({PreviousReference},0))";

            public override string Formula => $"DATE({Year},{Month},{Day})";

            public DateExcelFormula(int index) : base(index)
            {
                Year = YearFunction + "(" + PreviousReference + ")";
                Month = MonthFunction + "(" + PreviousReference + ")";
                Day = DayFunction + "(" + PreviousReference + ")";
            }

            public void AddYears(int value)
            {
                // The "+#;-#;+0" format always writes a sign: 5 gives "+5", -5 gives "-5" and 0
                // gives "+0".
                Year = Year + value.ToString("+#;-#;+0");
            }

            public void AddQuarters(int value)
            {
                // Snaps the month to its quarter start, then shifts by three months per quarter.
                // For previous month 5 and value -1, the IF gives 4 and "-3" gives 1, with the day
                // forced to 1.
                var calcMonth = value * 3;
                SetMonth(String.Format("IF({0} < 4, 1,IF({1} < 7, 4, IF({2} < 10, 7, 10))){3:+#;-#;+0}", Month, Month,
                    Month, calcMonth));
                if (value != 0) // DateExcelFormula() will use quarters only for absolute rules. If left as relative
                    // then the day will follow another year-month before the quarter is applied
                    SetDay(1);
            }

            public void AddMonths(int value)
            {
                Month = Month + value.ToString("+#;-#;+0");
                // When the month changes, the day should reflect the number of days of the next month
                var numDaysMonth = "DAY(EOMONTH(DATE(" + Year + "," + Month + ",1),0))";
                Day = "IF(" + numDaysMonth + "<" + Day + "," + numDaysMonth + "," + Day + ")";
            }

            public void AddWeeks(int value)
            {
                AddDays(value * 7);
            }

            public void AddDays(int value)
            {
                Day = Day + value.ToString("+#;-#;+0");
            }

            public void AddBusinessDays(int value)
            {
                Day = Day + value.ToString("+#;-#;+0");
            }
            
            public void SetYear(int value)
            {
                SetYear(value.ToString());
            }

            public void SetYear(string value)
            {
                Year = value;
            }

            public void SetQuarter(int value)
            {
                if (value == 0)
                {
                    AddQuarters(0);
                }
                else
                {
                    int month = 3 * (value - 1) + 1;
                    SetMonth(month);
                }
            }

            public void SetMonth(int value)
            {
                SetMonth(value.ToString());
            }

            public void SetMonth(string value)
            {
                Month = value;
            }

            public void SetWeek(int value)
            {
                // Shifts by whole weeks from the previous date's WEEKNUM to week value, keeping
                // the weekday.
                Day = Day + string.Format("+ 7*({0} - WEEKNUM({1}))", value, PreviousReference);
            }

            public void SetDay(int value)
            {
                // Days above 28 are clamped to the previous step's month length, except on the
                // first step. So D31 after a step landing in a 30-day month gives 30.
                SetDay(value > 28 && Index > 0
                    ? string.Format("IF({0}<{1},{2},{3})", NumberDaysMonthReference, value, NumberDaysMonthReference,
                        value)
                    : value.ToString());
            }

            public void SetDay(string value)
            {
                Day = value;
            }

            public void SetWeekday(int value)
            {
                // Moves to the chosen weekday of the same week. For d1 and a previous Wednesday
                // (WEEKDAY 4), the day changes by -4+2, landing on Monday.
                Day = Day + string.Format("- WEEKDAY({0}) + {1}", PreviousReference,
                    value + 1); // In excel Sunday = 1, Monday = 2, if Adapt is d2 then WEEKDAY(REF) = 0 and +1 needed
            }
        }

        private class WorkdayFormula : ExcelFormula
        {
            public override string Formula => $"{WorkdayFunction}({PreviousReference},{Interval})";

            protected readonly int Interval;

            public WorkdayFormula(int index, int interval) : base(index)
            {
                Interval = interval;
            }
        }

        private class ExcelFormula
        {
            /// <summary>
            /// Position in the chain; the LET name is derived from it. Step 0 has no predecessor,
            /// so its PreviousReference names no LET variable; the T and S reference steps supply
            /// text that does not use it.
            /// </summary>
            protected readonly int Index;
            internal readonly string Reference;
            protected readonly string PreviousReference;

            public virtual string Formula { get; }

            protected ExcelFormula(int index)
            {
                Index = index;
                // Two-digit names: index 3 gives Date03 and refers back to Date02.
                Reference = $"Date{index:00}";
                PreviousReference = $"Date{index - 1:00}";
            }

            public ExcelFormula(int index, string formula) : this(index)
            {
                Formula = formula;
            }
        }
    }
}
