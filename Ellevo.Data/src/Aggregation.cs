/*
 * Describes how a price series is grouped over time (intraday minute compressions, daily, weekly,
 * monthly, quarterly, yearly, seasonal, tick, block and forward curve) and converts those
 * descriptions to and from text. The public factories hand out shared cached instances wherever
 * the choices are fixed. They build new instances only for seasonal spans with explicit dates,
 * while equality and hashing compare field values so separately built instances still match.
 * Static fields are initialized in declaration order and the static constructor then adds short
 * aliases; this order matters because the name tables call the factories and the reverse table
 * must not see the aliases. TryParse tries the name table, then the "N min" form, then the
 * "seasonal ..." form, and CompareTo orders by a granularity number so finer aggregations come
 * first.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Globalization;

using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
  #region Aggregation

  //Summary:
  //Represents data aggregation, like last daily price, average monthly price etc.
  [Serializable]
  public class Aggregation : IEquatable<Aggregation>, IComparable<Aggregation>
  {
    //Summary:
    //Represents Intraday aggregation with the specified number of minutes.
    //
    //Param:
    //minutes:
    //The number of minutes that determine this Aggregation granularity. This is also known as compression.
    //Description:
    //"5min", "10min", "15min", "30min", "60min", "120min", "240min", "360min" and "720min" are typical compression values.
    public static Aggregation Intraday(int minutes)
    {
      // Valid compressions run from 1 to 720 minutes; anything outside is rejected through
      // ExceptionHelpers before the array is indexed.
      if (minutes < MinIntradayCompression || minutes > MaxIntradayCompression)
      {
        ExceptionHelpers.ThrowArgumentOutOfRange("minutes");
      }

      // Slot minutes - 1 holds the shared instance, so Intraday(15) returns element 14 and every
      // call with 15 gets the same object.
      return __intradayAggregations[minutes - 1];
    }

    //Summary:
    //Represents Seasonal aggregation.
    //Params:
    //seasonalType:
    //The seasonal type of the aggregation.
    //priceSelection:
    //The price selection applied to the specified seasonal Aggregation.
    public static Aggregation Seasonal(SeasonalType seasonalType, AggregatedPriceSelection priceSelection = AggregatedPriceSelection.AveragePrice)
    {
      // Each supported pair maps to a cached instance spanning AnnualDate.MinValue to MaxValue;
      // only average and last price selections are handled, for daily, weekly and monthly seasonal
      // types.
      if (seasonalType == SeasonalType.Daily)
      {
        if (priceSelection == AggregatedPriceSelection.AveragePrice) return __seasonalDailyAvg;
        if (priceSelection == AggregatedPriceSelection.LastPrice) return __seasonalDailyLast;
        ExceptionHelpers.ThrowNotSupported("Unsupported price selection for Daily Seasonal aggregation.");
      }
      if (seasonalType == SeasonalType.Weekly)
      {
        if (priceSelection == AggregatedPriceSelection.AveragePrice) return __seasonalWeeklyAvg;
        if (priceSelection == AggregatedPriceSelection.LastPrice) return __seasonalWeeklyLast;
        ExceptionHelpers.ThrowNotSupported("Unsupported price selection for Weekly Seasonal aggregation.");
      }
      if (seasonalType == SeasonalType.Monthly)
      {
        if (priceSelection == AggregatedPriceSelection.AveragePrice) return __seasonalMonthlyAvg;
        if (priceSelection == AggregatedPriceSelection.LastPrice) return __seasonalMonthlyLast;
        ExceptionHelpers.ThrowNotSupported("Unsupported price selection for Monthly Seasonal aggregation.");
      }
      ExceptionHelpers.ThrowNotSupported("Unsupported Seasonal aggregation type.");

      return null;
    }

    //Summary:
    //Represents Seasonal aggregation.
    //Params:
    //seasonalType:
    //The seasonal type of the aggregation.
    //from:
    //The annual date when the seasonal aggregation starts.
    //to:
    //The annual date when the seasonal aggregation ends.
    //priceSelection:
    //The price selection applied to the specified seasonal Aggregation.
    public static Aggregation Seasonal(SeasonalType seasonalType, AnnualDate from, AnnualDate to, AggregatedPriceSelection priceSelection)
    {
      // Builds a fresh instance on every call, yet value equality still makes two calls with the
      // same arguments compare equal and hash alike.
      return new Aggregation(seasonalType, from, to, priceSelection);
    }

    //Summary:
    //Represents Weekly aggregation with the specified price selection.
    //Prams:
    //priceSelection:
    //The price selection applied in Weekly aggregation.
    public static Aggregation Weekly(AggregatedPriceSelection priceSelection = AggregatedPriceSelection.AveragePrice)
    {
      // Only average and last have cached instances; any other selection goes to
      // ExceptionHelpers.ThrowNotSupported, and Monthly, Quarterly and Yearly follow the same
      // pattern.
      if (priceSelection == AggregatedPriceSelection.AveragePrice) return __weeklyAvg;
      if (priceSelection == AggregatedPriceSelection.LastPrice) return __weeklyLast;
      ExceptionHelpers.ThrowNotSupported("Unsupported price selection for Weekly aggregation.");

      return null;
    }

    //Summary:
    //Represents Monthly aggregation with the specified price selection
    //Params:
    //priceSelection
    //The price selection applied in Monthly aggregation.
    public static Aggregation Monthly(AggregatedPriceSelection priceSelection = AggregatedPriceSelection.AveragePrice)
    {
      if (priceSelection == AggregatedPriceSelection.AveragePrice) return __monthlyAvg;
      if (priceSelection == AggregatedPriceSelection.LastPrice) return __monthlyLast;
      ExceptionHelpers.ThrowNotSupported("Unsupported price selection for Monthly aggregation.");

      return null;
    }

    public static Aggregation Quarterly(AggregatedPriceSelection priceSelection = AggregatedPriceSelection.AveragePrice)
    {
      if (priceSelection == AggregatedPriceSelection.AveragePrice) return __quarterlyAvg;
      if (priceSelection == AggregatedPriceSelection.LastPrice) return __quarterlyLast;
      ExceptionHelpers.ThrowNotSupported("Unsupported price selection for Quarterly aggregation.");

      return null;
    }

    public static Aggregation Yearly(AggregatedPriceSelection priceSelection = AggregatedPriceSelection.AveragePrice)
    {
      if (priceSelection == AggregatedPriceSelection.AveragePrice) return __yearlyAvg;
      if (priceSelection == AggregatedPriceSelection.LastPrice) return __yearlyLast;
      ExceptionHelpers.ThrowNotSupported("Unsupported price selection for Yearly aggregation.");

      return null;
    }

    //Summary:
    //Represents Daily aggregation.
    //Description:
    //In Daily aggregation a time series can only have a single observation on any particular day.
    public static readonly Aggregation Daily = new Aggregation(AggregationType.Daily);

    //Summary:
    //Represents forward curve aggregation.
    public static readonly Aggregation ForwardCurve = new Aggregation(AggregationType.ForwardCurve);

    /// <summary>
    /// Tick and Block leave PriceSelection, Minutes and the seasonal properties at their defaults;
    /// Granularity ranks both at 0, below every intraday compression.
    /// </summary>
    public static readonly Aggregation Tick = new Aggregation(AggregationType.Tick);

    public static readonly Aggregation Block = new Aggregation(AggregationType.Block);

    /// <summary>
    /// The aggregation type.
    /// </summary>
    public AggregationType Type { get; }

    /// <summary>
    /// The applied aggregation price selection type. Like Average, Max, Min, Last, OHLC etc.
    /// </summary>
    public AggregatedPriceSelection PriceSelection { get; }

    /// <summary>
    /// Set only for intraday aggregations, where it lies in 1..720; every other type keeps 0.
    /// </summary>
    public int Minutes { get; }

    /// <summary>
    /// SeasonalType, From and To are set only by the seasonal constructor; other types keep their
    /// defaults, which still take part in Equals and GetHashCode.
    /// </summary>
    public SeasonalType SeasonalType { get; }

    public AnnualDate From { get; }

    public AnnualDate To { get; }

    private Aggregation(AggregationType type)
    {
      Type = type;
    }

    private Aggregation(AggregationType type, AggregatedPriceSelection priceSelection)
    {
      Type = type;
      PriceSelection = priceSelection;
    }

    /// <summary>
    /// Called for each of 1..720 by CreateIntradayAggregations, so this range check can't fail
    /// during type initialization.
    /// </summary>
    private Aggregation(int minutes)
    {
      if (minutes < MinIntradayCompression || minutes > MaxIntradayCompression)
      {
        ExceptionHelpers.ThrowArgumentOutOfRange("minutes");
      }

      Type = AggregationType.Intraday;
      Minutes = minutes;
    }

    /// <summary>
    /// Used for the cached seasonal instances, which cover the whole annual range from
    /// AnnualDate.MinValue to MaxValue.
    /// </summary>
    private Aggregation(SeasonalType seasonalType, AggregatedPriceSelection priceSelection)
      : this(seasonalType, AnnualDate.MinValue, AnnualDate.MaxValue, priceSelection)
    {
    }

    private Aggregation(SeasonalType seasonalType, AnnualDate from, AnnualDate to, AggregatedPriceSelection priceSelection)
    {
      Type = AggregationType.Seasonal;
      PriceSelection = priceSelection;
      SeasonalType = seasonalType;
      // Both ends are normalized for the seasonal type before storage, so equality and hashing
      // compare normalized dates rather than the caller's.
      From = DateTimeNormalizer.Normalize(seasonalType, from);
      To = DateTimeNormalizer.Normalize(seasonalType, to);
    }

    /// <summary>
    /// Cached instances returned by the factory methods; they must be initialized above
    /// _aggregations, whose initializer calls those factories, because static initializers run in
    /// declaration order.
    /// </summary>
    private static readonly Aggregation __weeklyAvg = new Aggregation(AggregationType.Weekly, AggregatedPriceSelection.AveragePrice);
    private static readonly Aggregation __weeklyLast = new Aggregation(AggregationType.Weekly, AggregatedPriceSelection.LastPrice);
    private static readonly Aggregation __monthlyAvg = new Aggregation(AggregationType.Monthly, AggregatedPriceSelection.AveragePrice);
    private static readonly Aggregation __monthlyLast = new Aggregation(AggregationType.Monthly, AggregatedPriceSelection.LastPrice);
    private static readonly Aggregation __quarterlyAvg = new Aggregation(AggregationType.Quarterly, AggregatedPriceSelection.AveragePrice);
    private static readonly Aggregation __quarterlyLast = new Aggregation(AggregationType.Quarterly, AggregatedPriceSelection.LastPrice);
    private static readonly Aggregation __yearlyAvg = new Aggregation(AggregationType.Yearly, AggregatedPriceSelection.AveragePrice);
    private static readonly Aggregation __yearlyLast = new Aggregation(AggregationType.Yearly, AggregatedPriceSelection.LastPrice);
    private static readonly Aggregation __seasonalDailyAvg = new Aggregation(SeasonalType.Daily, AggregatedPriceSelection.AveragePrice);
    private static readonly Aggregation __seasonalDailyLast = new Aggregation(SeasonalType.Daily, AggregatedPriceSelection.LastPrice);
    private static readonly Aggregation __seasonalWeeklyAvg = new Aggregation(SeasonalType.Weekly, AggregatedPriceSelection.AveragePrice);
    private static readonly Aggregation __seasonalWeeklyLast = new Aggregation(SeasonalType.Weekly, AggregatedPriceSelection.LastPrice);
    private static readonly Aggregation __seasonalMonthlyAvg = new Aggregation(SeasonalType.Monthly, AggregatedPriceSelection.AveragePrice);
    private static readonly Aggregation __seasonalMonthlyLast = new Aggregation(SeasonalType.Monthly, AggregatedPriceSelection.LastPrice);

    // Method is purposefully declared after Intraday field and after all constructors to avoid NullReferenceException when the __intradayAggregations static field is filled.
    private static readonly Aggregation[] __intradayAggregations = CreateIntradayAggregations();

    /// <summary>
    /// Name table for TryParse, matched case-insensitively with invariant rules, so "Weekly Last"
    /// finds the weekly last-price instance.
    /// </summary>
    private static readonly Dictionary<string, Aggregation> _aggregations = new Dictionary<string, Aggregation>(StringComparer.InvariantCultureIgnoreCase)
    {
      { "daily", Daily },
      { "weekly average", Weekly(AggregatedPriceSelection.AveragePrice) },
      { "weekly last", Weekly(AggregatedPriceSelection.LastPrice) },
      { "monthly average", Monthly(AggregatedPriceSelection.AveragePrice) },
      { "monthly last", Monthly(AggregatedPriceSelection.LastPrice) },
      { "forward curve", ForwardCurve },
      { "quarterly average", Quarterly(AggregatedPriceSelection.AveragePrice) },
      { "quarterly last", Quarterly(AggregatedPriceSelection.LastPrice) },
      { "yearly average", Yearly(AggregatedPriceSelection.AveragePrice) },
      { "yearly last", Yearly(AggregatedPriceSelection.LastPrice) },
      { "tick", Tick },
      { "block", Block },
      { "seasonal", Seasonal(SeasonalType.Daily, AggregatedPriceSelection.AveragePrice) }
    };
    /// <summary>
    /// Built before the static constructor adds the short aliases; with the aliases present,
    /// ToDictionary would meet a repeated value and throw, and ToString therefore returns the long
    /// names.
    /// </summary>
    private static readonly Dictionary<Aggregation, string> _aggregationNames = _aggregations.ToDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>
    /// Seasonal type words accepted as the third argument of the seasonal text form and written
    /// back by ToString.
    /// </summary>
    private static readonly Dictionary<string, SeasonalType> _seasonalTypes = new Dictionary<string, SeasonalType>(StringComparer.InvariantCultureIgnoreCase)
    {
        { "daily", SeasonalType.Daily },
        { "weekly", SeasonalType.Weekly },
        { "monthly", SeasonalType.Monthly }
    };
    private static readonly Dictionary<SeasonalType, string> _seasonalTypeNames = _seasonalTypes.ToDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>
    /// Only these two price selections have text names for the seasonal form.
    /// </summary>
    private static readonly Dictionary<string, AggregatedPriceSelection> _priceSelections = new Dictionary<string, AggregatedPriceSelection>(StringComparer.InvariantCultureIgnoreCase)
    {
        { "average", AggregatedPriceSelection.AveragePrice },
        { "last", AggregatedPriceSelection.LastPrice }
    };
    private static readonly Dictionary<AggregatedPriceSelection, string> _priceSelectionNames = _priceSelections.ToDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>
    /// Runs after every field initializer and adds short aliases for the average-price instances,
    /// so "weekly" parses to weekly average, yet ToString still writes "weekly average".
    /// </summary>
    static Aggregation()
    {
      _aggregations["weekly"] = Weekly(AggregatedPriceSelection.AveragePrice);
      _aggregations["monthly"] = Monthly(AggregatedPriceSelection.AveragePrice);
      _aggregations["quarterly"] = Quarterly(AggregatedPriceSelection.AveragePrice);
      _aggregations["yearly"] = Yearly(AggregatedPriceSelection.AveragePrice);
    }

    private static Aggregation[] CreateIntradayAggregations()
    {
      // Sized to MaxIntradayCompression so that index i holds the aggregation for i + 1 minutes.
      var aggregations = new Aggregation[MaxIntradayCompression];

      for (int i = 0; i < aggregations.Length; i++)
      {
        aggregations[i] = new Aggregation(i + 1);
      }

      return aggregations;
    }

    public const int MinIntradayCompression = 1;
    public const int MaxIntradayCompression = 720;

    private const string IntradaySuffix = "min";
    private const string SeasonalName = "seasonal";

    public const AggregatedPriceSelection DefaultPriceSelection = AggregatedPriceSelection.LastPrice;

    public override bool Equals(object obj)
    {
      return Equals(obj as Aggregation);
    }

    public bool Equals(Aggregation other)
    {
      if (ReferenceEquals(this, other))
      {
        return true;
      }

      // Compares the reference directly rather than through the overloaded == operator.
      if ((object)other == null)
      {
        return false;
      }

      // All six fields must match: Intraday(5) and Intraday(10) differ only by Minutes, and Weekly
      // average and Weekly last differ only by PriceSelection.
      return
        Type == other.Type &&
        PriceSelection == other.PriceSelection &&
        Minutes == other.Minutes &&
        SeasonalType == other.SeasonalType &&
        Equals(this.From, other.From) &&
        Equals(this.To, other.To);
    }

    public AggregationType EffectiveAggregationType
    {
      get
      {
        // Seasonal aggregations report the calendar type their SeasonalType converts to; others
        // report Type unchanged.
        return Type == AggregationType.Seasonal ? SeasonalType.ToAggregationType() : Type;
      }
    }

    public override int GetHashCode()
    {
      // Hashes the same six fields Equals compares, which _aggregationNames relies on when it
      // looks up an instance by value.
      return HashCodeUtils.Combine(Type, PriceSelection, Minutes, SeasonalType, From, To);
    }

    public static bool operator ==(Aggregation ag1, Aggregation ag2)
    {
      // object.Equals treats two nulls as equal and one null as unequal before it calls the
      // instance Equals.
      return Equals(ag1, ag2);
    }

    public static bool operator !=(Aggregation ag1, Aggregation ag2)
    {
      return !(ag1 == ag2);
    }

    /// <summary>
    /// Returns an aggregation that differs only in price selection where the type supports it;
    /// otherwise returns this unchanged.
    /// </summary>
    public Aggregation TrySetPriceSelection(AggregatedPriceSelection priceSelection)
    {
      if (PriceSelection == priceSelection)
      {
        return this;
      }

      switch (Type)
      {
        // These four go through their factories, so selections other than average and last are
        // rejected there.
        case AggregationType.Weekly:
          return Weekly(priceSelection);
        case AggregationType.Monthly:
          return Monthly(priceSelection);
        case AggregationType.Quarterly:
          return Quarterly(priceSelection);
        case AggregationType.Yearly:
          return Yearly(priceSelection);
        case AggregationType.Seasonal:
          // Non-daily seasonal aggregations are rebuilt with the same From and To and accept any
          // selection, since the constructor doesn't check it; daily seasonal keeps its current
          // selection.
          if (SeasonalType != SeasonalType.Daily)
          {
            return Seasonal(SeasonalType, From, To, priceSelection);
          }
          return this;
        // Any other type, such as Intraday, Daily, Tick, Block or ForwardCurve, ignores the
        // request.
        default:
          return this;
      }
    }

    public override string ToString()
    {
      if (Type == AggregationType.Intraday)
      {
        // Writes, for example, "15 min"; the space is tolerated when parsing because
        // TryParseIntraday uses NumberStyles.Any, which allows trailing white space.
        return string.Format(CultureInfo.InvariantCulture, "{0} {1}", Minutes, IntradaySuffix);
      }

      if (Type == AggregationType.Seasonal)
      {
        string priceSelectionName;
        // Selections other than average and last fall back to the enum member name.
        if (!_priceSelectionNames.TryGetValue(PriceSelection, out priceSelectionName))
        {
          priceSelectionName = PriceSelection.ToString();
        }
        // Produces "seasonal <from> <to> <type> <selection>", the four-argument form
        // TryParseSeasonal reads; the type indexer throws KeyNotFoundException for a seasonal type
        // outside daily, weekly and monthly.
        return string.Format("{0} {1} {2} {3} {4}", SeasonalName, From, To, _seasonalTypeNames[SeasonalType], priceSelectionName);
      }

      // Other types are looked up by value in _aggregationNames, so Monthly(LastPrice) gives
      // "monthly last"; a type absent from the table throws KeyNotFoundException.
      return _aggregationNames[this];
    }

    public static bool TryParse(string s, out Aggregation aggregation)
    {
      aggregation = null;

      if (string.IsNullOrEmpty(s))
      {
        return false;
      }

      // Only outer white space is removed, so inner spacing must match the table names exactly.
      s = s.Trim();

      // Order matters: the name table catches bare "seasonal" before TryParseSeasonal, which would
      // otherwise call Substring past the end of that string.
      return
        _aggregations.TryGetValue(s, out aggregation) ||
        TryParseIntraday(s, out aggregation) ||
        TryParseSeasonal(s, out aggregation);
    }

    private static bool TryParseIntraday(string s, out Aggregation aggregation)
    {
      if (s.EndsWith(IntradaySuffix, StringComparison.InvariantCultureIgnoreCase))
      {
        // Strips only the suffix, so "15min" and "15 min" leave "15" and "15 " respectively.
        string minutesString = s.Substring(0, s.Length - IntradaySuffix.Length);

        int minutes;
        // Out-of-range or non-numeric values fail here instead of throwing in Intraday; "0min" and
        // "721min" both return false.
        if (int.TryParse(minutesString, NumberStyles.Any, CultureInfo.InvariantCulture, out minutes) && minutes >= MinIntradayCompression && minutes <= MaxIntradayCompression)
        {
          aggregation = Intraday(minutes);
          return true;
        }
      }

      aggregation = null;

      return false;
    }

    private static bool TryParseSeasonal(string s, out Aggregation aggregation)
    {
      if (s.StartsWith(SeasonalName, StringComparison.InvariantCultureIgnoreCase))
      {
        // Skips the prefix and one separator character, leaving the space-separated arguments.
        string parameters = s.Substring(SeasonalName.Length + 1);

        // Splitting on single spaces means repeated spaces yield empty arguments, which shift the
        // positions read below.
        string[] arguments = parameters.Split(' ');

        AnnualDate from;
        AnnualDate to;

        // Two dates are required. Two arguments give daily seasonal with average price, three add
        // a seasonal type word, and four add a price selection word, as in "... weekly last"; five
        // or more fail.
        if (arguments.Length >= 2 && AnnualDate.TryParse(arguments[0], out from) && AnnualDate.TryParse(arguments[1], out to))
        {
          if (arguments.Length == 2)
          {
            aggregation = Seasonal(SeasonalType.Daily, from, to, AggregatedPriceSelection.AveragePrice);

            return true;
          }

          SeasonalType seasonalType;
          if (arguments.Length == 3 && _seasonalTypes.TryGetValue(arguments[2], out seasonalType))
          {
            aggregation = Seasonal(seasonalType, from, to, AggregatedPriceSelection.AveragePrice);

            return true;
          }

          AggregatedPriceSelection priceSelection;
          if (arguments.Length == 4 && _seasonalTypes.TryGetValue(arguments[2], out seasonalType) && _priceSelections.TryGetValue(arguments[3], out priceSelection))
          {
            aggregation = Seasonal(seasonalType, from, to, priceSelection);

            return true;
          }
        }
      }

      aggregation = null;

      return false;
    }

    /// <summary>
    /// Orders by Granularity only, so Weekly average and Weekly last compare as 0 even though
    /// Equals says they differ; other must not be null.
    /// </summary>
    public int CompareTo(Aggregation other)
    {
      return Granularity.CompareTo(other.Granularity);
    }

    public bool IncludesTime
    {
      get
      {
        // True for intraday, tick and block, the same three types AggregationModeFromAggregation
        // treats as non-daily.
        return Type == AggregationType.Intraday || Type == AggregationType.Tick || Type == AggregationType.Block;
      }
    }

    /// <summary>
    /// Lower numbers mean finer data: tick and block are 0, intraday is 1..720 by minutes, and
    /// calendar types start at 10000. Intraday(60) = 60 therefore sorts before Daily = 10000, which
    /// sorts before Weekly = 10001.
    /// </summary>
    private int Granularity
    {
      get
      {
        switch (Type)
        {
          // We want the aggregations with a time component to be lower in granularity than the corresponding daily aggregations:
          case AggregationType.Tick:
            return 0;
          case AggregationType.Block:
            return 0;
          case AggregationType.Intraday:
            return Minutes;
          case AggregationType.Daily:
            return 10000 + 0;
          case AggregationType.Weekly:
            return 10000 + 1;
          case AggregationType.Monthly:
          case AggregationType.ForwardCurve:
            // ForwardCurve shares Monthly's 10002, so the two compare as equal.
            return 10000 + 2;
          case AggregationType.Quarterly:
            return 10000 + 3;
          case AggregationType.Yearly:
            return 10000 + 4;
          case AggregationType.Seasonal:
            // Seasonal types rank with their plain counterparts: daily 10000, weekly 10001,
            // monthly 10002, anything else 10000.
            switch (SeasonalType)
            {
              case SeasonalType.Daily:
                return 10000;
              case SeasonalType.Weekly:
                return 10001;
              case SeasonalType.Monthly:
                return 10002;
              default:
                return 10000;
            }
          default:
            return 10000;
        }
      }
    }
  }
  #endregion
}
