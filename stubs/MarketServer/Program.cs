// Stand-in for the market-data servers: starts the binary server and the HTTP query service on 127.0.0.1, or writes the settings that point the program at them.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Xml.Linq;

namespace MarketServer;

using Row = Dictionary<string, object>;

public static class Program
{
    public const string ServerSetName = "Local stand-in";

    /// <summary>
    /// MarketServer [--ipc-port N] [--http-port N] [--data DIR] [--tick-ms N] [--write-settings [DIR]] [--no-serve]
    /// Ports default to 6487 and 8860; 0 takes a free port. Prints one line "listening bin://.. http://.." once ready.
    /// </summary>
    public static int Main(string[] args)
    {
        var ipcPort = 6487;
        var httpPort = 8860;
        var tick = 1000;
        var dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
        string settingsFolder = null;
        var serve = true;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--ipc-port": ipcPort = int.Parse(args[++i]); break;
                case "--http-port": httpPort = int.Parse(args[++i]); break;
                case "--tick-ms": tick = int.Parse(args[++i]); break;
                case "--data": dataFolder = args[++i]; break;
                case "--write-settings":
                    settingsFolder = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : DefaultUserDataFolder();
                    break;
                case "--no-serve": serve = false; break;
                default: Console.Error.WriteLine("Unknown argument " + args[i]); return 2;
            }
        }
        if (httpPort == 0) httpPort = FreePort();
        if (settingsFolder != null)
        {
            WriteSettings(settingsFolder, ipcPort == 0 ? 6487 : ipcPort, httpPort);
            Console.WriteLine("settings written to " + settingsFolder);
        }
        if (!serve) return 0;

        var data = new MarketData(dataFolder);
        var ipc = new IpcServer(data, ipcPort);
        ipc.Start();
        var http = new HttpServer(data, httpPort, p => Bootstrap(ipc.Port, httpPort, data));
        http.Start();
        Console.WriteLine($"listening bin://127.0.0.1:{ipc.Port} http://127.0.0.1:{httpPort}/");
        using var timer = new Timer(_ => ipc.Push(), null, tick, tick);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The program's user data folder: the application data folder's "BraveTia" (as MvEnvironment names it).</summary>
    private static string DefaultUserDataFolder()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraveTia");

    /// <summary>
    /// The bootstrap parameters: the servers' addresses, and what the add-in reads for its features, served by this stand-in
    /// (HttpServer.Features.cs): feature flags, the support page, the example workbooks' list, usage tracking (the WPF buttons'
    /// clicks), the releases, the web features of data/webfeatures.csv and their base address for the environment.
    /// </summary>
    private static List<Row> Bootstrap(int ipcPort, int httpPort, MarketData data)
    {
        var http = $"http://127.0.0.1:{httpPort}/";
        var webFeatures = data.WebFeatures.Select(f => new
            { id = f["id"], name = f["name"], description = f["description"], path = f["path"], imagepatternuri = http + "sphere/images/" + f["image"] });
        var trackedEvents = new[] { new { Element = "System.Windows.Controls.Button", RoutedEvents = new[] { new { Name = "ClickEvent", Active = 1 } } } };
        return new[]
        {
            ("MT", $"bin://127.0.0.1:{ipcPort}"), ("AVALANCHE", http), ("BOOTSTRAP_AVALANCHE", http),
            ("ENV", "Local=local"), ("LOCAL_SYMBOLS", "true"), ("LOCAL_CURVES", "true"),
            ("FEATURE_FLAGS", JsonSerializer.Serialize(new { ShowNewUpload = true })),
            ("Proprietary", JsonSerializer.Serialize(new { ContactSupportUrl = http + "support" })),
            ("ExampleSheetsUrl", http + "examples/"),
            ("TRACK_UI_EVENTS", JsonSerializer.Serialize(trackedEvents)),
            ("FEATURE_TRACK_CONFIG", JsonSerializer.Serialize(new { Server = http + "UsageTracking.UploadData", SendFrequencyMin = 30, MaxFileSizeMB = 5 })),
            ("PRODUCT_VERSIONS_SERVICE", http + "releases"),
            ("SphereActions", JsonSerializer.Serialize(webFeatures)),
            ("SphereUrl", $"local={http}sphere/"),
        }.Select(kv => new Row { ["KEY"] = kv.Item1, ["VALUE"] = kv.Item2, ["USERAGENT"] = string.Empty }).ToList();
    }

    /// <summary>Servers.xml (one server set), its name as the last used set, and AppConfig.xml, all on 127.0.0.1.</summary>
    public static void WriteSettings(string folder, int ipcPort, int httpPort)
    {
        Directory.CreateDirectory(folder);
        var mt = $"bin://127.0.0.1:{ipcPort}";
        var http = $"http://127.0.0.1:{httpPort}/";
        new XDocument(new XElement("ServerSets", new XAttribute("Version", 1),
            new XElement("LastUsedName", ServerSetName),
            new XElement("AvailableServerSets", new XElement("ServerSet",
                new XElement("Attribute", new XAttribute("Key", "NAME"), new XAttribute("Value", ServerSetName)),
                new XElement("ServerStrings", new XElement("String", mt)),
                new XElement("AvalancheServerStrings", new XElement("String", http)),
                new XElement("BootstrapServer", http),
                new XElement("LocalSymbolsSupported", "true"),
                new XElement("LocalCurvesSupported", "true"),
                new XElement("Attribute", new XAttribute("Key", "NEWS_PAGE_PROVIDER"), new XAttribute("Value", http + "news/"))))))
            .Save(Path.Combine(folder, "Servers.xml"));
        File.WriteAllText(Path.Combine(folder, "LastUsedServerSet.txt"), ServerSetName + Environment.NewLine);
        new XDocument(new XElement("AppConfig",
            new XElement("Server", new XElement("ServerStrings", new XElement("string", mt))),
            new XElement("Chat", new XElement("ServerStrings", new XElement("string", mt))),
            new XElement("Avalanche", new XElement("DefaultAddress", http), new XElement("BootstrapAddress", http), new XElement("ConnectionLimit", 4)),
            new XElement("SessionWatcher", new XElement("DefaultAddress", http)),
            new XElement("NewsPageProvider", new XElement("DefaultAddress", http + "news/")),
            new XElement("Authentication", new XElement("UseInternalBrowser", "true"))))
            .Save(Path.Combine(folder, "AppConfig.xml"));
    }
}
