// Stand-in for the market-data servers: starts the binary server and the HTTP query service on 127.0.0.1, or writes the settings that point the program at them.
using System.Net;
using System.Net.Sockets;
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
        var http = new HttpServer(data, httpPort, p => Bootstrap(ipc.Port, httpPort));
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

    private static List<Row> Bootstrap(int ipcPort, int httpPort) => new[]
    {
        ("MT", $"bin://127.0.0.1:{ipcPort}"), ("AVALANCHE", $"http://127.0.0.1:{httpPort}/"), ("BOOTSTRAP_AVALANCHE", $"http://127.0.0.1:{httpPort}/"),
        ("ENV", "Local=local"), ("LOCAL_SYMBOLS", "true"), ("LOCAL_CURVES", "true"),
    }.Select(kv => new Row { ["KEY"] = kv.Item1, ["VALUE"] = kv.Item2, ["USERAGENT"] = string.Empty }).ToList();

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
