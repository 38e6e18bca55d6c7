// Stand-in for the HTTP query service ("Avalanche") and its file store, as Ellevo.Connectivity's AvalancheConnection and structured client call them.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MarketServer;

using Row = Dictionary<string, object>;
using Params = Dictionary<string, string>;

public sealed partial class HttpServer
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>Commands answered without credentials (asked before sign-in).</summary>
    private static readonly HashSet<string> Anonymous = new(StringComparer.OrdinalIgnoreCase)
        { "GetBootstrapParams", "GetUserAgentBootstrapParams", "Avalanche.GetPublicKey", "LatestProductVersionInfo", "news",
          "examples", "releases", "sphere", "support", "UsageTracking.UploadData" };

    private readonly MarketData _data;
    private readonly HttpListener _listener = new();
    private readonly Func<Params, List<Row>> _bootstrap;
    private readonly Dictionary<string, Func<Params, List<Row>>> _commands;
    /// <summary>Commands whose answer is JSON of their own shape (the raw requests), from the parameters and the body.</summary>
    private readonly Dictionary<string, Func<Params, string, string>> _raw;
    private readonly List<Row> _files = new();
    private readonly SymbolTree _tree;
    /// <summary>Curve builder favourites (CB.*) by user, the data notifications the user asked about, uploaded symbol properties.</summary>
    private readonly Dictionary<string, string> _favorites = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Row> _notifications = new();
    private readonly Dictionary<string, Row> _properties = new(StringComparer.OrdinalIgnoreCase);

    public HttpServer(MarketData data, int port, Func<Params, List<Row>> bootstrap)
    {
        _data = data;
        _bootstrap = bootstrap;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _tree = new SymbolTree(data);
        _commands = new(StringComparer.OrdinalIgnoreCase)
        {
            ["SymbolSearch"] = p => Search(p, exact: false), ["ExactSymbolSearch"] = p => Search(p, exact: true),
            ["GetSymbolProperties"] = p => Search(p, exact: true).Select(r => _properties.TryGetValue((string)r["symbol"], out var set) ? set.Aggregate(r, (row, kv) => { row[kv.Key] = kv.Value; return row; }) : r).ToList(),
            ["GetTimeZone"] = p => Filter(_data.TimeZones, p), ["GetAllTimeZones"] = p => _data.TimeZones,
            ["GetEnabledExchanges"] = p => Exchanges(), ["getSymbolTreeDataProviders"] = p => new() { new() { ["datasource"] = "STAND-IN", ["name"] = "Stand-in data set" } },
            ["GetSymbolTreeBranch"] = p => Branch(p, "exchangecode"), ["GetSymbolTreeSymbols"] = p => TreeSymbols(p, "exchangecode"),
            ["GetSymbolTreeCurveBranch"] = p => Branch(p, "curveroot"), ["GetSymbolTreeCurveSymbols"] = p => TreeSymbols(p, "curveroot"),
            ["GetTreePath"] = p => Search(p, exact: true).Select(r => new Row { ["symbol"] = r["symbol"], ["treepath"] = r["exchange_code"] + "/" + r["symbol"] }).ToList(),
            ["GetRoots"] = p => Roots(p), ["GetAllRoots"] = p => Roots(p), ["GetAllPublicRoots"] = p => Roots(p),
            ["Prop.GetSymbolPath"] = p => _tree.PathOf(Need(p, "symbol")) is string path ? new() { new() { ["symbol"] = p["symbol"], ["treepath"] = path } } : new(),
            ["Prop.GetUserDataSources"] = p => UserDataSources(),
            ["GetMyRoots"] = p => new(), ["GetMyPropRoots"] = p => new(),
            ["GetOptionGroups"] = p => Filter(OptionGroups(), p),
            ["GetHolidays"] = Holidays, ["Prop.GetHolidays"] = Holidays,
            ["Prop.GetCalendars"] = p => _data.Holidays.Select(h => (string)h["calendar"]).Distinct().Select(c => new Row { ["calendar"] = c, ["name"] = c }).ToList(),
            ["Prop.GetCalendarDays"] = p => Holidays(p.TryGetValue("calendar", out var c) ? p : throw new InvalidOperationException("Missing parameter 'calendar'.")), ["Prop.GetQuotedDays"] = CalendarDays,
            ["Prop.GetRolloverCalendars"] = p => _data.Symbols.Where(s => s["curveroot"] != null).GroupBy(s => (string)s["curveroot"])
                .Select(g => new Row { ["calendar"] = g.Key, ["name"] = g.Key, ["description"] = "Expirations of the " + g.Key + " contracts" }).ToList(),
            ["Prop.GetRolloverDays"] = RolloverDays,
            ["GetCurveDates"] = p => _data.CurveDates(Root(Need(p, "symbol"))).Select(d => new Row { ["symbol"] = p["symbol"], ["ondate"] = d }).ToList(),
            ["GetCurveVersions"] = p => new[] { "Settle", "Close" }.Select(v => new Row { ["symbol"] = Need(p, "symbol"), ["name"] = v, ["description"] = v + " curve" }).ToList(),
            ["GetQuoteViewColumns"] = ViewColumns, ["GetHistoryViewColumns"] = ViewColumns,
            ["GetBootstrapParams"] = p => Filter(_bootstrap(p), p), ["GetUserAgentBootstrapParams"] = p => _bootstrap(p),
            ["GetUserPublicParams"] = p => _bootstrap(p).Select(r => new Row(r) { ["USER"] = p.GetValueOrDefault("USER") ?? "user" }).ToList(),
            ["GetMarketScript"] = p => Formulas(p, s => Eq(s["symbol"], Need(p, "symbol"))),
            ["FindMarketScript"] = p => Formulas(p, s => Contains(s["symbol"], p.GetValueOrDefault("symbol") ?? p.GetValueOrDefault("pattern")) || Contains(s["description"], p.GetValueOrDefault("symbol") ?? p.GetValueOrDefault("pattern"))),
            ["GetMarketScripts"] = p => Formulas(p, s => Eq(s["folderId"], p.GetValueOrDefault("folderId"))),
            ["GetAllMarketScripts"] = p => Formulas(p, s => true),
            ["GetMarketScriptRevisions"] = p => _data.Revisions.Where(r => Eq(r["symbol"], Need(p, "symbol"))).Select(r => new Row(r)).ToList(),
            ["GetAllCurveFormulas"] = p => Formulas(p, s => _data.Symbols.Any(x => x["curveroot"] != null && ((string)s["definition"]).Contains((string)x["pricesymbol"]))),
            ["GetMarketScriptFolder"] = p => FolderRows(f => Eq(f["folderId"], p.GetValueOrDefault("folderId"))),
            ["GetMarketScriptFolders"] = p => FolderRows(f => Eq(f["parentId"], p.GetValueOrDefault("parentId"))),
            ["GetAllMarketScriptFolders"] = p => FolderRows(f => true),
            ["CreateMarketScript"] = CreateFormula, ["EditMarketScript"] = EditFormula, ["DeleteMarketScript"] = p => Remove(_data.Scripts, "symbol", p),
            ["MoveMarketScript"] = p => Set(_data.Scripts, "symbol", p, "folderId"), ["RenameMarketScript"] = p => Rename(_data.Scripts, "symbol", p),
            ["CreateMarketScriptFolder"] = CreateFolder, ["EditMarketScriptFolder"] = p => Set(_data.Folders, "folderId", p, "description"),
            ["DeleteMarketScriptFolder"] = DeleteFolder, ["MoveMarketScriptFolder"] = p => Set(_data.Folders, "folderId", p, "parentId"),
            ["RenameMarketScriptFolder"] = p => Set(_data.Folders, "folderId", p, "foldername", "newname"),
            ["Avalanche.Authenticate"] = p => new() { new() { ["authenticated"] = true } },
            ["Avalanche.GenerateToken"] = p => new() { new() { ["token"] = Guid.NewGuid().ToString("N"), ["expires"] = DateTime.UtcNow.AddHours(8) } },
            ["Avalanche.GetPublicKey"] = p => new() { new() { ["key"] = "stand-in" } },
            ["ReportSessionHeartbeat"] = p => new(),
            ["GetDataHubUrl"] = p => new() { new() { ["KEY"] = p.GetValueOrDefault("KEY") ?? "default", ["VALUE"] = p["@base"] + "datahub/" } },
            ["LogDataNotification"] = p =>
            {
                var row = new Row { ["notificationkey"] = Need(p, "notificationkey"), ["USER"] = p["@user"], ["DateCreated"] = DateTime.UtcNow };
                _notifications.Add(row);
                return new() { row };
            },
            ["ListFiles"] = p => _files.Where(f => Eq(f["category"], p.GetValueOrDefault("category"))).GroupBy(f => (string)f["fileName"]).Select(g => g.Last()).ToList(),
        };
        AddLocalSymbolCommands();
        _raw = new(StringComparer.OrdinalIgnoreCase)
        {
            ["GetSymbolInformation"] = (p, body) => JsonSerializer.Serialize(new { results = new[] { new { result = JsonRows(Search(p, exact: true)) } } }),
            ["Cdh.GetCategories"] = (p, body) => JsonSerializer.Serialize(Categories()),
            ["Cdh.CreateSymbol"] = (p, body) => JsonSerializer.Serialize(CreateSymbol(body ?? p.GetValueOrDefault("body") ?? "{}")),
            ["SymbolTree/GetTreeItems"] = (p, body) => _tree.Items(p.GetValueOrDefault("id"), p.GetValueOrDefault("category"),
                int.TryParse(p.GetValueOrDefault("depth"), out var depth) ? depth : 1, Flag(p, "includeSymbols")),
            ["SymbolTree/GetTreeStatus"] = (p, body) => _tree.Status(p.GetValueOrDefault("id")),
            ["CB.GetMySymbols"] = (p, body) => _favorites.GetValueOrDefault(p["@user"], "[]"),
            ["CB.PostMySymbols"] = (p, body) =>
            {
                using (JsonDocument.Parse(body ?? string.Empty)) _favorites[p["@user"]] = body;
                return body;
            },
        };
    }

    public void Start()
    {
        _listener.Start();
        new Thread(() =>
        {
            while (_listener.IsListening)
            {
                var context = _listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }) { IsBackground = true, Name = "http-accept" }.Start();
    }

    private void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var segments = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
            var command = Uri.UnescapeDataString(segments[0]);
            var format = segments.Length > 1 ? segments[1].ToLowerInvariant() : null;
            var p = ReadParams(context.Request, out var body);
            p["@user"] = UserName(context.Request.Headers["Authorization"]);
            p["@base"] = $"http://127.0.0.1:{context.Request.Url.Port}/";
            if (!Anonymous.Contains(command) && !Authorized(context.Request.Headers["Authorization"]))
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"stand-in\"");
                Write(response, 401, "text/xml", "<Error Code=\"401\" Message=\"Credentials required.\"/>");
                return;
            }
            lock (_data.Lock)
            {
                if (command == "news")
                {
                    // the news page provider: /news/<story number> as a plain page
                    var story = _data.News.FirstOrDefault(n => Eq(n["storynumber"], format)) ?? throw new KeyNotFoundException("No story " + format);
                    Write(response, 200, "text/html", new XElement("html", new XElement("body", new XElement("h1", story["headline"]),
                        new XElement("p", Text(story["storydatetimegmt"]) + " GMT, " + story["datasourcename"]), new XElement("p", story["story"]))).ToString());
                    return;
                }
                if (ServeFeatures(response, command, segments, p, body)) return;
                if (_raw.TryGetValue(command == "SymbolTree" ? command + "/" + format : command, out var raw))
                {
                    Write(response, 200, "application/json", raw(p, body));
                    if (command.StartsWith("Cdh.Create")) _data.Touch();
                    return;
                }
                if (command == "UploadSymbolProperties")
                {
                    Write(response, 200, "text/csv", Format(UploadProperties(p, body), "csv"));
                    return;
                }
                if (format is not ("csv" or "xml" or "json"))
                {
                    Write(response, 200, "text/xml", FileStore(command, p, body).ToString(SaveOptions.DisableFormatting));
                    return;
                }
                if (!_commands.TryGetValue(command, out var handler))
                {
                    Write(response, 404, "text/xml", "<Error Code=\"404\" Message=\"Query not found\"/>");
                    return;
                }
                var rows = handler(p);
                if (Regex.IsMatch(command, "^(Create|Edit|Delete|Move|Rename)MarketScript")) _data.Touch();
                Write(response, 200, format == "json" ? "application/json" : format == "xml" ? "text/xml" : "text/csv", Format(rows, format));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or FormatException)
        {
            Write(response, 400, "text/xml", new XElement("Error", new XAttribute("Code", 400), new XAttribute("Message", ex.Message)).ToString());
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("HTTP: " + ex);
            try { Write(response, 500, "text/xml", new XElement("Error", new XAttribute("Code", 500), new XAttribute("Message", ex.Message)).ToString()); } catch { }
        }
    }

    /// <summary>A plain sign-in stand-in: any Basic user name or Bearer token that is not empty.</summary>
    private static bool Authorized(string header)
    {
        if (string.IsNullOrEmpty(header)) return false;
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return header.Substring(7).Trim().Length > 0;
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':')[0].Length > 0; }
        catch (FormatException) { return false; }
    }

    /// <summary>The Basic user name, or "user" for a token.</summary>
    private static string UserName(string header)
    {
        if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return "user";
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':')[0]; }
        catch (FormatException) { return "user"; }
    }

    private static void Write(HttpListenerResponse response, int status, string type, string text)
        => Write(response, status, type + "; charset=utf-8", Encoding.UTF8.GetBytes(text));

    private static void Write(HttpListenerResponse response, int status, string type, byte[] bytes)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    /// <summary>Query string, and for a POST the multipart or url-encoded form fields; a raw body is handed back.</summary>
    private static Params ReadParams(HttpListenerRequest request, out string body)
    {
        var p = new Params(StringComparer.OrdinalIgnoreCase);
        foreach (var key in request.QueryString.AllKeys.Where(k => k != null)) p[key] = request.QueryString[key];
        body = null;
        if (!request.HasEntityBody) return p;
        Stream input = request.InputStream;
        if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase)) input = new GZipStream(input, CompressionMode.Decompress);
        var raw = new MemoryStream();
        input.CopyTo(raw);
        var bytes = raw.ToArray();
        if (bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b) bytes = Gunzip(bytes);
        var text = Encoding.UTF8.GetString(bytes);
        var type = request.ContentType ?? string.Empty;
        if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            var boundary = "--" + type.Split("boundary=")[1].Trim('"');
            foreach (var part in text.Split(boundary).Skip(1))
            {
                // headers end at the first empty line (CRLF or LF line ends); the name may be quoted or "=?utf-8?B?..?="
                var match = Regex.Match(part, "^(.*?)\r?\n\r?\n(.*)$", RegexOptions.Singleline);
                var name = Regex.Match(match.Groups[1].Value, "name=\"?([^\";\r\n]*)").Groups[1].Value;
                if (!match.Success || name.Length == 0) continue;
                var encoded = Regex.Match(name, "^=\\?utf-8\\?B\\?(.*)\\?=$", RegexOptions.IgnoreCase);
                if (encoded.Success) name = Encoding.UTF8.GetString(Convert.FromBase64String(encoded.Groups[1].Value));
                var value = match.Groups[2].Value;
                p[name] = value.EndsWith("\r\n") ? value[..^2] : value.EndsWith('\n') ? value[..^1] : value;
            }
        }
        else if (type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                p[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : string.Empty;
            }
        }
        else body = text;
        return p;
    }

    private static byte[] Gunzip(byte[] bytes)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress)) gzip.CopyTo(output);
        return output.ToArray();
    }

    // ---- formats: CSV with a header row of field ids, XML Results/Result/Row/Field, JSON {"result":[..]} ----

    private static string Format(List<Row> rows, string format)
    {
        var columns = rows.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        switch (format)
        {
            case "json":
                return JsonSerializer.Serialize(new { result = rows.Select(r => r.ToDictionary(kv => kv.Key, kv => kv.Value is DateOnly d ? Text(d) : kv.Value)) });
            case "xml":
                return new XElement("Results", new XElement("Result", rows.Select(r => new XElement("Row",
                    r.Select(kv => new XElement("Field", new XAttribute("Name", kv.Key), Text(kv.Value))))))).ToString(SaveOptions.DisableFormatting);
            default:
                var csv = new StringBuilder();
                csv.Append(string.Join(",", columns.Select(Quote))).Append("\r\n");
                foreach (var r in rows) csv.Append(string.Join(",", columns.Select(c => Quote(Text(r.GetValueOrDefault(c)))))).Append("\r\n");
                return csv.ToString();
        }
    }

    private static string Text(object value) => value switch
    {
        null => string.Empty,
        DateOnly d => d.ToString("yyyy-MM-dd", Inv),
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        bool b => b ? "True" : "False",
        IFormattable f => f.ToString(null, Inv),
        _ => value.ToString(),
    };

    private static string Quote(string s) => s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    // ---- the commands ----

    private static bool Eq(object a, string b) => string.Equals(a as string ?? Text(a), b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    private static bool Contains(object a, string b) => !string.IsNullOrEmpty(b) && (a as string ?? string.Empty).Contains(b, StringComparison.OrdinalIgnoreCase);
    /// <summary>A yes/no parameter: "True" (as the client formats a bool), "true" or "1".</summary>
    private static bool Flag(Params p, string name) => p.GetValueOrDefault(name) is string v && (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));
    private static string Need(Params p, string name) => p.TryGetValue(name, out var v) && !string.IsNullOrEmpty(v) ? v : throw new InvalidOperationException($"Missing parameter '{name}'.");

    /// <summary>Rows whose columns match the parameters of the same name.</summary>
    private static List<Row> Filter(List<Row> rows, Params p)
        => rows.Where(r => p.All(kv => !r.ContainsKey(kv.Key) || Eq(r[kv.Key], kv.Value))).ToList();

    private string Root(string symbol) => _data.Symbol(symbol)?["curveroot"] as string ?? symbol;

    /// <summary>A data set symbol as the query service names its columns.</summary>
    private static Row SearchRow(Row s) => new(StringComparer.OrdinalIgnoreCase)
    {
        ["symbol"] = s["pricesymbol"], ["description"] = s["description"], ["security_type"] = s["securitytype"],
        ["exchange_code"] = s["exchangecode"], ["alt_exchange"] = string.Empty, ["session"] = s["session"], ["currency"] = s["currency"],
        ["lotUnits"] = s["lotunits"], ["conversionFactor"] = s["conversionfactor"], ["expirationDate"] = s["expirationdate"],
        ["displayDate"] = s["displaycontractexpdate"], ["strikePrice"] = s["strike"], ["putCall"] = s["putcall"], ["underlier"] = s["underlier"],
        ["optionRoot"] = s["optionroot"], ["curveRoot"] = s["curveroot"], ["table_supported"] = s["curveroot"] != null ? 1L : 0L,
        ["CurveBuilderViable"] = s["curveroot"] != null ? 1L : 0L, ["fidGroup"] = s["fidgroup"], ["datasource"] = "STAND-IN", ["frequency"] = s["frequency"],
    };

    /// <summary>Exact: by symbol or symbol list; otherwise the text in symbol or description; plus any column filter.</summary>
    private List<Row> Search(Params p, bool exact)
    {
        var list = (p.GetValueOrDefault("symbollist") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var text = p.GetValueOrDefault("search") ?? p.GetValueOrDefault("pattern") ?? p.GetValueOrDefault("symbol");
        var rows = _data.Symbols.Select(SearchRow).Concat(_data.Scripts.Select(s => new Row(StringComparer.OrdinalIgnoreCase)
            { ["symbol"] = s["symbol"], ["description"] = s["description"], ["security_type"] = "UDF", ["currency"] = s["currency"] }));
        // A curve root is a symbol too (its forward curve): found by its exact name only.
        if (exact) rows = rows.Concat(Roots(new Params()).Where(r => (int)r["type"] == 1).Select(r => new Row(StringComparer.OrdinalIgnoreCase)
            { ["symbol"] = r["symbol"], ["description"] = r["description"], ["security_type"] = "C", ["exchange_code"] = r["exchange_code"],
              ["curveRoot"] = r["symbol"], ["table_supported"] = 1L, ["fidGroup"] = "default", ["datasource"] = "STAND-IN" }));
        if (list.Length > 0) rows = rows.Where(r => list.Contains((string)r["symbol"], StringComparer.OrdinalIgnoreCase));
        else if (exact) rows = rows.Where(r => Eq(r["symbol"], text));
        else if (!string.IsNullOrEmpty(text)) rows = rows.Where(r => Contains(r["symbol"], text) || Contains(r["description"], text));
        var filters = p.Where(kv => kv.Key is not ("symbol" or "symbollist" or "search" or "pattern" or "searchType"));
        return Filter(rows.ToList(), new Params(filters, StringComparer.OrdinalIgnoreCase));
    }

    private List<Row> Exchanges() => _data.Symbols.Select(s => (string)s["exchangecode"]).Distinct()
        .Select(e => new Row { ["exchange_code"] = e, ["exchange_description"] = e + " exchange", ["exchange_group"] = e }).ToList();

    /// <summary>Tree folders: the root holds one folder a value of the column (exchange or curve root); a folder holds none.</summary>
    private List<Row> Branch(Params p, string column)
        => string.IsNullOrEmpty(p.GetValueOrDefault("folderId") ?? p.GetValueOrDefault("folderid"))
            ? _data.Symbols.Select(s => s[column] as string).Where(v => v != null).Distinct()
                .Select(v => new Row { ["folderid"] = v, ["folderId"] = v, ["name"] = v, ["description"] = v, ["parentId"] = string.Empty, ["treepath"] = v }).ToList()
            : new();

    private List<Row> TreeSymbols(Params p, string column)
    {
        var folder = p.GetValueOrDefault("folderId") ?? p.GetValueOrDefault("folderid");
        return _data.Symbols.Where(s => Eq(s[column], folder)).Select(s => new Row(SearchRow(s)) { ["folderId"] = folder, ["treepath"] = folder + "/" + s["pricesymbol"] }).ToList();
    }

    /// <summary>Roots: curve roots (type 1) and option roots (type 2) of the data set.</summary>
    /// <summary>
    /// Roots: curve roots (type 1) and option roots (type 2) of the data set; "type" 1 or 2 keeps one kind, "proprietary" 1 only the
    /// proprietary ones (none here) and -1 the others, "search" the text in symbol or description, "treepath" the roots of the
    /// listed tree folders. user_permissioned: the root's exchange is one the user may see (those of GET_PERMISSIONED_ITEMS).
    /// </summary>
    private List<Row> Roots(Params p)
    {
        var type = int.TryParse(p.GetValueOrDefault("type"), out var t) ? t : 0;
        var proprietary = int.TryParse(p.GetValueOrDefault("proprietary"), out var pr) ? pr : 0;
        var search = p.GetValueOrDefault("search");
        var folders = p.GetValueOrDefault("treepath")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return _data.Symbols.SelectMany(s => new[] { (s["curveroot"] as string, 1), (s["optionroot"] as string, 2) }.Where(x => x.Item1 != null)
                .Select(x => (Root: x.Item1, Type: x.Item2, Symbol: s)))
            .GroupBy(x => x.Root).Select(g => new Row
            {
                ["symbol"] = g.Key, ["description"] = g.First().Symbol["description"], ["type"] = g.First().Type, ["exchange_code"] = g.First().Symbol["exchangecode"],
                ["underlier"] = g.First().Type == 2 ? g.First().Symbol["underlier"] ?? g.First().Symbol["pricesymbol"] : null, ["proprietary"] = 0,
                ["user_permissioned"] = _data.Symbols.Any(s => s.GetValueOrDefault("datasource") == null && Eq(s["exchangecode"], g.First().Symbol["exchangecode"] as string)),
            }).Where(r => !p.TryGetValue("symbol", out var s) || Eq(r["symbol"], s))
            .Where(r => (type == 0 || (int)r["type"] == type) && proprietary <= 0)
            .Where(r => string.IsNullOrEmpty(search) || Contains(r["symbol"], search) || Contains(r["description"], search))
            .Where(r => folders == null || folders.Contains("exchange." + r["exchange_code"], StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>The option groups: the options of one underlier that expire on one day.</summary>
    private List<Row> OptionGroups() => _data.Symbols.Where(s => s["underlier"] != null && s["expirationdate"] is DateOnly)
        .GroupBy(s => ((string)s["underlier"], (DateOnly)s["expirationdate"], (string)s["optionroot"]))
        .Select(g => new Row
        {
            ["underlier"] = g.Key.Item1, ["symbol"] = g.Key.Item3, ["name"] = g.Key.Item3 + " " + g.Key.Item2.ToString("MMM yyyy", Inv),
            ["expirationDate"] = g.Key.Item2, ["displayDate"] = g.Key.Item2, ["type"] = 2,
        }).ToList();

    private List<Row> RolloverDays(Params p)
    {
        var root = Need(p, "calendar");
        var from = DateOnly.Parse(Need(p, "from"), Inv);
        var to = DateOnly.Parse(Need(p, "to"), Inv);
        return _data.Symbols.Where(s => Eq(s["curveroot"], root) && s["expirationdate"] is DateOnly d && d >= from && d <= to)
            .OrderBy(s => (DateOnly)s["expirationdate"])
            .Select(s => new Row { ["calendar"] = root, ["ondate"] = s["expirationdate"], ["description"] = s["pricesymbol"] + " expires" }).ToList();
    }

    /// <summary>The namespaces the user keeps data under: those of the formulas, and that of the symbols made with Cdh.CreateSymbol.</summary>
    private List<Row> UserDataSources()
        => _data.Scripts.Select(s => ((string)s["namespace"], "User-defined formulas"))
            .Concat(_data.Symbols.Where(s => s.GetValueOrDefault("datasource") != null).Select(s => ((string)s.GetValueOrDefault("datasource"), "Symbols made by the user")))
            .DistinctBy(x => x.Item1, StringComparer.OrdinalIgnoreCase).Select(x => new Row { ["datasource"] = x.Item1, ["description"] = x.Item2 }).ToList();

    /// <summary>
    /// UploadSymbolProperties?symbol=: the body's CSV rows "NAME","VALUE" (after a header row) become properties of the symbol, which
    /// GetSymbolProperties returns from then on; the answer has a row a property. A symbol that is not in the data set is refused.
    /// </summary>
    private List<Row> UploadProperties(Params p, string body)
    {
        var symbol = _data.Symbol(Need(p, "symbol"))?["pricesymbol"] as string ?? throw new InvalidOperationException($"Unknown symbol {p["symbol"]}.");
        var lines = (body ?? string.Empty).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0 || !lines[0].Replace("\"", string.Empty).Equals("NAME,VALUE", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The body is no NAME,VALUE table.");
        if (!_properties.TryGetValue(symbol, out var set)) _properties[symbol] = set = new Row(StringComparer.OrdinalIgnoreCase);
        var rows = new List<Row>();
        foreach (var line in lines.Skip(1))
        {
            var cells = CsvCells(line);
            if (cells.Count < 2 || cells[0].Length == 0) throw new InvalidOperationException("Bad property row: " + line);
            set[cells[0]] = cells[1];
            rows.Add(new Row { ["symbol"] = symbol, ["NAME"] = cells[0], ["VALUE"] = cells[1] });
        }
        return rows;
    }

    private static List<string> CsvCells(string line)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (quoted && line[i] == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
            else if (line[i] == '"') quoted = !quoted;
            else if (line[i] == ',' && !quoted) { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(line[i]);
        }
        cells.Add(cell.ToString());
        return cells;
    }

    private static IEnumerable<Dictionary<string, object>> JsonRows(List<Row> rows)
        => rows.Select(r => r.ToDictionary(kv => kv.Key, kv => kv.Value is DateOnly d ? Text(d) : kv.Value));

    // ---- the curve data hub (Cdh.*): symbol categories, one a kind of symbol of the data set, and new symbols ----

    private static readonly (string SecurityType, string SymbolType)[] CdhTypes = { ("F", "F"), ("FO", "FO"), ("X", "FX") };

    private List<Row> Categories()
        => _data.Symbols.Where(s => s.GetValueOrDefault("datasource") == null).GroupBy(s => (string)s["symboltype"]).Select(g =>
        {
            var fields = _data.Fields.Where(f => Eq(f["fidgroup"], (string)g.First()["fidgroup"]) && f["field.type"] is long type && type is 3 or 9 or 15)
                .Select(f => (string)f["field.fid"]).ToList();
            return new Row
            {
                ["category"] = g.Key, ["symbolType"] = CdhTypes.FirstOrDefault(c => Eq(g.First()["securitytype"], c.SecurityType)).SymbolType ?? "OTHER",
                ["fields"] = fields, ["defaultField"] = fields.Contains("close") ? "close" : fields.Contains("last") ? "last" : fields.FirstOrDefault(), ["frequency"] = g.First()["frequency"],
            };
        }).ToList();

    /// <summary>Cdh.CreateSymbol: a new symbol of a category, in a folder of the symbol tree (or under LOCAL), unless its code is taken.</summary>
    private Row CreateSymbol(string body)
    {
        using var json = JsonDocument.Parse(body);
        string Get(string name) => json.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        Row Refuse(string reason, string message, string instructions)
            => new() { ["success"] = false, ["message"] = message, ["failureReason"] = reason, ["dialogInstructions"] = instructions };
        var code = Get("code")?.Trim();
        var category = Categories().FirstOrDefault(c => Eq(c["category"], Get("category")));
        var folder = Get("folderId");
        if (string.IsNullOrEmpty(code)) return Refuse("InvalidCode", "The symbol has no code.", "Enter a code.");
        if (category == null) return Refuse("InvalidCategory", $"There is no category '{Get("category")}'.", "Choose one of the categories.");
        if (_data.Symbol(code) != null || _data.Script(code) != null) return Refuse("SymbolExists", $"A symbol {code} exists.", "Choose another code.");
        if (!string.IsNullOrEmpty(folder) && !_tree.Exists(folder)) return Refuse("FolderNotFound", $"There is no folder {folder}.", "Choose a folder of the tree.");
        var symbolType = Get("symbolType") ?? (string)category["symbolType"];
        var row = _data.Symbols[0].Keys.ToDictionary(k => k, k => (object)null, StringComparer.OrdinalIgnoreCase);
        row["pricesymbol"] = code;
        row["description"] = row["symboldescription"] = Get("description") ?? Get("name") ?? code;
        row["securitytype"] = CdhTypes.FirstOrDefault(c => c.SymbolType == symbolType).SecurityType ?? symbolType;
        row["symboltype"] = category["category"];
        row["exchangecode"] = "LOCAL";
        row["fidgroup"] = "default";
        row["session"] = 0L;
        row["frequency"] = Get("frequency") ?? category["frequency"];
        row["datasource"] = "LOCAL";
        if (!string.IsNullOrEmpty(folder)) row["folderid"] = folder;
        _data.Symbols.Add(row);
        return new Row { ["success"] = true, ["message"] = $"Symbol {code} created." };
    }

    private List<Row> Holidays(Params p)
    {
        DateOnly? from = p.TryGetValue("from", out var f) ? DateOnly.Parse(f, Inv) : null;
        DateOnly? to = p.TryGetValue("to", out var t) ? DateOnly.Parse(t, Inv) : null;
        return _data.Holidays.Where(h => !p.ContainsKey("calendar") || Eq(h["calendar"], p["calendar"]))
            .Where(h => (from == null || (DateOnly)h["ondate"] >= from) && (to == null || (DateOnly)h["ondate"] <= to)).ToList();
    }

    private List<Row> CalendarDays(Params p)
    {
        var calendar = Need(p, "calendar");
        return _data.CalendarDays(calendar, DateOnly.Parse(Need(p, "from"), Inv), DateOnly.Parse(Need(p, "to"), Inv))
            .Select(d => new Row { ["calendar"] = calendar, ["ondate"] = d }).ToList();
    }

    private List<Row> ViewColumns(Params p)
        => _data.Fields.Where(f => !p.ContainsKey("fidGroup") || Eq(f["fidgroup"], p["fidGroup"]))
            .Select(f => new Row { ["FID"] = f["field.fid"], ["fidGroup"] = f["fidgroup"], ["name"] = f["field.name"], ["description"] = f["field.fiddescription"] }).ToList();

    private List<Row> Formulas(Params p, Func<Row, bool> where)
        => _data.Scripts.Where(where).Select(s =>
        {
            var folder = _data.Folders.FirstOrDefault(f => Eq(f["folderId"], s["folderId"] as string));
            var symbol = Flag(p, "includeNameSpace") ? s["namespace"] + ":" + s["symbol"] : s["symbol"];
            return new Row(s) { ["symbol"] = symbol, ["foldername"] = folder?["foldername"], ["script"] = s["definition"], ["FORMULA"] = s["definition"] };
        }).ToList();

    private List<Row> FolderRows(Func<Row, bool> where) => _data.Folders.Where(where).Select(f => new Row(f)).ToList();

    private List<Row> CreateFormula(Params p)
    {
        var name = Need(p, "symbol");
        if (_data.Script(name) != null) throw new InvalidOperationException($"A formula named {name} exists.");
        _data.Evaluate(Need(p, "definition"));
        var row = new Row(StringComparer.OrdinalIgnoreCase)
        {
            ["scriptId"] = Guid.NewGuid().ToString(), ["symbol"] = name, ["namespace"] = p.GetValueOrDefault("namespace") ?? "USER",
            ["folderId"] = p.GetValueOrDefault("folderId"), ["definition"] = p["definition"], ["description"] = p.GetValueOrDefault("description") ?? string.Empty,
            ["visibility"] = long.TryParse(p.GetValueOrDefault("visibility"), out var v) ? v : 0L,
            ["precision"] = long.TryParse(p.GetValueOrDefault("precision"), out var pr) ? pr : 2L,
            ["currency"] = p.GetValueOrDefault("currency"), ["isactive"] = 1L,
        };
        _data.Scripts.Add(row);
        _data.Revise(row, p["@user"]);
        return new() { new Row(row) };
    }

    private List<Row> EditFormula(Params p)
    {
        var row = _data.Script(Need(p, "symbol")) ?? throw new InvalidOperationException("No formula " + p["symbol"]);
        if (p.TryGetValue("definition", out var definition)) _data.Evaluate(definition);
        foreach (var key in new[] { "definition", "description", "currency", "folderId" }) if (p.TryGetValue(key, out var value)) row[key] = value;
        foreach (var key in new[] { "visibility", "precision" }) if (long.TryParse(p.GetValueOrDefault(key), out var n)) row[key] = n;
        _data.Revise(row, p["@user"]);
        return new() { new Row(row) };
    }

    private List<Row> CreateFolder(Params p)
    {
        var row = new Row(StringComparer.OrdinalIgnoreCase)
        {
            ["folderId"] = Guid.NewGuid().ToString(), ["foldername"] = Need(p, "foldername"), ["parentId"] = p.GetValueOrDefault("parentId"),
            ["description"] = p.GetValueOrDefault("description") ?? string.Empty,
        };
        _data.Folders.Add(row);
        return new() { new Row(row) };
    }

    private List<Row> DeleteFolder(Params p)
    {
        var id = Need(p, "folderId");
        var hasContent = _data.Scripts.Any(s => Eq(s["folderId"], id)) || _data.Folders.Any(f => Eq(f["parentId"], id));
        if (hasContent && !Flag(p, "deleteAll")) throw new InvalidOperationException("The folder is not empty.");
        _data.Scripts.RemoveAll(s => Eq(s["folderId"], id));
        _data.Folders.RemoveAll(f => Eq(f["parentId"], id));
        return Remove(_data.Folders, "folderId", p);
    }

    private static List<Row> Remove(List<Row> rows, string key, Params p)
    {
        var id = Need(p, key);
        var removed = rows.Where(r => Eq(r[key], id)).ToList();
        if (removed.Count == 0) throw new InvalidOperationException($"No item {id}.");
        rows.RemoveAll(removed.Contains);
        return removed;
    }

    private static List<Row> Set(List<Row> rows, string key, Params p, string column, string parameter = null)
    {
        var row = rows.FirstOrDefault(r => Eq(r[key], Need(p, key))) ?? throw new InvalidOperationException($"No item {p[key]}.");
        row[column] = Need(p, parameter ?? column);
        return new() { new Row(row) };
    }

    private static List<Row> Rename(List<Row> rows, string key, Params p) => Set(rows, key, p, key, "newname");

    // ---- file store (structured client): <Results><Result>status</Result><Result>files</Result></Results> ----

    private XElement FileStore(string command, Params p, string body)
    {
        var category = p.GetValueOrDefault("category");
        var name = p.GetValueOrDefault("fileName");
        var revisions = _files.Where(f => Eq(f["category"], category) && Eq(f["fileName"], name)).ToList();
        List<Row> rows;
        switch (command)
        {
            case "ListFiles": rows = _commands["ListFiles"](p); break;
            case "ListRevisions": rows = revisions; break;
            case "ReadFile":
                var rev = int.TryParse(p.GetValueOrDefault("rev"), out var r) ? r : -1;
                rows = revisions.Where(f => rev < 0 || (int)f["rev"] == rev).TakeLast(1).ToList();
                if (rows.Count == 0) return Status(2, "File not found.");
                break;
            case "WriteFile":
                var last = revisions.LastOrDefault();
                if (p.TryGetValue("parentRev", out var parent) && last != null && parent != Text(last["rev"])) return Status(3, "The file was changed by someone else.");
                var content = body ?? p.GetValueOrDefault("content") ?? string.Empty; // a compressed body was unzipped on reading
                var file = new Row(StringComparer.OrdinalIgnoreCase)
                {
                    ["category"] = category, ["fileName"] = name, ["rev"] = (last == null ? 0 : (int)last["rev"]) + 1, ["parentRev"] = last?["rev"],
                    ["modified"] = DateTime.UtcNow, ["user"] = p["@user"], ["contentType"] = p.GetValueOrDefault("contentType") ?? (content.TrimStart().StartsWith('<') ? "xml" : "text"),
                    ["compressed"] = "0", ["content"] = content,
                };
                _files.Add(file);
                rows = new() { file };
                break;
            case "DeleteFile": _files.RemoveAll(revisions.Contains); rows = revisions.TakeLast(1).ToList(); break;
            case "RenameFile":
                foreach (var f in revisions) f["fileName"] = Need(p, "newFileName");
                rows = revisions.TakeLast(1).ToList();
                break;
            default: throw new InvalidOperationException("Query not found");
        }
        var results = Status(0, null);
        results.Add(new XElement("Result", rows.Select(f => new XElement("Row", f.Select(kv => new XElement("Field", new XAttribute("Name", kv.Key), Text(kv.Value)))))));
        return results;
    }

    private static XElement Status(int code, string message)
        => new("Results", new XElement("Result", new XElement("Row",
            new XElement("Field", new XAttribute("Name", "errorCode"), code), new XElement("Field", new XAttribute("Name", "errorMessage"), message ?? string.Empty))));
}
