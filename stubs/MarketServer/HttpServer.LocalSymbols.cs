// Stand-in for the query service's local (proprietary) symbols and their folders (Prop.* of Ellevo.Data.TorriRix's LocalSymbolsQueries).
namespace MarketServer;

using Row = Dictionary<string, object>;
using Params = Dictionary<string, string>;

/// <summary>
/// Local symbols are symbols of the data set's symbol list (so quotes, searches and uploads reach them) that carry the folder
/// they stand in ("localfolder", empty at the top) and the data source LOCAL; folders have an id, a parent, a name and a
/// description, and the groups that may use them. Each change answers the row it changed; a name that is taken, a symbol that
/// is not local, a folder that is not there or a folder that is not empty (without deleteAll) is refused.
/// </summary>
public sealed partial class HttpServer
{
    private readonly List<Row> _localFolders = new();
    private readonly List<Row> _folderGroups = new();

    private void AddLocalSymbolCommands()
    {
        _commands["Prop.GetSymbols"] = p => _data.Symbols.Where(s => s.ContainsKey("localfolder") && Eq(s["localfolder"], p.GetValueOrDefault("folderId"))).Select(LocalRow).ToList();
        _commands["Prop.GetSymbol"] = p => new() { LocalRow(LocalSymbol(p)) };
        _commands["Prop.GetFolders"] = p => _localFolders.Where(f => Eq(f["parentId"], p.GetValueOrDefault("parentId"))).Select(f => new Row(f)).ToList();
        // the local curves: the same folders, holding the local symbols of security type CS (curve series)
        _commands["Prop.GetCurveFolders"] = _commands["Prop.GetFolders"];
        _commands["Prop.GetCurveSymbols"] = p => _commands["Prop.GetSymbols"](p).Where(r => Eq(r["security_type"], "CS")).ToList();
        // the contracts of a chain (curve or option root) of a security type that expire on the date, on the exchange if given
        _commands["Prop.GetChain"] = p =>
        {
            var root = Need(p, "symbol");
            DateOnly? on = p.TryGetValue("expirationDate", out var d) && DateTime.TryParse(d, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t) ? DateOnly.FromDateTime(t) : null;
            return _data.Symbols.Where(s => Eq(s["curveroot"], root) || Eq(s["optionroot"], root))
                .Where(s => Eq(s["securitytype"], Need(p, "security_type")) && (on == null || Equals(s["expirationdate"], on))
                            && (!p.ContainsKey("exchange_code") || Eq(s["exchangecode"], p["exchange_code"])))
                .Select(s => new Row(LocalRow(s)) { ["expirationDate"] = s["expirationdate"], ["displayDate"] = s["displaycontractexpdate"] }).ToList();
        };
        _commands["Prop.CreateSymbol"] = p =>
        {
            var name = Need(p, "symbol");
            if (_data.Symbol(name) != null || _data.Script(name) != null) throw new InvalidOperationException($"A symbol {name} exists.");
            var row = _data.Symbols[0].Keys.ToDictionary(k => k, k => (object)null, StringComparer.OrdinalIgnoreCase);
            row["pricesymbol"] = name;
            row["session"] = 0L;
            row["datasource"] = "LOCAL";
            row["localfolder"] = LocalFolder(p.GetValueOrDefault("folderId"));
            SetLocal(row, p);
            _data.Symbols.Add(row);
            return new() { LocalRow(row) };
        };
        _commands["Prop.EditSymbol"] = p => { var row = LocalSymbol(p); SetLocal(row, p); return new() { LocalRow(row) }; };
        _commands["Prop.RenameSymbol"] = p =>
        {
            var row = LocalSymbol(p);
            var name = Need(p, "newname");
            if (_data.Symbol(name) != null || _data.Script(name) != null) throw new InvalidOperationException($"A symbol {name} exists.");
            row["pricesymbol"] = name;
            return new() { LocalRow(row) };
        };
        _commands["Prop.MoveSymbol"] = p => { var row = LocalSymbol(p); row["localfolder"] = LocalFolder(p.GetValueOrDefault("folderId")); return new() { LocalRow(row) }; };
        _commands["Prop.DeleteSymbol"] = p => { var row = LocalSymbol(p); _data.Symbols.Remove(row); return new() { LocalRow(row) }; };
        _commands["Prop.CreateFolder"] = p =>
        {
            var row = new Row(StringComparer.OrdinalIgnoreCase)
            {
                ["folderId"] = Guid.NewGuid().ToString(), ["parentId"] = LocalFolder(p.GetValueOrDefault("parentId")),
                ["foldername"] = Need(p, "foldername"), ["description"] = p.GetValueOrDefault("description") ?? string.Empty,
            };
            _localFolders.Add(row);
            return new() { new Row(row) };
        };
        _commands["Prop.RenameFolder"] = p => { var f = Folder(p); f["foldername"] = Need(p, "newname"); return new() { new Row(f) }; };
        _commands["Prop.EditFolder"] = p => { var f = Folder(p); f["description"] = p.GetValueOrDefault("description") ?? string.Empty; return new() { new Row(f) }; };
        _commands["Prop.MoveFolder"] = p =>
        {
            var f = Folder(p);
            var parent = LocalFolder(p.GetValueOrDefault("parentId"));
            for (var at = parent; at.Length > 0; at = (string)_localFolders.First(x => Eq(x["folderId"], at))["parentId"])
                if (Eq(f["folderId"], at)) throw new InvalidOperationException("A folder cannot move into itself.");
            f["parentId"] = parent;
            return new() { new Row(f) };
        };
        _commands["Prop.DeleteFolder"] = p =>
        {
            var f = Folder(p);
            var inside = Subtree((string)f["folderId"]);
            var empty = inside.Count == 1 && !_data.Symbols.Any(s => Eq(s.GetValueOrDefault("localfolder"), inside[0]));
            if (!empty && !Flag(p, "deleteAll")) throw new InvalidOperationException("The folder is not empty.");
            _data.Symbols.RemoveAll(s => inside.Contains(s.GetValueOrDefault("localfolder") as string ?? "-"));
            _localFolders.RemoveAll(x => inside.Contains((string)x["folderId"]));
            _folderGroups.RemoveAll(g => inside.Contains((string)g["folderId"]));
            return new() { new Row(f) };
        };
        _commands["Prop.GetFolderGroups"] = p => _folderGroups.Where(g => Eq(g["folderId"], (string)Folder(p)["folderId"])).Select(g => new Row(g)).ToList();
        _commands["Prop.AssignFolderToGroup"] = p =>
        {
            var id = (string)Folder(p)["folderId"];
            _folderGroups.RemoveAll(g => Eq(g["folderId"], id) && Eq(g["group"], Need(p, "group")));
            var row = new Row { ["folderId"] = id, ["group"] = p["group"], ["permissionType"] = int.Parse(Need(p, "permissionType")) };
            _folderGroups.Add(row);
            return new() { new Row(row) };
        };
        _commands["Prop.RemoveFolderFromGroup"] = p =>
        {
            var id = (string)Folder(p)["folderId"];
            if (_folderGroups.RemoveAll(g => Eq(g["folderId"], id) && Eq(g["group"], Need(p, "group"))) == 0)
                throw new InvalidOperationException($"The group {p["group"]} has no right on the folder.");
            return new() { new Row { ["folderId"] = id, ["group"] = p["group"] } };
        };
    }

    private Row LocalSymbol(Params p)
    {
        var name = Need(p, "symbol");
        return _data.Symbols.FirstOrDefault(s => s.ContainsKey("localfolder") && Eq(s["pricesymbol"], name))
            ?? throw new InvalidOperationException($"{name} is no local symbol.");
    }

    private Row Folder(Params p) => _localFolders.FirstOrDefault(f => Eq(f["folderId"], Need(p, "folderId")))
        ?? throw new InvalidOperationException($"There is no folder {p["folderId"]}.");

    /// <summary>A folder id that exists, or empty for the top.</summary>
    private string LocalFolder(string id)
        => string.IsNullOrEmpty(id) ? string.Empty
            : _localFolders.Any(f => Eq(f["folderId"], id)) ? (string)_localFolders.First(f => Eq(f["folderId"], id))["folderId"]
            : throw new InvalidOperationException($"There is no folder {id}.");

    /// <summary>The folder and every folder under it.</summary>
    private List<string> Subtree(string id)
    {
        var ids = new List<string> { id };
        for (var i = 0; i < ids.Count; i++)
            ids.AddRange(_localFolders.Where(f => Eq(f["parentId"], ids[i])).Select(f => (string)f["folderId"]));
        return ids;
    }

    private static void SetLocal(Row row, Params p)
    {
        foreach (var (column, parameter) in new[] { ("description", "description"), ("exchangecode", "exchange_code"), ("securitytype", "security_type"),
                     ("currency", "currency"), ("lotunits", "lotUnits"), ("underlier", "underlier"), ("fidgroup", "fidGroup") })
            if (p.TryGetValue(parameter, out var value)) row[column] = value;
        if (double.TryParse(p.GetValueOrDefault("conversionFactor"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var factor))
            row["conversionfactor"] = factor;
        row["symboldescription"] = row["description"];
        row["exchangecurrency"] = row["currency"];
        row["convfactor"] = row["conversionfactor"];
        row["fidgroup"] ??= "default";
        row["exchangecode"] ??= "LOCAL";
    }

    private static Row LocalRow(Row s) => new(StringComparer.OrdinalIgnoreCase)
    {
        ["symbol"] = s["pricesymbol"], ["description"] = s["description"], ["exchange_code"] = s["exchangecode"], ["security_type"] = s["securitytype"],
        ["currency"] = s["currency"], ["lotUnits"] = s["lotunits"], ["conversionFactor"] = s["conversionfactor"], ["underlier"] = s["underlier"],
        ["fidGroup"] = s["fidgroup"], ["folderId"] = s.GetValueOrDefault("localfolder"),
    };
}
