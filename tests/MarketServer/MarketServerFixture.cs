using System;
using System.Diagnostics;
using System.IO;

namespace Storm.Tests.MarketServer
{
    /// <summary>
    /// Starts the market-data stand-in (stubs/MarketServer) for a test run: builds it, starts it on free loopback ports and
    /// stops it at the end. Client tests use it as an xunit class or collection fixture.
    /// </summary>
    public sealed class MarketServerFixture : IDisposable
    {
        private readonly Process _process;

        // Built once a run: test classes start their fixtures side by side, and two builds of one project collide.
        private static readonly Lazy<string> Built = new Lazy<string>(() =>
        {
            var output = Path.Combine(Path.GetTempPath(), "MarketServer-" + Guid.NewGuid().ToString("N"));
            Run("dotnet", $"build \"{FindProject()}\" -v:q -nologo -o \"{output}\"", TimeSpan.FromMinutes(3));
            return output;
        });

        public MarketServerFixture()
        {
            var output = Built.Value;

            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(output, "MarketServer.dll")}\" --ipc-port 0 --http-port 0 --tick-ms 200")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The market-data stand-in did not start.");
            // "listening bin://127.0.0.1:<port> http://127.0.0.1:<port>/"
            var parts = line.Split(' ');
            BinaryAddress = new Uri(parts[1]);
            HttpAddress = parts[2];
            OutputFolder = output;
        }

        /// <summary>bin://127.0.0.1:port of the binary server.</summary>
        public Uri BinaryAddress { get; }

        /// <summary>http://127.0.0.1:port/ of the HTTP query service.</summary>
        public string HttpAddress { get; }

        public string OutputFolder { get; }

        /// <summary>Writes Servers.xml, LastUsedServerSet.txt and AppConfig.xml pointing at this instance into the folder.</summary>
        public void WriteSettings(string folder)
            => Run("dotnet", $"\"{Path.Combine(OutputFolder, "MarketServer.dll")}\" --ipc-port {BinaryAddress.Port} --http-port {new Uri(HttpAddress).Port} --write-settings \"{folder}\" --no-serve", TimeSpan.FromMinutes(1));

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }

        private static string FindProject()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var project = Path.Combine(dir.FullName, "stubs", "MarketServer", "MarketServer.csproj");
                if (File.Exists(project))
                    return project;
            }
            throw new FileNotFoundException("stubs/MarketServer/MarketServer.csproj not found above " + AppContext.BaseDirectory);
        }

        private static void Run(string file, string arguments, TimeSpan timeout)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var text = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                {
                    process.Kill();
                    throw new TimeoutException($"{file} {arguments} did not end.");
                }
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{file} {arguments} failed: {text.Result}");
            }
        }
    }
}
