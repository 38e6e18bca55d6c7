// Stand-in for the market-data server's store: the data set in data/*.csv, live prices, bars, curves, chains, formulas.
using System.Globalization;

namespace MarketServer;

using Row = Dictionary<string, object>;

public sealed class MarketData
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly HashSet<string> IntegerColumns = new(StringComparer.OrdinalIgnoreCase)
        { "volume", "openinterest", "field.type", "DSTShift", "precision", "visibility", "isactive", "session",
          "fidaggregation", "fidrole", "fidquotesub", "fiddailysub", "fidintradaysub", "fidticksub", "fidcurvesub",
          "fiddailypri", "fidintradaypri", "fidtickpri", "fidcurvepri" };
    private const double Rate = 0.04;

    public readonly object Lock = new();
    public readonly List<Row> Symbols, Fields, News, Holidays, TimeZones, Scripts, Folders, WebFeatures;
    /// <summary>The data set's folder (its examples/ and webfeatures/ hold the files the HTTP service hands out).</summary>
    public readonly string Folder;
    private readonly Dictionary<string, List<Row>> _daily, _intraday;
    private readonly Dictionary<string, double> _shift = new(StringComparer.OrdinalIgnoreCase);
    private readonly Random _random = new(1);
    public DateTime LastTick { get; private set; } = DateTime.UtcNow;
    /// <summary>When a formula, formula folder or symbol was last added, changed or removed (the symbol tree's status).</summary>
    public DateTime TreeUpdated { get; private set; } = DateTime.UtcNow;
    /// <summary>The saved versions of the formulas: symbol, description, definition, dateModified, modifiedBy.</summary>
    public readonly List<Row> Revisions = new();

    public MarketData(string folder)
    {
        List<Row> Load(string name) => ReadCsv(Path.Combine(folder, name + ".csv"));
        Symbols = Load("symbols"); Fields = Load("fields"); News = Load("news"); Holidays = Load("holidays");
        TimeZones = Load("timezones"); Scripts = Load("scripts"); Folders = Load("folders"); WebFeatures = Load("webfeatures");
        Folder = folder;
        _daily = Load("daily").GroupBy(r => (string)r["pricesymbol"], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => (DateOnly)r["tradedate"]).ToList(), StringComparer.OrdinalIgnoreCase);
        _intraday = Load("intraday").GroupBy(r => (string)r["pricesymbol"], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => (DateTime)r["tradedatetimegmt"]).ToList(), StringComparer.OrdinalIgnoreCase);
        foreach (var s in Symbols)
        {
            s["symboldescription"] = s["description"];
            s["exchangecurrency"] = s["currency"];
            s["convfactor"] = s["conversionfactor"];
            s["displaycontractexpdate"] = s["expirationdate"];
        }
        foreach (var script in Scripts) Revise(script, "data set");
    }

    public void Touch() => TreeUpdated = DateTime.UtcNow;

    /// <summary>Keeps the formula as it now stands as its newest version.</summary>
    public void Revise(Row script, string user)
        => Revisions.Add(new Row(StringComparer.OrdinalIgnoreCase)
        {
            ["symbol"] = script["symbol"], ["description"] = script["description"], ["definition"] = script["definition"],
            ["dateModified"] = DateTime.UtcNow, ["modifiedBy"] = user,
        });

    public static List<Row> ReadCsv(string path)
    {
        var lines = File.ReadAllLines(path).Where(l => l.Length > 0).ToArray();
        var header = lines[0].Split(',');
        return lines.Skip(1).Select(line =>
        {
            var cells = line.Split(',');
            var row = new Row(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < header.Length; i++)
                row[header[i]] = Typed(header[i], i < cells.Length ? cells[i] : string.Empty);
            return row;
        }).ToList();
    }

    /// <summary>A CSV cell as a value: empty, date, date-time, number (integer columns as Int64) or text.</summary>
    public static object Typed(string column, string text)
    {
        if (text.Length == 0) return null;
        if (DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt)) return dt;
        if (DateOnly.TryParseExact(text, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d)) return d;
        if (IntegerColumns.Contains(column) && long.TryParse(text, NumberStyles.Integer, Inv, out var l)) return l;
        if (double.TryParse(text, NumberStyles.Float, Inv, out var x)) return x;
        return text;
    }

    public Row Symbol(string symbol) => Symbols.FirstOrDefault(s => string.Equals((string)s["pricesymbol"], symbol, StringComparison.OrdinalIgnoreCase));

    private double Shift(string symbol) => _shift.TryGetValue(symbol, out var f) ? f : 1.0;

    /// <summary>Moves every live price one small step (a seeded random walk over the last bar).</summary>
    public void Tick()
    {
        foreach (var symbol in _daily.Keys)
            _shift[symbol] = Shift(symbol) * Math.Exp((_random.NextDouble() - 0.5) * 0.002);
        LastTick = DateTime.UtcNow;
    }

    /// <summary>Daily bars, the last one moved by the live price; aggregated to the bar interval (1 daily ... 6 two weeks).</summary>
    public List<Row> Daily(string symbol, DateTime? from, DateTime? to, int interval)
    {
        var bars = DailyBars(symbol);
        if (from != null) bars = bars.Where(b => (DateOnly)b["tradedate"] >= DateOnly.FromDateTime(from.Value)).ToList();
        if (to != null) bars = bars.Where(b => (DateOnly)b["tradedate"] <= DateOnly.FromDateTime(to.Value)).ToList();
        Func<DateOnly, int> group = interval switch
        {
            2 => d => d.DayNumber - (int)d.DayOfWeek,
            3 => d => d.Year * 12 + d.Month,
            4 => d => d.Year * 4 + (d.Month - 1) / 3,
            5 => d => d.Year,
            6 => d => (d.DayNumber - (int)d.DayOfWeek) / 14,
            _ => d => d.DayNumber,
        };
        return bars.GroupBy(b => group((DateOnly)b["tradedate"])).Select(g => Aggregate(g.ToList(), "tradedate")).Select(b =>
        {
            b["tradedatetimegmt"] = ((DateOnly)b["tradedate"]).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            return b;
        }).ToList();
    }

    private List<Row> DailyBars(string symbol)
    {
        if (!_daily.TryGetValue(symbol, out var stored)) return FormulaBars(symbol);
        var bars = stored.Select(b => new Row(b, StringComparer.OrdinalIgnoreCase)).ToList();
        if (bars.Count > 0) Move(bars[^1], Shift(symbol));
        return bars;
    }

    private static void Move(Row bar, double factor)
    {
        if (bar.ContainsKey("uploaded")) return;
        var close = Math.Round((double)bar["close"] * factor, 4);
        bar["close"] = close;
        bar["high"] = Math.Max((double)bar["high"], close);
        bar["low"] = Math.Min((double)bar["low"], close);
    }

    private static Row Aggregate(List<Row> bars, string key)
    {
        var bar = new Row(bars[^1], StringComparer.OrdinalIgnoreCase)
        {
            ["open"] = bars[0]["open"],
            ["high"] = bars.Max(b => (double)b["high"]),
            ["low"] = bars.Min(b => (double)b["low"]),
        };
        if (key == "tradedatetimegmt") bar[key] = bars[0][key];
        bar["volume"] = bars.Sum(b => b.TryGetValue("volume", out var v) && v is long l ? l : 0L);
        return bar;
    }

    /// <summary>Intraday bars of the stored 5-minute bars, aggregated to the asked minutes, in a date range or the last days.</summary>
    public List<Row> Intraday(string symbol, DateTime? from, DateTime? to, int? daysBack, int minutes)
    {
        if (!_intraday.TryGetValue(symbol, out var stored)) return new List<Row>();
        var bars = stored.Select(b => new Row(b, StringComparer.OrdinalIgnoreCase)).ToList();
        Move(bars[^1], Shift(symbol));
        if (daysBack is int n && n > 0)
        {
            var days = bars.Select(b => ((DateTime)b["tradedatetimegmt"]).Date).Distinct().OrderBy(d => d).ToList();
            var first = days[Math.Max(0, days.Count - n)];
            bars = bars.Where(b => (DateTime)b["tradedatetimegmt"] >= first).ToList();
        }
        if (from != null) bars = bars.Where(b => (DateTime)b["tradedatetimegmt"] >= from.Value).ToList();
        if (to != null) bars = bars.Where(b => (DateTime)b["tradedatetimegmt"] < (to.Value.TimeOfDay == TimeSpan.Zero ? to.Value.AddDays(1) : to.Value)).ToList();
        var size = TimeSpan.FromMinutes(Math.Max(5, minutes));
        return bars.GroupBy(b => ((DateTime)b["tradedatetimegmt"]).Ticks / size.Ticks).Select(g => Aggregate(g.ToList(), "tradedatetimegmt")).ToList();
    }

    /// <summary>Ticks drawn from the 5-minute bars: open, high, low and close at 0, 1, 3 and 4 minutes into the bar.</summary>
    public List<Row> Ticks(string symbol, DateTime? from, DateTime? to, int? daysBack)
        => Intraday(symbol, from, to, daysBack, 5).SelectMany(b =>
        {
            var t = (DateTime)b["tradedatetimegmt"];
            var size = (long)b["volume"] / 4;
            return new[] { ("open", 0), ("high", 1), ("low", 3), ("close", 4) }.Select(p => new Row(StringComparer.OrdinalIgnoreCase)
            {
                ["pricesymbol"] = symbol, ["tradedatetimegmt"] = t.AddMinutes(p.Item2), ["last"] = b[p.Item1], ["close"] = b[p.Item1],
                ["volume"] = size, ["tradetype"] = 0L,
            });
        }).ToList();

    /// <summary>Volume at price over the intraday bars: each bar's volume at its close, rounded to the cent.</summary>
    public List<Row> VolumeAtPrice(string symbol, DateTime? from, DateTime? to, int? daysBack)
        => Intraday(symbol, from, to, daysBack, 5).GroupBy(b => Math.Round((double)b["close"], 2))
            .OrderBy(g => g.Key).Select(g => new Row(StringComparer.OrdinalIgnoreCase)
            { ["pricesymbol"] = symbol, ["close"] = g.Key, ["last"] = g.Key, ["volume"] = g.Sum(b => (long)b["volume"]) }).ToList();

    /// <summary>The quote of a symbol: its data set row, its last bar moved by the live price, and option analytics for an option.</summary>
    public Row Quote(Row symbol)
    {
        var row = new Row(symbol, StringComparer.OrdinalIgnoreCase);
        var name = (string)symbol["pricesymbol"];
        if (symbol["securitytype"] is "O" or "FO") return OptionQuote(row);
        var bars = DailyBars(name);
        if (bars.Count == 0) return row;
        var last = bars[^1];
        var prev = bars.Count > 1 ? (double)bars[^2]["close"] : (double)last["open"];
        var price = (double)last["close"];
        var tick = price < 10 ? 0.0001 : 0.01;
        foreach (var k in new[] { "open", "high", "low", "volume", "openinterest" }) row[k] = last[k];
        row["last"] = row["close"] = price;
        row["prevclose"] = row["lastclose"] = row["histclose"] = prev;
        row["netchange"] = row["nci"] = Math.Round(price - prev, 6);
        row["percentchange"] = Math.Round((price - prev) / prev * 100, 4);
        row["bid"] = Math.Round(price - tick, 6);
        row["ask"] = Math.Round(price + tick, 6);
        row["closedate"] = last["tradedate"];
        row["tradedatetimegmt"] = last.ContainsKey("uploaded") ? ((DateOnly)last["tradedate"]).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc) : LastTick;
        return row;
    }

    private Row OptionQuote(Row row)
    {
        var underlier = Symbol((string)row["underlier"]);
        var bars = underlier == null ? new List<Row>() : DailyBars((string)underlier["pricesymbol"]);
        if (bars.Count < 3) return row;
        var s = (double)bars[^1]["close"];
        var k = (double)row["strike"];
        var t = Math.Max(1, ((DateOnly)row["expirationdate"]).DayNumber - DateOnly.FromDateTime(DateTime.UtcNow).DayNumber) / 365.0;
        var returns = bars.Skip(Math.Max(1, bars.Count - 21)).Zip(bars.Skip(Math.Max(0, bars.Count - 22)), (b, a) => Math.Log((double)b["close"] / (double)a["close"])).ToList();
        var mean = returns.Average();
        var sigma = Math.Max(0.05, Math.Sqrt(returns.Sum(r => (r - mean) * (r - mean)) / Math.Max(1, returns.Count - 1) * 252));
        var call = (string)row["putcall"] == "C";
        var d1 = (Math.Log(s / k) + (Rate + sigma * sigma / 2) * t) / (sigma * Math.Sqrt(t));
        var d2 = d1 - sigma * Math.Sqrt(t);
        var disc = Math.Exp(-Rate * t);
        var value = call ? s * N(d1) - k * disc * N(d2) : k * disc * N(-d2) - s * N(-d1);
        var pdf = Math.Exp(-d1 * d1 / 2) / Math.Sqrt(2 * Math.PI);
        row["theoval"] = row["last"] = row["close"] = Math.Round(value, 4);
        row["bid"] = Math.Round(value * 0.99, 4);
        row["ask"] = Math.Round(value * 1.01, 4);
        row["delta"] = call ? N(d1) : N(d1) - 1;
        row["ghamma"] = pdf / (s * sigma * Math.Sqrt(t));
        row["vega"] = s * pdf * Math.Sqrt(t) / 100;
        row["theta"] = (-s * pdf * sigma / (2 * Math.Sqrt(t)) - (call ? 1 : -1) * Rate * k * disc * N(call ? d2 : -d2)) / 365;
        row["rho"] = (call ? 1 : -1) * k * t * disc * N(call ? d2 : -d2) / 100;
        row["impvol"] = row["volatility"] = sigma;
        row["interestrate"] = Rate;
        row["tradedatetimegmt"] = LastTick;
        return row;
    }

    private static double N(double x)
    {
        // Abramowitz-Stegun 26.2.17
        var t = 1 / (1 + 0.2316419 * Math.Abs(x));
        var p = 1 - Math.Exp(-x * x / 2) / Math.Sqrt(2 * Math.PI) * t * (0.319381530 + t * (-0.356563782 + t * (1.781477937 + t * (-1.821255978 + t * 1.330274429))));
        return x >= 0 ? p : 1 - p;
    }

    /// <summary>The contracts of a curve root alive on the curve date (today when none), each with its bar of that date or its live quote.</summary>
    public List<Row> ForwardCurve(string root, DateTime? curveDate)
    {
        var on = curveDate == null ? (DateOnly?)null : DateOnly.FromDateTime(curveDate.Value);
        var contracts = Symbols.Where(s => string.Equals(s["curveroot"] as string, root, StringComparison.OrdinalIgnoreCase))
            .Where(s => (DateOnly)s["expirationdate"] >= (on ?? DateOnly.FromDateTime(DateTime.UtcNow.Date)))
            .OrderBy(s => (DateOnly)s["expirationdate"]).ToList();
        var rows = contracts.Select(c =>
        {
            Row row;
            if (on == null) row = Quote(c);
            else
            {
                var bar = DailyBars((string)c["pricesymbol"]).LastOrDefault(b => (DateOnly)b["tradedate"] <= on.Value);
                if (bar == null) return null;
                row = new Row(c, StringComparer.OrdinalIgnoreCase);
                foreach (var kv in bar) row[kv.Key] = kv.Value;
                row["last"] = bar["close"];
            }
            row["curvedate"] = on ?? DateOnly.FromDateTime(DateTime.UtcNow);
            // the date of the prices the curve holds: the bar's, or the last close's for today's curve
            row["curveeffectivedate"] = row.GetValueOrDefault("tradedate") ?? row.GetValueOrDefault("closedate");
            var exp = (DateOnly)c["expirationdate"];
            row["displaydate"] = new DateOnly(exp.Year, exp.Month, 1).AddMonths(1);
            row["contractmonth"] = row["displaydate"] is DateOnly dd ? dd.ToString("MMM yyyy", Inv) : null;
            row["curvevaluetype"] = 0L;
            return row;
        }).Where(r => r != null).ToList();
        foreach (var r in rows)
        {
            r["curvesize"] = (long)rows.Count;
            r["curvesymbols"] = string.Join(",", rows.Select(x => x["pricesymbol"]));
        }
        return rows;
    }

    /// <summary>Dates on which a curve root's contracts have bars, latest first.</summary>
    public List<DateOnly> CurveDates(string root)
        => Symbols.Where(s => string.Equals(s["curveroot"] as string, root, StringComparison.OrdinalIgnoreCase))
            .SelectMany(s => _daily.TryGetValue((string)s["pricesymbol"], out var b) ? b.Select(x => (DateOnly)x["tradedate"]) : Enumerable.Empty<DateOnly>())
            .Distinct().OrderByDescending(d => d).ToList();

    /// <summary>Business days of a calendar (an exchange code) between two dates, holidays left out.</summary>
    public List<DateOnly> CalendarDays(string calendar, DateOnly from, DateOnly to)
    {
        var holidays = Holidays.Where(h => string.Equals((string)h["calendar"], calendar, StringComparison.OrdinalIgnoreCase))
            .Select(h => (DateOnly)h["ondate"]).ToHashSet();
        var days = new List<DateOnly>();
        for (var d = from; d <= to && days.Count < 5000; d = d.AddDays(1))
            if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday && !holidays.Contains(d)) days.Add(d);
        return days;
    }

    /// <summary>Stores an uploaded price as the daily bar of its date (replacing the stored one).</summary>
    public void PutPrice(string symbol, DateOnly date, Row values)
    {
        if (!_daily.TryGetValue(symbol, out var bars)) _daily[symbol] = bars = new List<Row>();
        var bar = bars.FirstOrDefault(b => (DateOnly)b["tradedate"] == date);
        if (bar == null)
        {
            bar = new Row(StringComparer.OrdinalIgnoreCase) { ["pricesymbol"] = symbol, ["tradedate"] = date, ["volume"] = 0L, ["openinterest"] = 0L, ["uploaded"] = true };
            bars.Add(bar);
            bars.Sort((a, b) => ((DateOnly)a["tradedate"]).CompareTo((DateOnly)b["tradedate"]));
        }
        foreach (var kv in values) bar[kv.Key] = kv.Value;
        bar["uploaded"] = true;
        var close = Convert.ToDouble(bar["close"], Inv);
        foreach (var k in new[] { "open", "high", "low" }) if (!bar.ContainsKey(k) || bar[k] == null) bar[k] = close;
        bar["close"] = close;
    }

    // ---- user-defined formulas: + - * / ( ), numbers, symbols and formula names, evaluated date by date over daily closes ----

    /// <summary>A formula by its name, bare or as clients write a formula symbol: "@NAME" or "@[NAMESPACE]NAME".</summary>
    public Row Script(string name)
    {
        var m = System.Text.RegularExpressions.Regex.Match(name ?? "", @"^@(?:\[(?<ns>[^\]]*)\])?(?<name>.+)$");
        return Scripts.FirstOrDefault(s => m.Success
            ? Eq((string)s["symbol"], m.Groups["name"].Value) && (!m.Groups["ns"].Success || Eq((string)s["namespace"], m.Groups["ns"].Value))
            : Eq((string)s["symbol"], name));
        static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private List<Row> FormulaBars(string name)
    {
        var script = Script(name);
        return script == null ? new List<Row>() : Evaluate((string)script["definition"], 0);
    }

    /// <summary>A formula's daily series: one bar a date on which every symbol it names has a bar.</summary>
    public List<Row> Evaluate(string formula, int depth = 0)
    {
        if (depth > 8) throw new InvalidOperationException("Formula refers to itself.");
        var tokens = Tokenize(formula);
        var series = tokens.Where(t => t.Symbol).Select(t => t.Text).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(s => s, s => (Script(s) is Row sc ? Evaluate((string)sc["definition"], depth + 1) : DailyBars(s))
                .ToDictionary(b => (DateOnly)b["tradedate"], b => (double)b["close"]), StringComparer.OrdinalIgnoreCase);
        if (series.Values.Any(v => v.Count == 0)) throw new InvalidOperationException("Unknown symbol in formula: " + series.First(v => v.Value.Count == 0).Key);
        var dates = series.Count == 0 ? new List<DateOnly> { DateOnly.FromDateTime(DateTime.UtcNow) }
            : series.Values.Select(v => (IEnumerable<DateOnly>)v.Keys).Aggregate((a, b) => a.Intersect(b)).OrderBy(d => d).ToList();
        return dates.Select(d =>
        {
            var at = 0;
            var value = Math.Round(Expr(tokens, ref at, t => series[t][d]), 6);
            if (at != tokens.Count) throw new InvalidOperationException("Formula syntax error near '" + tokens[at].Text + "'.");
            return new Row(StringComparer.OrdinalIgnoreCase)
            {
                ["tradedate"] = d, ["tradedatetimegmt"] = d.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
                ["open"] = value, ["high"] = value, ["low"] = value, ["close"] = value, ["last"] = value, ["formula"] = value, ["volume"] = 0L,
            };
        }).ToList();
    }

    private sealed record Token(string Text, bool Symbol, double Number);

    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        for (var i = 0; i < text.Length;)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if ("+-*/()".IndexOf(c) >= 0) { tokens.Add(new Token(c.ToString(), false, 0)); i++; continue; }
            var start = i;
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '.' || text[i] == '_')) i++;
            if (i == start) throw new InvalidOperationException($"Unexpected '{c}' in formula.");
            var word = text.Substring(start, i - start);
            tokens.Add(double.TryParse(word, NumberStyles.Float, Inv, out var n) ? new Token(word, false, n) : new Token(word, true, 0));
        }
        return tokens;
    }

    private static double Expr(List<Token> t, ref int at, Func<string, double> value)
    {
        var x = TermOf(t, ref at, value);
        while (at < t.Count && (t[at].Text == "+" || t[at].Text == "-"))
            x = t[at++].Text == "+" ? x + TermOf(t, ref at, value) : x - TermOf(t, ref at, value);
        return x;
    }

    private static double TermOf(List<Token> t, ref int at, Func<string, double> value)
    {
        var x = Factor(t, ref at, value);
        while (at < t.Count && (t[at].Text == "*" || t[at].Text == "/"))
            x = t[at++].Text == "*" ? x * Factor(t, ref at, value) : x / Factor(t, ref at, value);
        return x;
    }

    private static double Factor(List<Token> t, ref int at, Func<string, double> value)
    {
        if (at >= t.Count) throw new InvalidOperationException("Formula ends too early.");
        var token = t[at++];
        if (token.Text == "-") return -Factor(t, ref at, value);
        if (token.Text == "(")
        {
            var x = Expr(t, ref at, value);
            if (at >= t.Count || t[at++].Text != ")") throw new InvalidOperationException("Missing ')' in formula.");
            return x;
        }
        if (token.Symbol) return value(token.Text);
        if (token.Text.Length == 1 && "+*/)".Contains(token.Text)) throw new InvalidOperationException($"Unexpected '{token.Text}' in formula.");
        return token.Number;
    }
}
