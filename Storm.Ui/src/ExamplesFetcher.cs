/*
 * Downloads a plain-text list of example workbooks from a fixed address and turns it into tree
 * items: named groups plus ungrouped examples. The WebClient comes from the WebFetcher base, and
 * parsing runs on the caller's synchronization context. On success Results is set and a status
 * change fires; on failure HandleError schedules another Start after a delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ellevo.Data;

namespace Storm.Ui
{
    internal class ExamplesFetcher : WebFetcher<string, ExampleTreeItem>
    {
        private const string _server = @"http://beta.vendor.example/download/et-spreadsheets/samples.txt";

        public ExamplesFetcher(Func<string, Task<IWebProxy>> getProxy) : base(getProxy)
        {
        }

        public override void Start()
        {
            if (_isDisposed)
            {
                return;
            }

            GetWebClient(_server)
                .ContinueWith(async x =>
            {
                if (x.IsFaulted)
                {
                    HandleError(x.Exception.InnerException ?? x.Exception);
                    return;
                }

                using (var client = x.Result)
                {
                    try
                    {
                        // Splitting on '\r' and '\n' separately leaves an empty entry for each
                        // CRLF pair; it has one field and is dropped by the three-field check
                        // below, as are blank or short lines.
                        var lines = (await client.DownloadStringTaskAsync(new Uri(_server)))
                            .Split(new[] { '\n', '\r' });
                        var groups = new List<ExampleTreeItem>();
                        var groupDict = new Dictionary<string, ExampleGroup>();
                        foreach (var line in lines)
                        {
                            // Fields are sheet name, description, link and optional group name; no
                            // quoting is handled, so a comma inside a description shifts the later
                            // fields.
                            var formattedLine = line.Split(',');
                            if (formattedLine.Length >= 3)
                            {
                                var example = new Example
                                {
                                    SheetName = formattedLine[0],
                                    Description = formattedLine[1],
                                    Link = formattedLine[2],
                                };

                                // Only exactly four fields put the example in a group, e.g. a
                                // fourth field Finance adds it to group Finance, created on first
                                // sight; three fields or five and more leave it ungrouped, and
                                // fields past the fourth are ignored.
                                if (formattedLine.Length == 4)
                                {
                                    if (groupDict.ContainsKey(formattedLine[3]))
                                    {
                                        groupDict[formattedLine[3]].Examples.Add(example);
                                    }
                                    else
                                    {
                                        groupDict[formattedLine[3]] = new ExampleGroup
                                        {
                                            Examples = new List<Example> { example },
                                            GroupName = formattedLine[3],
                                        };
                                    }
                                }
                                else
                                {
                                    groups.Add((ExampleTreeItem)example);
                                }
                            }
                        }

                        _status = SynchronizationStatus.Ready;
                        // Union yields groups ahead of ungrouped examples, drops items that
                        // compare equal and is evaluated each time Results is enumerated.
                        Results = groupDict.Values.Union(groups);
                        FireStatusPropertyChange();
                    }
                    catch (Exception e)
                    {
                        HandleError(e);
                    }
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
