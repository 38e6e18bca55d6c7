// Stand-in for the symbol tree service (SymbolTree/GetTreeItems, SymbolTree/GetTreeStatus) and the tree paths of the query service: the data set as a tree.
using System.Globalization;
using System.Text.Json;

namespace MarketServer;

using Row = Dictionary<string, object>;

/// <summary>
/// The tree: under the root ("1") one folder an exchange (the symbol tree) or a curve root (the curve tree, asked with
/// includeSymbols=true), and the user-defined formulas' folder (sub-category "UserDefined") with the formula folders of the
/// data set. An exchange folder holds that exchange's symbols, a curve folder the root's contracts, a formula folder its
/// formulas and folders. A symbol made with Cdh.CreateSymbol into a folder of the tree stands in that folder.
/// </summary>
public sealed class SymbolTree
{
    public const string Root = "1", Formulas = "udf";
    private const string Exchange = "exchange.", Curve = "curve.";
    private readonly MarketData _data;

    public SymbolTree(MarketData data) => _data = data;

    private sealed record Folder(string Id, string Name, string Description, string Category, string SubCategory, string ParentId);

    /// <summary>GetTreeItems: the folders and symbols under a folder, down to the depth asked, as a JSON array.</summary>
    public string Items(string id, string category, int depth, bool curves)
    {
        id = string.IsNullOrEmpty(id) ? Root : id;
        if (!Exists(id)) throw new KeyNotFoundException("No tree item " + id);
        var items = new List<Row>();
        Collect(id, Math.Max(1, depth), curves, items);
        if (!string.IsNullOrEmpty(category)) items = items.Where(i => string.Equals((string)i["category"], category, StringComparison.OrdinalIgnoreCase)).ToList();
        return JsonSerializer.Serialize(items.Select(i => i.Where(kv => kv.Value != null).ToDictionary()));
    }

    /// <summary>GetTreeStatus: when the tree under a folder last changed.</summary>
    public string Status(string id)
    {
        id = string.IsNullOrEmpty(id) ? Root : id;
        if (!Exists(id)) throw new KeyNotFoundException("No tree item " + id);
        return JsonSerializer.Serialize(new Row { ["id"] = id, ["dateUpdated"] = _data.TreeUpdated });
    }

    /// <summary>The names of the folders from the root to the folder that holds the symbol ("NYMEX", "My formulas/Curves"), or null.</summary>
    public string PathOf(string symbol)
    {
        var folder = _data.Symbol(symbol) is Row s ? (s.TryGetValue("folderid", out var f) ? (string)f : Exchange + s["exchangecode"]) : _data.Script(symbol) is Row u ? ScriptFolder(u) : null;
        if (folder == null) return null;
        var names = new List<string>();
        for (var at = Find(folder); at != null && at.Id != Root; at = Find(at.ParentId)) names.Insert(0, at.Name);
        return string.Join("/", names);
    }

    public bool Exists(string id) => id == Root || Find(id) != null;

    private void Collect(string id, int depth, bool curves, List<Row> items)
    {
        foreach (var folder in Folders(id, curves))
        {
            items.Add(FolderItem(folder));
            if (depth > 1) Collect(folder.Id, depth - 1, curves, items);
        }
        items.AddRange(_data.Symbols.Where(s => InFolder(s, id)).Select(s => SymbolItem(s, id)));
        items.AddRange(_data.Scripts.Where(s => ScriptFolder(s) == id).Select(s => FormulaItem(s, id)));
    }

    private IEnumerable<Folder> Folders(string id, bool curves)
    {
        if (id == Root)
        {
            var column = curves ? "curveroot" : "exchangecode";
            foreach (var value in _data.Symbols.Where(s => !s.ContainsKey("folderid")).Select(s => s[column] as string).Where(v => v != null).Distinct(StringComparer.OrdinalIgnoreCase))
                yield return curves
                    ? new Folder(Curve + value, value, value + " curve", "Curve", null, Root)
                    : new Folder(Exchange + value, value, value + " exchange", "Exchange", null, Root);
            yield return new Folder(Formulas, "User Defined Formulas", "Formulas of the user", "MarketScript", "UserDefined", Root);
        }
        else if (id == Formulas || _data.Folders.Any(f => Eq(f["folderId"], id)))
        {
            foreach (var f in _data.Folders.Where(f => Eq(f["parentId"], id == Formulas ? string.Empty : id)))
                yield return new Folder((string)f["folderId"], (string)f["foldername"], f["description"] as string, "MarketScriptFolder", null, id);
        }
    }

    private Folder Find(string id)
    {
        if (id == null) return null;
        if (id == Root) return new Folder(Root, string.Empty, string.Empty, "Root", null, null);
        if (id == Formulas) return Folders(Root, false).Last();
        if (id.StartsWith(Exchange) || id.StartsWith(Curve)) return Folders(Root, id.StartsWith(Curve)).FirstOrDefault(f => f.Id == id);
        var row = _data.Folders.FirstOrDefault(f => Eq(f["folderId"], id));
        return row == null ? null : new Folder((string)row["folderId"], (string)row["foldername"], row["description"] as string, "MarketScriptFolder", null,
            string.IsNullOrEmpty(row["parentId"] as string) ? Formulas : (string)row["parentId"]);
    }

    /// <summary>A symbol stands in the folder it was made in, else in its exchange's (symbol tree) and curve root's (curve tree).</summary>
    private static bool InFolder(Row s, string id)
        => s.TryGetValue("folderid", out var f) ? Eq(f, id)
            : id.StartsWith(Exchange) ? Eq(s["exchangecode"], id.Substring(Exchange.Length)) : id.StartsWith(Curve) && Eq(s["curveroot"], id.Substring(Curve.Length));

    private static string ScriptFolder(Row s) => string.IsNullOrEmpty(s["folderId"] as string) ? Formulas : (string)s["folderId"];

    private Row FolderItem(Folder f)
    {
        var symbols = _data.Symbols.Where(s => InFolder(s, f.Id));
        return new Row
        {
            ["id"] = f.Id, ["originalId"] = f.Id, ["name"] = f.Name, ["description"] = f.Description, ["type"] = "Folder",
            ["parentFolderId"] = f.ParentId, ["category"] = f.Category, ["subCategory"] = f.SubCategory,
            ["exchange"] = symbols.Select(s => (string)s["exchangecode"]).Distinct().ToArray(),
            ["securityType"] = symbols.Select(s => (string)s["securitytype"]).Distinct().ToArray(),
            ["dataProvider"] = new[] { "STAND-IN" }, ["tableSupported"] = f.Id.StartsWith(Curve) ? 1 : 0,
            ["namespace"] = f.Category.StartsWith("MarketScript") ? "USER" : null, ["permissionType"] = 1, ["dateUpdated"] = _data.TreeUpdated,
        };
    }

    private Row SymbolItem(Row s, string parent) => new()
    {
        ["id"] = s["pricesymbol"], ["name"] = s["pricesymbol"], ["description"] = s["description"], ["type"] = "Leaf", ["parentFolderId"] = parent,
        ["category"] = "Symbol", ["currency"] = s["currency"], ["lotUnits"] = s["lotunits"], ["conversionFactor"] = s["conversionfactor"],
        ["expirationDate"] = Day(s["expirationdate"]), ["displayDate"] = Day(s["displaycontractexpdate"]),
        ["securityType"] = new[] { s["securitytype"] }, ["putCall"] = s["putcall"], ["strikePrice"] = s["strike"], ["optionRoot"] = s["optionroot"],
        ["underlier"] = s["underlier"], ["session"] = s["session"] is long n ? (int)n : null, ["fidGroup"] = s["fidgroup"],
        ["dataProvider"] = new[] { "STAND-IN" }, ["exchange"] = new[] { s["exchangecode"] }, ["tableSupported"] = s["curveroot"] != null ? 1 : 0,
        ["permissionType"] = 1, ["dateUpdated"] = _data.TreeUpdated,
    };

    private Row FormulaItem(Row s, string parent) => new()
    {
        ["id"] = s["scriptId"], ["originalId"] = s["scriptId"], ["name"] = s["symbol"], ["description"] = s["description"], ["type"] = "Leaf",
        ["parentFolderId"] = parent, ["category"] = "UdfSymbol", ["namespace"] = s["namespace"], ["formula"] = s["definition"], ["syntaxVersion"] = 1,
        ["visibility"] = s["visibility"] is long v ? (int)v : 0, ["tableSupported"] = 0, ["folder"] = PathOf((string)s["symbol"]), ["currency"] = s["currency"],
        ["exchange"] = Array.Empty<string>(), ["permissionType"] = 1, ["dateUpdated"] = _data.TreeUpdated,
    };

    private static string Day(object value) => value is DateOnly d ? d.ToDateTime(TimeOnly.MinValue).ToString("s", CultureInfo.InvariantCulture) : null;

    private static bool Eq(object a, string b) => string.Equals(a as string ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
}
