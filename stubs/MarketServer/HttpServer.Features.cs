// Stand-in for the web services that the add-in's server parameters name (Program.Bootstrap): the example workbooks and their list,
// the product releases, the web features' pages and images, the support page and the usage tracking upload.
using System.Net;
using System.Text.Json;
using System.Xml.Linq;

namespace MarketServer;

using Params = Dictionary<string, string>;

public sealed partial class HttpServer
{
    /// <summary>The usage events that the add-in's telemetry uploaded, each a JSON object.</summary>
    private readonly List<string> _usageEvents = new();

    /// <summary>
    /// examples/: the list of the workbooks in data/examples, a line each "first sheet,description,link" (the description is the
    /// workbook's Description property); examples/FILE: a workbook. releases: a JSON array of this build's version and the next,
    /// with the addresses of their installers. sphere/PATH: the page of the web feature (data/webfeatures.csv) at that path;
    /// sphere/images/FILE: an image of data/webfeatures. support: the support page. UsageTracking.UploadData: a JSON array of
    /// events, kept. False for another command.
    /// </summary>
    private bool ServeFeatures(HttpListenerResponse response, string command, string[] segments, Params p, string body)
    {
        switch (command)
        {
            case "examples" when segments.Length == 1:
                var books = Directory.GetFiles(Path.Combine(_data.Folder, "examples"), "*.json").Order();
                Write(response, 200, "text/plain", string.Concat(books.Select(b => ExampleLine(b, p["@base"]))));
                return true;
            case "examples":
                Write(response, 200, "application/json", File.ReadAllBytes(DataFile("examples", segments[1])));
                return true;
            case "releases" when segments.Length == 1:
                var version = typeof(HttpServer).Assembly.GetName().Version;
                Write(response, 200, "application/json", JsonSerializer.Serialize(new[] { version, new Version(version.Major, version.Minor + 1, 0, 0) }
                    .Select(v => new { version = v.ToString(), msiUri = $"{p["@base"]}releases/{v}/Storm.msi", adminMsiUri = $"{p["@base"]}releases/{v}/Storm.Admin.msi" })));
                return true;
            case "sphere" when segments.Length == 3 && segments[1] == "images":
                Write(response, 200, "image/png", File.ReadAllBytes(DataFile("webfeatures", segments[2])));
                return true;
            case "sphere":
                var feature = _data.WebFeatures.FirstOrDefault(f => Eq(f["path"], string.Join('/', segments.Skip(1))))
                    ?? throw new KeyNotFoundException("No web feature at " + string.Join('/', segments.Skip(1)));
                Write(response, 200, "text/html", Page((string)feature["name"], (string)feature["description"]));
                return true;
            case "support":
                Write(response, 200, "text/html", Page("Contact support", $"The local stand-in of the market-data servers, at {p["@base"]}."));
                return true;
            case "UsageTracking.UploadData":
                using (var events = JsonDocument.Parse(body ?? string.Empty))
                    _usageEvents.AddRange(events.RootElement.EnumerateArray().Select(e => e.GetRawText()));
                Write(response, 200, "application/json", JsonSerializer.Serialize(new { received = _usageEvents.Count }));
                return true;
            default:
                return false;
        }
    }

    private string DataFile(string folder, string name)
    {
        var path = Path.Combine(_data.Folder, folder, Path.GetFileName(Uri.UnescapeDataString(name)));
        return File.Exists(path) ? path : throw new KeyNotFoundException($"No file {folder}/{name}");
    }

    private static string ExampleLine(string book, string @base)
    {
        using var json = JsonDocument.Parse(File.ReadAllText(book));
        var sheet = json.RootElement.GetProperty("Sheets")[0].GetProperty("Name").GetString();
        var description = json.RootElement.GetProperty("Properties").EnumerateArray().Where(p => p.GetProperty("Name").GetString() == "Description")
            .Select(p => p.GetProperty("Value").GetProperty("Text").GetString()).FirstOrDefault() ?? Path.GetFileNameWithoutExtension(book);
        return $"{sheet},{description},{@base}examples/{Path.GetFileName(book)}\r\n";
    }

    private static string Page(string title, string text)
        => new XElement("html", new XElement("head", new XElement("title", title)), new XElement("body", new XElement("h1", title), new XElement("p", text))).ToString();
}
