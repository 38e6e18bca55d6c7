/*
 * Downloads a comma-separated catalogue of example workbooks and groups its entries into a tree,
 * then downloads a chosen example file into a local folder. Both public methods use the same loop:
 * each attempt builds a fresh WebClient through GetWebClient, and any exception is traced and
 * followed by a fixed 5000 ms wait before the next attempt. The loop ends only on success or when
 * cancellation is seen at the start of an attempt, in which case null is returned. The wait and a
 * request already running are not interrupted by the token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity;
using QuadeRex.Diagnostics;
using System;
using System.IO;

namespace Storm.Ui
{
    public class ExampleGroup : ExampleTreeItem
    {
        public string GroupName { get; set; }
        public List<Example> Examples { get; set; }
    }

    public class Example : ExampleTreeItem
    {
        public string Link { get; set; }
        public string SheetName { get; set; }
        public string Description { get; set; }
    }

    public class ExamplesDownloader
    {
        /// <summary>
        /// Fixed delay in milliseconds between attempts; there is no growth between attempts and no
        /// cap on their number.
        /// </summary>
        private const int __backOffTime = 5000;

        public static async Task<IEnumerable<ExampleTreeItem>> GetExamplesList(string examplesUrl, CancellationToken ct = default(CancellationToken))
        {
            examplesUrl.ThrowIfNull(nameof(examplesUrl));
            int attempt = 1;
            while (true)
            {
                try
                {
                    // Cancellation is checked only here, before the client is created, so a
                    // cancelled token takes effect at most one request plus one 5000 ms wait
                    // later.
                    if(ct.IsCancellationRequested) return null;
                    using (var client = GetWebClient(examplesUrl))
                    {
                        TraceExt.TraceInfo("ExamplesDownloader", $"attempt #{attempt} - GET {examplesUrl}");
                        return ParseExamplesList(await client.DownloadStringTaskAsync(examplesUrl));
                    }
                }
                catch (Exception e)
                {
                    TraceExt.TraceError("ExamplesDownloader", e.StackTrace);
                    TraceExt.TraceInfo("ExamplesDownloader", $"Attempt #{attempt} failed, waiting {__backOffTime} ms before next one.");
                    await Task.Delay(__backOffTime);
                }
                attempt++;
            }
        }

        public static async Task<string> DownloadExample(Example example, CancellationToken ct)
        {
            // Built outside the try, so a malformed link throws straight to the caller instead of
            // being retried.
            var fileLink = new Uri(example.Link);

            int attempt = 1;
            while (true)
            {
                try
                {
                    using (var client = GetWebClient(example.Link))
                    {
                        if (ct.IsCancellationRequested) return null;
                        var fileName = fileLink.Segments.Last();
                        var directoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraveTia",
                            "DownloadedExamples");
                        Directory.CreateDirectory(directoryPath);
                        var localPath = Path.Combine(directoryPath, fileName);
                        TraceExt.TraceInfo("ExamplesDownloader", $"attempt #{attempt} GET {fileLink}");
                        await client.DownloadFileTaskAsync(fileLink, localPath);
                        return localPath;
                    }
                }
                catch (Exception e)
                {
                    TraceExt.TraceError("ExamplesDownloader", e.StackTrace);
                    TraceExt.TraceInfo("ExamplesDownloader", $"Attempt #{attempt} failed, waiting {__backOffTime} ms before next one.");
                    await Task.Delay(__backOffTime);
                }
                attempt++;
            }
        }

        private static IEnumerable<ExampleTreeItem> ParseExamplesList(string text)
        {
            // A "\r\n" ending produces an empty string between the two separators; such empty
            // pieces have fewer than three fields and are skipped below.
            var lines = text.Split(new[] { '\n', '\r' });
            var examples = new List<ExampleTreeItem>();
            var groups = new Dictionary<string, ExampleGroup>();

            foreach (var line in lines)
            {
                var arr = line.Split(new[] { ',' });
                // Fields are sheet name, description, link and an optional group, so none of them
                // can contain a comma.
                if (arr.Length < 3)
                    continue;
                var example = new Example { SheetName = arr[0], Description = arr[1], Link = arr[2] };
                // Only exactly four fields make a grouped entry; a line with five or more fields
                // is kept as an ungrouped example, and its extra fields are ignored.
                if (arr.Length == 4)
                {
                    if (groups.ContainsKey(arr[3]))
                    {
                        // Lines naming the same group, e.g. "S1,D1,L1,G" and "S2,D2,L2,G", end up
                        // as two Examples in one ExampleGroup named "G".
                        groups[arr[3]].Examples.Add(example);
                    }
                    else
                    {
                        groups[arr[3]] = new ExampleGroup { Examples = new List<Example> { example }, GroupName = arr[3] };
                    }
                }
                else
                {
                    examples.Add(example);
                }
            }

            // Groups come first in the result, followed by the ungrouped examples in file order.
            return groups.Values.Union(examples);
        }

        private static WebClient GetWebClient(string uri)
        {
            var proxy = ProxySettings.GetProxy(new Uri(uri));
            var webClient = new WebClient();
            // Only a non-null proxy from ProxySettings replaces the client's default proxy.
            if (proxy != null)
                webClient.Proxy = proxy;
            return webClient;
        }
    }
}
