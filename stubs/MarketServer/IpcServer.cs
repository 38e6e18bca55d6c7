// Stand-in for the binary market-data server ("MT", default port 6487): sign-in, requests, ADVISE_ subscriptions, over loopback TCP.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MarketServer;

using Row = Dictionary<string, object>;

public sealed class IpcServer
{
    /// <summary>Condition fields that are parameters of a request, never filters on its rows.</summary>
    private static readonly HashSet<string> Parameters = new(StringComparer.OrdinalIgnoreCase)
    {
        "queryversion", "chartstartdate", "chartstopdate", "chartstarttime", "chartstoptime", "barinterval", "daysback",
        "curvedate", "curveversion", "includeemptytenors", "depth", "startdategmt", "stopdategmt", "requestname",
        "inlineformula", "calendar", "optionmodel", "interestrate", "volatility", "maxrows", "maxrowcount", "allownulls",
        "tradesonly", "fillgaps", "startdate", "stopdate", "securitytype", "tradedatetimegmt",
    };

    private enum Live { None, Sparse, Rows, Overwrite }

    private sealed record Answer(List<Row> Rows = null, string Json = null, string Error = null, int ErrorCode = 0, string[] Columns = null);

    private sealed class Subscription
    {
        public Request Request;
        public Live Kind;
        public List<object[]> Sent;
    }

    private sealed class Session
    {
        public NetworkStream Stream;
        public readonly object WriteLock = new();
        public readonly Dictionary<int, Subscription> Subscriptions = new();
        public bool LoggedIn;
        public string Password;
        public void Send(byte[] frame) { lock (WriteLock) { Stream.Write(frame); Stream.Flush(); } }
    }

    private readonly MarketData _data;
    private readonly TcpListener _listener;
    private readonly List<Session> _sessions = new();
    private readonly Dictionary<string, Func<Conditions, Request, Answer>> _requests;

    public IpcServer(MarketData data, int port)
    {
        _data = data;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _requests = new(StringComparer.OrdinalIgnoreCase)
        {
            ["GET_FID_INFORMATION"] = (c, r) => Rows(FieldInformation(c), c),
            ["GET_QUOTE"] = SymbolQuotes, ["ADVISE_QUOTE"] = SymbolQuotes, ["GET_SYMBOL_METADATA"] = SymbolQuotes,
            ["GET_CHAIN_SYMBOLS"] = SymbolQuotes, ["GET_CHAIN"] = SymbolQuotes, ["ADVISE_CHAIN"] = SymbolQuotes,
            ["GET_OPTION_ANALYTICS_SINGLE"] = SymbolQuotes, ["ADVISE_OPTION_ANALYTICS_SINGLE"] = SymbolQuotes,
            ["GET_OPTION_ANALYTICS_MULTIPLE"] = SymbolQuotes, ["ADVISE_OPTION_ANALYTICS_MULTIPLE"] = SymbolQuotes,
            ["GET_DAILY"] = (c, r) => new Answer(Daily(c)), ["ADVISE_DAILY"] = (c, r) => new Answer(Daily(c)),
            ["GET_DAILY_DATA_RANGE"] = (c, r) => new Answer(DataRange(c)),
            ["GET_INTRADAY"] = (c, r) => Intraday(c, _data.Intraday), ["ADVISE_INTRADAY"] = (c, r) => Intraday(c, _data.Intraday),
            ["GET_HISTORICAL_TICK"] = (c, r) => Intraday(c, (s, f, t, d, m) => _data.Ticks(s, f, t, d)),
            ["ADVISE_HISTORICAL_TICK"] = (c, r) => Intraday(c, (s, f, t, d, m) => _data.Ticks(s, f, t, d)),
            ["GET_INTRADAY_VAP"] = (c, r) => Intraday(c, (s, f, t, d, m) => _data.VolumeAtPrice(s, f, t, d)),
            ["ADVISE_INTRADAY_VAP"] = (c, r) => Intraday(c, (s, f, t, d, m) => _data.VolumeAtPrice(s, f, t, d)),
            ["GET_FORWARD_CURVE"] = (c, r) => new Answer(Curve(c)), ["ADVISE_FORWARD_CURVE"] = (c, r) => new Answer(Curve(c)),
            ["GET_DAILY_CURVE"] = (c, r) => new Answer(Curve(c)),
            ["GET_TABLE"] = (c, r) => new Answer(Json: JsonTable(Curve(c))), ["ADVISE_TABLE"] = (c, r) => new Answer(Json: JsonTable(Curve(c))),
            ["GET_TABLE_BATCH"] = (c, r) => new Answer(Json: "[" + string.Join(",", c.All("pricesymbol").Select(s => JsonTable(_data.ForwardCurve(Root(s), c.Date("curvedate"))))) + "]"),
            ["GET_CURVE_VALUE_TYPES"] = (c, r) => new Answer(new[] { ("Settle", "Settlement price"), ("Close", "Closing price"), ("Last", "Last trade") }
                .Select((v, i) => new Row { ["curvevaluetype"] = (long)i, ["curvevaluetypename"] = v.Item1, ["curvevaluetypedescription"] = v.Item2 }).ToList()),
            ["GET_NEWS"] = (c, r) => new Answer(News(c)), ["ADVISE_NEWS"] = (c, r) => new Answer(News(c)),
            ["GET_NEWS_DIRECTORY"] = (c, r) => new Answer(Sources()), ["GET_PERMISSIONED_NEWS_SOURCES"] = (c, r) => new Answer(Sources()),
            ["GET_QUOTED_DAYS"] = (c, r) => new Answer(QuotedDays(c)),
            ["GET_EXCHANGE_TIME_ZONE"] = (c, r) => Rows(_data.TimeZones.Select(t => new Row { ["exchangecode"] = t["exchange_code"], ["exchangetimezone"] = t["TIMEZONE_NAME"] }).ToList(), c),
            ["GET_CURRENCY_CODES"] = (c, r) => new Answer(Currencies()), ["GET_EXCHANGE_RATE_CURRENCY_LIST"] = (c, r) => new Answer(Currencies()),
            ["GET_EXCHANGE_RATE_SOURCE_CURRENCY_LIST"] = (c, r) => new Answer(Currencies()),
            ["GET_SYMBOL_UNIT_CONVERSIONS"] = (c, r) => Rows(_data.Symbols.Select(s => new Row { ["pricesymbol"] = s["pricesymbol"], ["units"] = s["lotunits"], ["lotunits"] = s["lotunits"], ["convfactor"] = s["conversionfactor"] }).ToList(), c),
            ["GET_PERMISSIONED_ITEMS"] = (c, r) => new Answer(_data.Symbols.Select(s => (string)s["exchangecode"]).Distinct()
                .Select(e => new Row { ["permissionitem"] = e, ["permissiontype"] = "EXCHANGE" }).ToList()),
            ["GET_OPTION_ANALYTICS_MODELS"] = (c, r) => new Answer(new List<Row> { new() { ["optionmodel"] = "Black76", ["description"] = "Black-Scholes on the underlier's price" } }),
            ["MarketScript"] = (c, r) => new Answer(Formula(c)),
            ["PUT_PRICE"] = PutPrice,
            ["SEND_ACCESS_TOKEN"] = (c, r) => new Answer(new List<Row>()),
        };
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                client.NoDelay = true;
                var session = new Session { Stream = client.GetStream() };
                lock (_sessions) _sessions.Add(session);
                new Thread(() => Serve(client, session)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true, Name = "ipc-accept" }.Start();
    }

    private void Serve(TcpClient client, Session session)
    {
        try
        {
            byte[] frame;
            while ((frame = Wire.ReadFrame(session.Stream)) != null)
            {
                var request = Wire.ParseRequest(frame);
                try
                {
                    lock (_data.Lock) Handle(session, request);
                }
                catch (Exception ex) when (ex is not (IOException or SocketException or ObjectDisposedException))
                {
                    session.Send(Wire.Error(request.StreamId, 500, ex.Message));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (_sessions) _sessions.Remove(session);
            client.Dispose();
        }
    }

    private void Handle(Session session, Request request)
    {
        var conditions = Conditions.Parse(request.Conditions);
        if (request.Name == "LOGIN")
        {
            session.LoggedIn = Login(conditions);
            session.Password = Decode(conditions.Get("password"));
            session.Send(session.LoggedIn
                ? Wire.Response(request.StreamId, Wire.StreamEnd, null, Wire.Table(new[] { new object[] { "Welcome to the market-data stand-in.", false } }, 2))
                : Wire.Error(request.StreamId, 401, "Invalid login or password."));
            return;
        }
        if (!session.LoggedIn) { session.Send(Wire.Error(request.StreamId, 401, "Not logged in.")); return; }
        if (request.Name == "CHANGE_PASSWORD")
        {
            session.Send(ChangePassword(session, conditions, request.StreamId));
            return;
        }
        if (request.Name == "HEARTBEAT") { session.Send(Wire.Response(request.StreamId, Wire.StreamEnd, null, null)); return; }
        if (request.Name.StartsWith("UNADVISE", StringComparison.OrdinalIgnoreCase) || request.Name == "LEAVE_CHAT_ROOM")
        {
            session.Subscriptions.Remove(request.StreamId);
            return;
        }
        if (!_requests.TryGetValue(request.Name, out var handler))
        {
            session.Send(Wire.Error(request.StreamId, 404, $"Unknown request {request.Service}/{request.Name}."));
            return;
        }
        var live = LiveKind(request, conditions);
        Answer answer;
        try { answer = handler(conditions, request); }
        catch (InvalidOperationException ex) { answer = new Answer(Error: ex.Message, ErrorCode: 400); }
        if (answer.Error != null) { session.Send(Wire.Error(request.StreamId, answer.ErrorCode, answer.Error)); return; }
        var end = live == Live.None ? Wire.StreamEnd : 0;
        if (answer.Json != null)
        {
            session.Send(Wire.Response(request.StreamId, end | (Wire.Json << 5), null, Encoding.UTF8.GetBytes(answer.Json)));
            if (live != Live.None) session.Subscriptions[request.StreamId] = new Subscription { Request = request, Kind = Live.Overwrite, Sent = new() { new object[] { answer.Json } } };
            return;
        }
        var fields = answer.Columns ?? request.Fields;
        var rows = Project(answer.Rows, fields);
        session.Send(Wire.Response(request.StreamId, end | (fields.Length == 0 ? 2L << 5 : 0), null, Table(answer.Rows, fields, rows)));
        if (live != Live.None) session.Subscriptions[request.StreamId] = new Subscription { Request = request, Kind = live, Sent = rows };
    }

    private static Live LiveKind(Request request, Conditions conditions)
    {
        var name = request.Name == "MarketScript" ? conditions.Get("requestname") ?? "GET_DAILY" : request.Name;
        if (!name.StartsWith("ADVISE_", StringComparison.OrdinalIgnoreCase)) return Live.None;
        if (name is "ADVISE_FORWARD_CURVE" or "ADVISE_TABLE") return Live.Overwrite;
        return name is "ADVISE_QUOTE" or "ADVISE_OPTION_ANALYTICS_SINGLE" ? Live.Sparse : Live.Rows;
    }

    /// <summary>
    /// Any non-empty token is accepted, or a non-empty login with a non-empty password (each hex of its UTF-8 bytes, as the client
    /// writes them).
    /// </summary>
    private static bool Login(Conditions c)
    {
        var token = c.Get("token");
        if (!string.IsNullOrWhiteSpace(token)) return true;
        return !string.IsNullOrWhiteSpace(Decode(c.Get("login"))) && !string.IsNullOrWhiteSpace(Decode(c.Get("password")));
    }

    private static string Decode(string hex)
    {
        try { return hex == null ? null : Encoding.UTF8.GetString(Convert.FromHexString(hex)); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// CHANGE_PASSWORD (gv.password, gv.newpassword, obfuscated as at sign-in): refused when the new password is empty, or when the
    /// old one is not the one the session signed in with; otherwise the session's password becomes the new one (empty answer).
    /// </summary>
    private static byte[] ChangePassword(Session session, Conditions c, int stream)
    {
        var newPassword = Decode(c.Get("newpassword"));
        if (string.IsNullOrWhiteSpace(newPassword)) return Wire.Error(stream, 400, "The new password is empty.");
        if (session.Password != null && Decode(c.Get("password")) != session.Password) return Wire.Error(stream, 403, "The old password is wrong.");
        session.Password = newPassword;
        return Wire.Response(stream, Wire.StreamEnd, null, null);
    }

    /// <summary>Runs every live subscription again and sends what changed.</summary>
    public void Push()
    {
        Session[] sessions;
        lock (_sessions) sessions = _sessions.ToArray();
        lock (_data.Lock)
        {
            _data.Tick();
            foreach (var session in sessions)
            foreach (var (stream, sub) in session.Subscriptions.ToArray())
            {
                try { Update(session, stream, sub); }
                catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException) { }
            }
        }
    }

    private void Update(Session session, int stream, Subscription sub)
    {
        var answer = _requests[sub.Request.Name](Conditions.Parse(sub.Request.Conditions), sub.Request);
        if (answer.Json != null)
        {
            if ((string)sub.Sent[0][0] == answer.Json) return;
            sub.Sent[0][0] = answer.Json;
            session.Send(Wire.Response(stream, Wire.Json << 5, null, Encoding.UTF8.GetBytes(answer.Json)));
            return;
        }
        var rows = Project(answer.Rows, sub.Request.Fields);
        var columns = sub.Request.Fields.Length;
        List<object[]> update;
        // collections go whole: Ellevo.Connectivity.IpcClient's default update strategy (UpdateExisting) takes an update as the whole result
        if (sub.Kind is Live.Overwrite or Live.Rows)
            update = rows.Count == sub.Sent.Count && rows.Zip(sub.Sent).All(p => p.First.SequenceEqual(p.Second)) ? new() : rows;
        else if (sub.Kind == Live.Sparse && rows.Count == sub.Sent.Count)
            update = rows.Zip(sub.Sent).Where(p => !p.First.SequenceEqual(p.Second))
                .Select(p => p.First.Select((v, i) => Equals(v, p.Second[i]) ? null : v ?? Reset.Value).ToArray()).ToList();
        else
            update = rows.Where(r => !sub.Sent.Any(s => s.SequenceEqual(r))).ToList();
        sub.Sent = rows;
        if (update.Count > 0) session.Send(Wire.Response(stream, 0, null, Wire.Table(update, columns)));
    }

    private static List<object[]> Project(List<Row> rows, string[] fields)
        => rows.Select(r => (fields.Length == 0 ? r.Keys.ToArray() : fields).Select(f => r.TryGetValue(Field(f), out var v) ? v : null).ToArray()).ToList();

    private static byte[] Table(List<Row> rows, string[] fields, List<object[]> values)
    {
        if (fields.Length > 0) return Wire.Table(values, fields.Length);
        // no fields asked: a GV6 table, the names of the first row's columns ahead of the values
        var names = rows.Count > 0 ? rows[0].Keys.ToArray() : Array.Empty<string>();
        var table = Wire.Table(values.Select(v => v.Take(names.Length).ToArray()).ToList(), names.Length);
        var head = new MemoryStream();
        head.Write(table, 0, 8);
        foreach (var n in names) { var b = Encoding.UTF8.GetBytes(n); head.WriteByte((byte)(b.Length >> 8)); head.WriteByte((byte)b.Length); head.Write(b); }
        head.Write(table, 8, table.Length - 8);
        return head.ToArray();
    }

    private static string Field(string f) => f.StartsWith("gv.", StringComparison.OrdinalIgnoreCase) ? f.Substring(3) : f;

    private Answer Rows(List<Row> rows, Conditions c) => new(rows.Where(r => c.Matches(r, Parameters)).ToList());

    // ---- the requests ----

    private List<Row> FieldInformation(Conditions c)
    {
        var group = c.Get("pricesymbol") is string s && _data.Symbol(s) is Row sym ? (string)sym["fidgroup"] : c.Get("fidgroup") ?? "default";
        return _data.Fields.Where(f => string.Equals((string)f["fidgroup"], group, StringComparison.OrdinalIgnoreCase)).Select(f => new Row(f)).ToList();
    }

    /// <summary>Quotes of the data set's symbols that the conditions select (by symbol, root, underlier, type, ...).</summary>
    private Answer SymbolQuotes(Conditions c, Request r)
    {
        var symbols = _data.Symbols.Where(s => c.Matches(s, r.Name.Contains("CHAIN") ? null : Parameters)).ToList();
        if (symbols.Count == 0 && c.Get("pricesymbol") is string name)
        {
            if (_data.Script(name) == null) return new Answer(Error: "Unknown symbol " + name, ErrorCode: 2);
            var bars = _data.Evaluate(name);
            var last = new Row(bars[^1]) { ["pricesymbol"] = name, ["description"] = _data.Script(name)["description"] };
            return new Answer(new List<Row> { last });
        }
        var quotes = symbols.Select(_data.Quote).ToList();
        return new Answer(r.Name.EndsWith("OPTION_ANALYTICS_MULTIPLE", StringComparison.OrdinalIgnoreCase) ? Chain(quotes, c) : quotes);
    }

    /// <summary>An option chain: the options of the group (gv.optionsgroup: their expiration, yyyyMMdd), each with its call or put
    /// (gv.callput 0 or 1) and its index from the money (gv.atmindex 0: the strike nearest the underlier's last, negative below,
    /// positive above), within gv.strikecount strikes of it.</summary>
    private List<Row> Chain(List<Row> options, Conditions c)
    {
        var group = c.Get("optionsgroup");
        options = options.Where(o => o["strike"] is double && (group == null || o["expirationdate"] is DateOnly d && d.ToString("yyyyMMdd", CultureInfo.InvariantCulture) == group)).ToList();
        if (options.Count == 0) return options;
        var strikes = options.Select(o => (double)o["strike"]).Distinct().OrderBy(k => k).ToList();
        var last = _data.Quote(_data.Symbol((string)options[0]["underlier"])).GetValueOrDefault("last") as double? ?? strikes[0];
        var atm = strikes.IndexOf(strikes.OrderBy(k => Math.Abs(k - last)).First());
        var count = c.Number("strikecount");
        foreach (var o in options)
        {
            o["atmindex"] = strikes.IndexOf((double)o["strike"]) - atm;
            o["callput"] = (string)o["putcall"] == "C" ? 0 : 1;
        }
        return options.Where(o => count == null || Math.Abs((int)o["atmindex"]) <= count).ToList();
    }

    private string Root(string symbol) => _data.Symbol(symbol)?["curveroot"] as string ?? symbol;

    private List<Row> Daily(Conditions c)
        => _data.Daily(Symbol(c), c.Date("chartstartdate"), c.Date("chartstopdate"), (int)(c.Number("barinterval") ?? 1));

    private List<Row> DataRange(Conditions c)
    {
        var bars = _data.Daily(Symbol(c), null, null, 1);
        return bars.Count == 0 ? new() : new() { new Row { ["pricesymbol"] = Symbol(c), ["startdate"] = bars[0]["tradedate"], ["stopdate"] = bars[^1]["tradedate"] } };
    }

    private string Symbol(Conditions c) => c.Get("pricesymbol") ?? throw new InvalidOperationException("No gv.pricesymbol condition.");

    private Answer Intraday(Conditions c, Func<string, DateTime?, DateTime?, int?, int, List<Row>> series)
    {
        var from = c.Date("chartstartdate");
        if (from != null && c.Get("chartstarttime") is string st && TimeSpan.TryParse(st, CultureInfo.InvariantCulture, out var t1)) from = from.Value + t1;
        var to = c.Date("chartstopdate");
        if (to != null && c.Get("chartstoptime") is string et && TimeSpan.TryParse(et, CultureInfo.InvariantCulture, out var t2)) to = to.Value + t2;
        return new Answer(series(Symbol(c), from, to, (int?)c.Number("daysback"), (int)(c.Number("barinterval") ?? 5)));
    }

    private List<Row> Curve(Conditions c)
        => _data.ForwardCurve(c.Get("curveroot") ?? Root(Symbol(c)), c.Date("curvedate") ?? c.Date("version"));

    private static string JsonTable(List<Row> rows)
    {
        // the key column (key 0, the only one with a key) is the tenor, the contract month a table layout writes as its key;
        // dates are ISO date-times and floats keep a decimal point (73.0), as the client's JSON reader takes them
        var names = new[] { "Tenor", "pricesymbol", "contractmonth", "expirationdate", "close", "openinterest", "volume" };
        var types = new[] { "string", "string", "string", "date", "float", "integer", "integer" };
        return JsonSerializer.Serialize(new
        {
            columns = names.Select((n, i) => new { name = n, type = types[i], decimals = n == "close" ? 4 : 0, key = i == 0 ? 0 : (int?)null, isIndex = i <= 1 }),
            data = rows.Select(r => names.Select((n, i) => r.TryGetValue(n == "Tenor" ? "contractmonth" : n, out var v)
                ? v is DateOnly d ? d.ToString("yyyy-MM-dd") + "T00:00:00" : v is double x && types[i] == "float" ? (decimal)x + 0.0m : v : null)),
            metadata = new { curveroot = rows.FirstOrDefault()?["curveroot"], curvesize = rows.Count },
        }, new JsonSerializerOptions { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
    }

    private List<Row> News(Conditions c)
    {
        var from = c.Date("startdategmt");
        var to = c.Date("stopdategmt");
        var news = _data.News.Where(n => c.Matches(n, Parameters))
            .Where(n => from == null || (DateTime)n["storydatetimegmt"] >= from)
            .Where(n => to == null || (DateTime)n["storydatetimegmt"] < to.Value.AddDays(1))
            .Where(n => !c.All("source").Any() || c.All("source").Contains((string)n["datasourcename"], StringComparer.OrdinalIgnoreCase))
            .OrderByDescending(n => (DateTime)n["storydatetimegmt"]).Take((int)(c.Number("depth") ?? 100))
            .Select(n => new Row(n) { ["source"] = n["datasourcename"], ["storynumber"] = Convert.ToString(n["storynumber"], CultureInfo.InvariantCulture), ["newshref"] = "http://%mtserver%/" + n["storynumber"] })
            .ToList();
        return news;
    }

    private List<Row> Sources() => _data.News.Select(n => (string)n["datasourcename"]).Distinct()
        .Select(s => new Row { ["datasourcename"] = s, ["source"] = s, ["newsdescription"] = s }).ToList();

    private List<Row> Currencies() => _data.Symbols.Select(s => (string)s["currency"]).Distinct()
        .Select(s => new Row { ["currency"] = s, ["exchangecurrency"] = s }).ToList();

    private List<Row> QuotedDays(Conditions c)
    {
        var calendar = c.Get("calendar") ?? (_data.Symbol(c.Get("pricesymbol") ?? string.Empty)?["exchangecode"] as string) ?? "NYMEX";
        var from = DateOnly.FromDateTime(c.Date("startdate") ?? c.Date("chartstartdate") ?? DateTime.UtcNow.AddMonths(-1));
        var to = DateOnly.FromDateTime(c.Date("stopdate") ?? c.Date("chartstopdate") ?? DateTime.UtcNow);
        return _data.CalendarDays(calendar, from, to).Select(d => new Row { ["ondate"] = d, ["calendar"] = calendar }).ToList();
    }

    /// <summary>
    /// MarketScript/MarketScript: gv.inlineformula (or gv.pricesymbol naming a stored formula or symbol) evaluated over the
    /// daily series; gv.requestname says GET_DAILY (one answer) or ADVISE_DAILY (live), with the dates and bar interval of GET_DAILY.
    /// </summary>
    private List<Row> Formula(Conditions c)
    {
        var formula = c.Get("inlineformula") ?? (_data.Script(Symbol(c)) is Row s ? (string)s["definition"] : Symbol(c));
        var bars = _data.Evaluate(formula);
        var from = c.Date("chartstartdate");
        var to = c.Date("chartstopdate");
        return bars.Where(b => (from == null || (DateTime)b["tradedatetimegmt"] >= from) && (to == null || (DateTime)b["tradedatetimegmt"] <= to)).ToList();
    }

    /// <summary>FeedHandler/PUT_PRICE: the data block's rows, named by the request's fields, become daily bars.</summary>
    private Answer PutPrice(Conditions c, Request r)
    {
        if (r.DataBlock == null || r.DataBlock.Length == 0) return new Answer(Error: "No prices in the request.", ErrorCode: 400);
        foreach (var values in r.DataBlock)
        {
            var row = new Row(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < r.Fields.Length && i < values.Length; i++) row[Field(r.Fields[i])] = values[i];
            var symbol = row.TryGetValue("pricesymbol", out var s) && s is string text ? text : Symbol(c);
            var when = row.TryGetValue("tradedatetimegmt", out var t) ? t : row.GetValueOrDefault("tradedate");
            var date = when switch { DateTime dt => DateOnly.FromDateTime(dt), DateOnly d => d, _ => throw new InvalidOperationException("No trade date in the upload.") };
            row.Remove("pricesymbol"); row.Remove("tradedatetimegmt");
            foreach (var k in row.Keys.ToList()) if (row[k] is long l && k is not ("volume" or "openinterest")) row[k] = (double)l;
            _data.PutPrice(symbol, date, row);
        }
        // the request's fields name the data block's columns; the answer has its own two
        return new Answer(new List<Row> { new() { ["datasourcename"] = "LOCAL", ["status"] = "OK" } }, Columns: new[] { "datasourcename", "status" });
    }
}
