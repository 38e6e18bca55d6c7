/*
 * Maps an Aggregation onto coarser classifications: an underlying type, a tick, intraday or daily
 * mode, and a calendar DateMode. GetAdjustedDateRangeOnAggregationChange combines the mode and
 * DateMode mappings to decide whether a date range is normalized to the new aggregation's calendar
 * period or left alone. GetEffectiveAggregation and the DetermineEffectiveAggregation overloads
 * pick the finest aggregation through Aggregation.CompareTo.
 * DetectEffectiveAggregationForForwardCurve infers a period from the spacing between dates.
 */
using System;

using QuadeRex;

namespace Ellevo.Data
{
  public static class AggregationHelpers
  {
    //Summary:
    //Returns underlying aggregation type.
    //
    //Params:
    //aggregation:
    //The aggregation to determine underlying type of.
    //
    //Returns:
    //Returns underlying aggregation type.
    public static AggregationType GetUnderlyingType(this Aggregation aggregation)
    {
      // Requires a non-null aggregation, since Type is read directly.
      return GetUnderlyingType(aggregation.Type);
    }

    /// <summary>
    /// Calendar types collapse to Daily and Tick to Block; a type with no case, such as Instant,
    /// throws ArgumentException.
    /// </summary>
    public static AggregationType GetUnderlyingType(AggregationType type)
    {
      switch (type)
      {
        case AggregationType.Daily:
        case AggregationType.Weekly:
        case AggregationType.Monthly:
        case AggregationType.Quarterly:
        case AggregationType.Yearly:
          return AggregationType.Daily;

        case AggregationType.ForwardCurve:
          return AggregationType.ForwardCurve;

        case AggregationType.Intraday:
          return AggregationType.Intraday;

        case AggregationType.Block:
        case AggregationType.Tick:
          return AggregationType.Block;

        case AggregationType.Seasonal:
          return AggregationType.Seasonal;

        default:
          throw new ArgumentException($"Missing case - {type}");
      }
    }

    public static AggregationType? TryGetAggregationType(Aggregation aggregation)
    {
      // A null input gives null rather than an exception.
      return aggregation?.Type;
    }

    public enum AggregationMode
    {
      Tick,
      Intraday,
      Daily
    }

    public static AggregationMode? AggregationModeFromAggregation(Aggregation aggregation)
    {
      if(aggregation == null)
      {
        return null;
      }

      // Block counts as Tick, and every other type, including seasonal, weekly and forward curve,
      // counts as Daily.
      switch(aggregation.Type)
      {
        case AggregationType.Intraday:
          return AggregationMode.Intraday;
        case AggregationType.Tick:
          return AggregationMode.Tick;
        case AggregationType.Block:
          return AggregationMode.Tick;
        default:
          return AggregationMode.Daily;
      }
    }

    public static DateMode? DateModeFromAggregation(Aggregation aggregation)
    {
      if(aggregation == null)
      {
        return null;
      }

      // Types whose points are days or finer map to DateMode.Daily; seasonal types take the
      // DateMode of their SeasonalType.
      switch(aggregation.Type)
      {
        case AggregationType.Daily:
        case AggregationType.ForwardCurve:
        case AggregationType.Intraday:
        case AggregationType.Tick:
        case AggregationType.Block:
          return DateMode.Daily;
        case AggregationType.Weekly:
          return DateMode.Weekly;
        case AggregationType.Monthly:
          return DateMode.Monthly;
        case AggregationType.Quarterly:
          return DateMode.Quarterly;
        case AggregationType.Yearly:
          return DateMode.Yearly;
        case AggregationType.Seasonal:
          switch (aggregation.SeasonalType)
          {
            case SeasonalType.Daily:
              return DateMode.Daily;
            case SeasonalType.Weekly:
              return DateMode.Weekly;
            case SeasonalType.Monthly:
              return DateMode.Monthly;
            default:
              throw new NotSupportedException("Unsupported seasonal aggregation type.");
          }
        default:
          throw new NotSupportedException("Unsupported aggregation type.");
      }
    }

    public static DateRange NormalizeDateRange(DateRange dateRange, QuadeRex.DateMode dateMode)
    {
      // Daily ranges are returned as they are; weekly ranges are normalized with weeks starting on
      // Sunday.
      switch(dateMode)
      {
        case QuadeRex.DateMode.Daily:
          return dateRange;

        case QuadeRex.DateMode.Weekly:
          return dateRange.NormalizeToWeek(DayOfWeek.Sunday);

        case QuadeRex.DateMode.Monthly:
          return dateRange.NormalizeToMonth();

        case QuadeRex.DateMode.Quarterly:
          return dateRange.NormalizeToQuarter();

        case QuadeRex.DateMode.Yearly:
          return dateRange.NormalizeToYear();

        default:
          throw new NotSupportedException("Unsupported aggregation date mode.");
      }
    }

    /// <summary>
    /// Read once from the current culture when the class initializes, with full month names
    /// shortened, so later culture changes aren't reflected.
    /// </summary>
    private static readonly string _monthDayPattern = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM");

    public static string FormatDate(this Aggregation aggregation, DateTime? dt)
    {
      // A missing date gives null, and a null aggregation falls back to the short date pattern.
      if (!dt.HasValue)
      {
        return null;
      }

      var d = dt.GetValueOrDefault();

      if (aggregation == null)
      {
        return d.ToString("d");
      }

      switch (aggregation.Type)
      {
        // Intraday uses short date and time, tick and block the long time, and seasonal only month
        // and day.
        case AggregationType.Intraday:
          return d.ToString("g");

        case AggregationType.Block:
        case AggregationType.Tick:
          return d.ToString("G");

        case AggregationType.Seasonal:
          return d.ToString(_monthDayPattern);

        default:
          return d.ToString("d");
      }
    }

    // Summary:
    //Gets adjusted DateRange by a new Aggregation.
    //
    //Params:
    //oldAggregation:
    //The old aggregation.
    //
    //newAggregation:
    //The new (changed) aggregation.
    //
    //dateRange:
    //The old date range.
    //
    //Returns:
    //Returns a new adjusted DateRange, or null if the new DateRange should be keep without any adjustment (changes).
    public static DateRange? GetAdjustedDateRangeOnAggregationChange(Aggregation oldAggregation, Aggregation newAggregation, DateRange? dateRange)
    {
      if (!dateRange.HasValue)
      {
        return null;
      }

      DateMode? newMode;
      // A null new aggregation yields no DateMode, so the range is kept.
      if ((newMode = DateModeFromAggregation(newAggregation)) == null)
      {
        return null;
      }

      // Moving between seasonal and non-seasonal leaves the range unchanged.
      if ((newAggregation.Type == AggregationType.Seasonal) != (TryGetAggregationType(oldAggregation).GetValueOrDefault() == AggregationType.Seasonal))
      {
        return null;
      }

      AggregationMode? oldMode;
      if ((oldMode = AggregationModeFromAggregation(oldAggregation)) != null)
      {
        // The new aggregation is non-null here, so Value is defined. Daily to Tick and Weekly to
        // Intraday both return null, while Daily to Monthly falls through and is normalized with
        // NormalizeToMonth.
        switch(AggregationModeFromAggregation(newAggregation).Value)
        {
          case AggregationMode.Daily:
            break;

          case AggregationMode.Tick:
            if(oldMode == AggregationMode.Daily)
            {
              return null;
            }
            break;

          case AggregationMode.Intraday:
            DateMode? oldMode2;
            // Intraday needs an old aggregation whose DateMode is Daily, such as Daily,
            // ForwardCurve, Tick, Block or another intraday.
            if((oldMode2 = DateModeFromAggregation(oldAggregation)).Value != DateMode.Daily)
            {
              return null;
            }
            break;
        }
      }

      // A null old aggregation skips the mode checks above and goes straight to normalization.
      return NormalizeDateRange(dateRange.Value, newMode.Value);
    }

    public static Aggregation GetEffectiveAggregation(Aggregation aggregation1, Aggregation aggregation2)
    {
      if (aggregation1 == null)
      {
        return aggregation2;
      }

      if (aggregation2 == null)
      {
        return aggregation1;
      }

      var a1 = aggregation1;
      var a2 = aggregation2;

      // Picks the finer by Granularity, and aggregation1 wins a tie. Intraday(15) against Daily
      // gives Intraday(15); Weekly average against Weekly last gives the first.
      return a1.CompareTo(a2) > 0 ? a2 : a1;
    }

    public static Aggregation DetermineEffectiveAggregation(TimeSeries timeSeries, Aggregation aggregation)
    {
      // A null series leaves aggregation as the result; the series' aggregation is passed first,
      // so it wins ties.
      return GetEffectiveAggregation(timeSeries?.TimeLine.EffectiveAggregation, aggregation);
    }

    public static Aggregation DetermineEffectiveAggregation(System.Collections.Generic.IEnumerable<TimeSeries> timeSeriesList, Aggregation aggregation)
    {
      if (timeSeriesList != null)
      {
        // Folds the finest aggregation across the series, each of which must be non-null; a null
        // or empty list returns aggregation unchanged.
        foreach(var ts in timeSeriesList)
        {
          aggregation = GetEffectiveAggregation(ts.TimeLine.EffectiveAggregation, aggregation);
        }
      }
      return aggregation;
    }

    /// <summary>
    /// The period of the contracts of a forward curve, from the smallest step between its dates: days under a day
    /// apart are instants, then days, weeks, months, quarters and years.
    /// </summary>
    public static AggregationType DetectEffectiveAggregationForForwardCurve(System.Collections.Generic.IEnumerable<DateTime> dates)
    {
      DateTime? previous = null;
      var step = TimeSpan.MaxValue;
      foreach (var date in dates)
      {
        // Only consecutive pairs are compared, by absolute gap, and repeated dates are skipped, so
        // unsorted input gives the smallest gap between neighbours rather than the global minimum.
        if (previous.HasValue && date != previous.Value && (date - previous.Value).Duration() < step)
          step = (date - previous.Value).Duration();
        previous = date;
      }

      // Monthly contracts 28 to 31 days apart give Monthly, and quarterly ones 90 to 92 days apart
      // give Quarterly. With fewer than two distinct dates, step stays MaxValue and Daily is
      // returned.
      if (step < TimeSpan.FromDays(1)) return AggregationType.Instant;
      if (step < TimeSpan.FromDays(7)) return AggregationType.Daily;
      if (step < TimeSpan.FromDays(28)) return AggregationType.Weekly;
      if (step < TimeSpan.FromDays(90)) return AggregationType.Monthly;
      if (step < TimeSpan.FromDays(365)) return AggregationType.Quarterly;
      return step == TimeSpan.MaxValue ? AggregationType.Daily : AggregationType.Yearly;
    }
  }
}
