/*
 * Builds LINQ expression chains that filter forward-curve rows of KnownFields by symbol, curve
 * date, value type and size, and optionally by chart date range, for both async and
 * live-collection queries. Each public method applies the symbol condition first, then the date
 * condition, then any range condition. The live-collection variants also order rows by
 * DisplayDateTime. The subscription variants finish by projecting each row into a ForwardCurveBar,
 * while the query variants return the filtered query unprojected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
  internal static class ForwardCurveQueryBuilder
  {
    private static readonly KnownFields __knownFields = null;
    private const string _format = "yyyy/MM/dd";
    private static readonly PriceCode __precision = PriceCode.Tick;

    /// <summary>
    /// No ordering is applied to async results, unlike the live-collection overloads, which sort by
    /// DisplayDateTime before projecting.
    /// </summary>
    public static AsyncQueryResult<ForwardCurveBar> GetMultiSymbolSubscription(AsyncQuery<KnownFields> query, MultiSymbolEntity multiSymbol, CurveOptions options)
      =>query.Where(GetMultiSymbolCondition(multiSymbol)).Where(GetDateCondition(options)).Select(GetSelectExpression());

    public static AsyncQueryResult<ForwardCurveBar> GetSingleSymbolSubscription(AsyncQuery<KnownFields> query, SymbolEntity symbol, CurveOptions options)
      =>query.Where(GetSingleSymbolCondition(symbol)).Where(GetDateCondition(options)).Select(GetSelectExpression());

    /// <summary>
    /// Unlike the subscription overloads, this passes the DataVeldelia root check, so a missing
    /// date becomes "-0d" instead of "latest". It also fixes the chart start and stop dates.
    /// </summary>
    public static AsyncQueryWithPredicateCondition<KnownFields> GetSingleSymbolQuery(AsyncQuery<KnownFields> query, SymbolEntity symbol, CurveOptions options)
      =>query.Where(GetSingleSymbolCondition(symbol)).Where(GetDateCondition(options, ForwardCurveHelpers.IsDataVeldeliaRoot(symbol.Expression))).Where(GetDateRangeCondition(options));

    public static LiveCollectionQueryResult<KnownFields, DateTime?, ForwardCurveBar> GetMultiSymbolSubscription(LiveCollectionQuery<KnownFields> query, MultiSymbolEntity multiSymbol, CurveOptions options)
      => query.Where(GetMultiSymbolCondition(multiSymbol)).Where(GetDateCondition(options)).OrderBy(row => row.DisplayDateTime).Select(GetSelectExpression());

    public static LiveCollectionQueryResult<KnownFields, DateTime?, ForwardCurveBar> GetSingleSymbolSubscription(LiveCollectionQuery<KnownFields> query, SymbolEntity symbol, CurveOptions options)
      =>query.Where(GetSingleSymbolCondition(symbol)).Where(GetDateCondition(options)).OrderBy(row => row.DisplayDateTime).Select(GetSelectExpression());

    public static LiveCollectionQuery<KnownFields, DateTime?> GetSingleSymbolQuery(LiveCollectionQuery<KnownFields> query, SymbolEntity symbol, CurveOptions options)
      =>query.Where(GetSingleSymbolCondition(symbol)).Where(GetDateCondition(options)).OrderBy(row => row.DisplayDateTime);

    public static LiveCollectionQueryWithPredicateCondition<KnownFields> GetDynamicSingleSymbolQuery(LiveCollectionQuery<KnownFields> query, SymbolEntity symbol, CurveOptions options)
      =>query.Where(GetSingleSymbolCondition(symbol)).Where(GetDateCondition(options, ForwardCurveHelpers.IsDataVeldeliaRoot(symbol.Expression))).Where(GetDateRangeCondition(options));

    /// <summary>
    /// Matches rows whose CurveRoot equals the symbol's subscription symbol exactly.
    /// </summary>
    private static Expression<Func<KnownFields, bool>> GetSingleSymbolCondition(SymbolEntity symbol) =>
      row => row.CurveRoot == symbol.GetSubscriptionSymbol();

    /// <summary>
    /// All symbols are folded into one comma-separated string and compared against CurveSymbols as
    /// a whole, so order and escaping must match.
    /// </summary>
    private static Expression<Func<KnownFields, bool>> GetMultiSymbolCondition(MultiSymbolEntity multiSymbol) =>
      row => row.CurveSymbols == MultiSubsciptionSymbol(multiSymbol);

    /// <summary>
    /// Symbols are joined with commas in the order of entity.Symbols. An empty symbol list yields
    /// an empty string.
    /// </summary>
    private static string MultiSubsciptionSymbol(MultiSymbolEntity entity)
    {
      StringBuilder sb = new();

      // A symbol is quoted only if it contains a double quote. For example, ab stays ab, while a"b
      // becomes "a\"b", with every quote written as a backslash and a quote.
      StringBuilder EscapeQuotes(StringBuilder sb, string s)
      {
        int pos = s.IndexOf('"');

        if (pos < 0)
        {
          return sb.Append(s);
        }

        // The text before the first quote is copied in one call, then that quote is escaped. The
        // loop continues just past it.
        sb.Append('"').Append(s, 0, pos).Append("\\\"");
        pos++;

        while(pos < s.Length)
        {
          if (s[pos] == '"')
          {
            sb.Append("\\\"");
          }
          else
          {
            sb.Append(s[pos]);
          }

          pos++;
        }

        return sb.Append('"');
      }

      foreach(var s in entity.Symbols)
      {
        // The comma is written only once something is already in the builder, so no separator
        // leads the string.
        if (sb.Length > 0)
        {
          sb.Append(",");
        }

        EscapeQuotes(sb, s.GetSubscriptionSymbol());
      }

      return sb.ToString();
    }

    private static Expression<Func<KnownFields, bool>> GetDateCondition(CurveOptions options)
    {
      // An exact date is formatted as yyyy/MM/dd using the invariant culture, for example 2/3 in
      // 2024 gives 2024/02/03. A relative date uses its invariant ToString. A null Date gives
      // "latest".
      static string GetCurveDate(CurveOptions o) =>
        o.Date?.As<string>(exactDate => exactDate.Date.ToString(_format, CultureInfo.InvariantCulture), relativeDate => relativeDate.ToString(CultureInfo.InvariantCulture)) ?? "latest";

      // The date is resolved to a string before the lambda is built, so the expression captures a
      // plain value instead of a method call.
      string curveDate = GetCurveDate(options);
      return row => row.CurveValueType == options.ValueType && row.CurveDate == curveDate && row.CurveSize == options.CurveSize;
    }

    private static Expression<Func<KnownFields, bool>> GetDateCondition(CurveOptions options, bool isDataVeldelia)
    {
      static string GetCurveDate(CurveOptions o, bool isDataVeldelia)
      {
        string? date = o.Date?.As<string>(exactDate => exactDate.Date.ToString(_format, CultureInfo.InvariantCulture), relativeDate => relativeDate.ToString(CultureInfo.InvariantCulture));

        if (date is not null)
        {
          return date;
        }

        if (!isDataVeldelia)
        {
          return "latest";
        }

        // Only DataVeldelia roots without an explicit date reach this line.
        return "-0d";
      }

      string curveDate = GetCurveDate(options, isDataVeldelia);
      return row => row.CurveValueType == options.ValueType && row.CurveDate == curveDate && row.CurveSize == options.CurveSize;
    }

    private static Expression<Func<KnownFields, bool>> GetDateRangeCondition(CurveOptions options)
    {
      // Without a range, both bounds are null, so only rows whose ChartStartDate and ChartStopDate
      // are both null match.
      var range = options.DateRange.HasValue ? (options.DateRange.Value.From, options.DateRange.Value.To) : (null, null);
      return row => row.ChartStartDate == range.Item1 && row.ChartStopDate == range.Item2;
    }

    /// <summary>
    /// Each field is copied one to one, except that DisplayDateTime is stored as DisplayDate.
    /// </summary>
    private static Expression<Func<KnownFields, ForwardCurveBar>> GetSelectExpression() =>
      row => new ForwardCurveBar {
        Last = row.Last,
        Close = row.Close,
        Open = row.Open,
        High = row.High,
        Low = row.Low,
        OpenInterest = row.OpenInterest,
        Volume = row.Volume,
        DisplayDate = row.DisplayDateTime,
        PriceSymbol = row.PriceSymbol
      };

    /// <summary>
    /// Each thread gets its own dictionary, so no locking is needed. A ThreadStatic field starts as
    /// null on every thread, which is why it is created lazily on first use.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, string>? __priceSymbolCache;

    /// <summary>
    /// Returns the first instance stored for a string equal to s on this thread, so equal strings
    /// share one instance. Entries are never removed.
    /// </summary>
    private static string GetCached(string s)
    {
      var dict = __priceSymbolCache;

      if (dict is null)
      {
        __priceSymbolCache = dict = new();
      }
      else
      {
        if (dict.TryGetValue(s, out string? cachedValue))
        {
          return cachedValue;
        }
      }

      dict[s] = s;
      return s;
    }
  }
}
