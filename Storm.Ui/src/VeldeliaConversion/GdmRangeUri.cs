/*
 * Parses a range URI into a time-series description and reads display options from an optional
 * cell formula. Construction first classifies the URI with GetKind and stores that kind. It then
 * hands the URI to the base class, after which the override pulls frequency, scale, From/To, time
 * zone and fill mode out of its fragments and parameters. A custom From or To date that does not
 * parse is reported to the caller's issue list and ends construction with GdmRangeUriException.
 * The formula is parsed last, either into the key/value table behind DecimalPrecision,
 * ReplaceMissingValue, Skip and Reverse, or into cell references for From and To.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Storm.Ui.VeldeliaConversion;
using Storm.Ui.Properties;

// ReSharper disable once CheckNamespace
namespace Storm.Ui.VeldeliaConversion
{
    public class GdmRangeUri : VeldeliaUriBase
    {
        /// <summary>
        /// Caller-owned list of conversion messages; it may be null, in which case date errors are
        /// not recorded but the exception is still thrown.
        /// </summary>
        private readonly List<string> _issues;

        private RangeKind _kind;
        /// <summary>
        /// Always replaced by SetFormula; it stays empty when there is no formula or no
        /// GdmDataOptions call, so the option properties then fall back to their defaults.
        /// </summary>
        private Dictionary<string, string> _formulaParameters;

        // Upper fragments
        private const int UfFrequency = 0;
        /// <summary>
        /// Positions of the path fragments in a range URI: frequency, scale, from, to. SetFormula
        /// reuses UfFrom and UfTo to read the same positions from a formula split like a URI.
        /// </summary>
        private const int UfScale = 1;
        private const int UfFrom = 2;
        private const int UfTo = 3;

        // Range Parameters
        private const string RangeTimezone = "TZ";

        // Data Options
        public const string DpTimezone = "TimeZone"; // does not use TZ because it's a property of the historic data provider
        private const string DpFill = "Fill";
        private const string DpFillRange = "FillRange";

        private const string MethodDef = "default";

        // Formula Parameters
        public const string RangeMin = "min";
        /// <summary>
        /// GdmRuleConversor treats min, max and an empty To alike, turning them into TODAY().
        /// </summary>
        public const string RangeMax = "max";

        public string Frequency { get; private set; }

        public FrequencyMethod FrequencyMethod { get; private set; }

        public string Scale { get; private set; }

        public ScaleMethod ScaleMethod { get; private set; }

        public string From { get; private set; }

        public string To { get; private set; }

        public DateRangeType FromType { get; private set; }

        public DateRangeType ToType { get; private set; }

        public DateTime? FromDate { get; private set; }

        public DateTime? ToDate { get; private set; }

        public string FromDateCellReference { get; private set; }

        public string ToDateCellReference { get; private set; }

        public string TimeZone { get; private set; }

        public FillMethod FillMethod { get; private set; }

        public string Calendar { get; private set; }

        public int Interval { get; private set; }

        public string DecimalPrecision => _formulaParameters.TryGetValue("precision", out var precision) ? precision : null;
        public string ReplaceMissingValue => _formulaParameters.TryGetValue("replace", out var replace) ? replace : null;

        /// <summary>
        /// A missing skip entry counts as "0"; any other value, not only "1", turns skipping on.
        /// </summary>
        public bool Skip =>
            (_formulaParameters.TryGetValue("skip", out var skip) ? skip : "0") != "0";

        /// <summary>
        /// Unlike Skip, only the exact value "1" enables reversing.
        /// </summary>
        public bool Reverse => _formulaParameters.TryGetValue("reverse", out var reverse) && reverse == "1";
        
        /// <summary>
        /// No issue list is passed, so a bad custom date only throws.
        /// </summary>
        public GdmRangeUri(string uri) : this(uri, null, null, null)
        {
            // When there's no formula
        }

        public GdmRangeUri(string uri, string formula, ICachedSheet cachedSheet, List<string> issues) : base("range", UfFrequency,
            MethodDef, MethodDef, null, null)
        {
            // _issues must be assigned before SetUri, because parsing a custom date reports into
            // it; SetFormula must run afterwards, since it creates _formulaParameters.
            _issues = issues;
            SetUri(uri, GetKind(uri));
            SetFormula(formula, cachedSheet);
        }

        private RangeKind Kind => _kind;

        /// <summary>
        /// Classifies by fragment count. Null or empty gives Series, and a URI that is not a range
        /// URI gives Invalid. A range with no fragments is Series. With one fragment, the result is
        /// Vector when that fragment is numeric. With two or more fragments, Vector needs both of
        /// the first two to be numeric; otherwise the result is Series.
        /// </summary>
        private static RangeKind GetKind(string uri)
        {
            if (!IsRangeUri(uri)) // outside of a range
            {
                return string.IsNullOrEmpty(uri) ? RangeKind.Series : RangeKind.Invalid;
            }

            var fragments = GetFragments(uri);
            if (fragments.Length == 0) // empty range
            {
                return RangeKind.Series;
            }

            if (fragments.Length == 1) // inside a range; one fragment means series
            {
                return Information.IsNumeric(fragments[0]) ? RangeKind.Vector : RangeKind.Series;
            }

            if (fragments.Length > 1) // inside a range; two fragments
            {
                // if both are numbers, it is a live vector grid
                return Information.IsNumeric(fragments[0]) && Information.IsNumeric(fragments[1]) ? RangeKind.Vector : RangeKind.Series;
            }

            return string.IsNullOrEmpty(uri) ? RangeKind.Series : RangeKind.Invalid;
        }

        private static bool IsRangeUri(string uri) => IsUri(uri, "range");

        /// <summary>
        /// Fills open ends from the data's own dates, so dates must be non-empty whenever either
        /// end is open (Min and Max throw on an empty sequence). To is filled only when From is not
        /// relative and the latest date lies more than a year before today or after today; a latest
        /// date inside the past year leaves ToDate null.
        /// </summary>
        public void CompleteOpenDates(IReadOnlyList<DateTime> dates)
        {
            if (FromType == DateRangeType.Open)
            {
                FromDate = dates.Min();
            }

            if (ToType == DateRangeType.Open && FromType != DateRangeType.Relative)
            {
                var maxDate = dates.Max();
                if (maxDate < DateTime.Today.AddYears(-1) || maxDate > DateTime.Today)
                {
                    ToDate = maxDate;
                }
            }
        }

        protected override void SetUri(string uri)
        {
            // Must run first so that GetFragment and GetParameter read the new URI.
            base.SetUri(uri);
            switch (Kind)
            {
                case RangeKind.Series: // time series
                    InitFrequency();
                    Scale = GetFragment(UfScale);
                    ScaleMethod = SeriesIndexer.GetScale(Scale);
                    // May throw on a bad custom date, leaving TimeZone and FillMethod unset.
                    InitDates();
                    TimeZone = GetParameter(RangeTimezone);
                    InitFillMethod();
                    break;
                case RangeKind.Vector: // live or recorded
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// From is validated before To, so a bad From throws before To is examined and only one
        /// issue is added. Text is trimmed before it is parsed as a date.
        /// </summary>
        private void InitDates()
        {
            From = GetFragment(UfFrom);
            To = GetFragment(UfTo);
            FromType = SeriesIndexer.GetDateRangeType(From);
            ToType = SeriesIndexer.GetDateRangeType(To);

            if (FromType == DateRangeType.Custom)
            {
                if (SeriesIndexer.TryParseToDate(From.Trim(), out var dateResult))
                {
                    FromDate = dateResult;
                }
                else
                {
                    _issues?.Add(string.Format(Resources.VeldeliaConversion_Issues_GdmRangeFromSection, Uri));
                    throw new GdmRangeUriException();
                }
            }

            if (ToType != DateRangeType.Custom)
            {
                return;
            }

            if (SeriesIndexer.TryParseToDate(To.Trim(), out var dateTo))
            {
                ToDate = dateTo;
            }
            else
            {
                _issues?.Add(string.Format(Resources.VeldeliaConversion_Issues_GdmRangeToSection, Uri));
                throw new GdmRangeUriException();
            }
        }

        private void InitFrequency()
        {
            var frequency = SeriesIndexer.GetGdmFrequency(GetFragment(UfFrequency));
            Interval = frequency.Interval;
            FrequencyMethod = frequency.FrequencyMethod;
            Calendar = frequency.Calendar;
        }

        /// <summary>
        /// With FillRange absent or "true" in any letter case, the Fill parameter picks the method;
        /// any other FillRange value, such as "false", forces FillMethod.None.
        /// </summary>
        private void InitFillMethod()
        {
            var fillRange = GetParameter(DpFillRange);
            if (fillRange == null || fillRange.ToUpper() == "TRUE")
            {
                var fill = GetParameter(DpFill);
                FillMethod = Enum<FillMethod>.FromValue(fill);
            }
            else
            {
                FillMethod = FillMethod.None;
            }
        }

        private void SetUri(string uri, RangeKind kind)
        {
            // Set before SetUri, because the override switches on Kind.
            _kind = kind;
            SetUri(uri);
        }

        // Formula Parameters
        public RangeMethod RangeMethod
        {
            get
            {
                // Invalid ranges report OpenEnded.
                switch (_kind)
                {
                    case RangeKind.Series:
                        return SeriesIndexer.GetRange(From, To);
                    case RangeKind.Vector:
                        throw new NotImplementedException();
                    default:
                        return RangeMethod.OpenEnded;
                }
            }
        }

        private void SetFormula(string formula, ICachedSheet cachedSheet)
        {
            _formulaParameters = new Dictionary<string, string>();
            if (formula == null)
            {
                return;
            }

            // Removes Excel string joins, so "abc"&"def" becomes "abcdef" and the URI can be read
            // as one piece.
            formula = formula.Replace("\"&\"", ""); // excel cells may have formulas that break the needed uri

            // Matches GdmDataOptions("…","…") with a bare comma between the quoted arguments and
            // captures the second argument as the option list.
            var guidRegex = new Regex("GdmDataOptions\\(\\\"([^\\\"]*)\\\",\"(?<parameters>[^\\\"]*)\\\"\\)");
            var match = guidRegex.Match(formula);
            if (!match.Success)
            {
                // With no options call, the formula is split like a URI and only its From and To
                // fragments are used, resolved through the sheet into cell references; a formula
                // with too few fragments leaves them null.
                var uFormula = GetFragments(formula);
                if (uFormula.Length <= UfFrom)
                {
                    return;
                }

                var from = uFormula[UfFrom];
                FromDateCellReference = AuxTools.GetDateCellReferenced(from, cachedSheet);

                if (uFormula.Length <= UfTo)
                {
                    return;
                }

                var to = uFormula[UfTo];
                ToDateCellReference = AuxTools.GetDateCellReferenced(to, cachedSheet);

                return;
            }

            var parameters = match.Groups["parameters"].Value
                .Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries); // "replace~#N/A;reverse~1;skip~1"
            foreach (var parameter in parameters)
            {
                // A later duplicate key overwrites an earlier one. Pieces without '~' are skipped,
                // and text after a second '~' is ignored, so "a~b~c" stores a→b.
                var rParameter = parameter.Split(new[] {'~'});
                if (rParameter.Length < 2)
                {
                    continue;
                }

                _formulaParameters[rParameter[0]] = rParameter[1]; // {replace, #N/A} and so on
            }
        }

        public override string ToString() => Uri;
    }
}
