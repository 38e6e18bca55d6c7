/*
 * Downloads one example workbook into a fixed folder under the roaming application data folder and
 * exposes the saved path as the only result. Start gets a proxied WebClient from the WebFetcher
 * base, then continues on the caller's synchronization context to save the file and fire
 * error-message and status changes. Each failure goes to HandleError, which re-runs Start after a
 * delay.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ellevo.Data;

namespace Storm.Ui
{
    internal class ExampleDownloader : WebFetcher<Example, string>
    {
        private Example _example;

        public ExampleDownloader(Example example, Func<string, Task<IWebProxy>> getProxy) : base(getProxy)
        {
            _example = example;
        }

        public override void Start()
        {
            if (_isDisposed)
            {
                return;
            }

            // Parsed before the client is requested; the local file name is its last path segment,
            // e.g. a link path /files/Book.xlsx gives Book.xlsx, so links ending in the same name
            // share one local file.
            var fileLink = new Uri(_example.Link);
            GetWebClient(_example.Link)
                .ContinueWith(async x =>
            {
                if (x.IsFaulted)
                {
                    HandleError(x.Exception.InnerException ?? x.Exception);
                    FireErrorMessagePropertyChange();
                    FireStatusPropertyChange();
                    return;
                }

                using (var client = x.Result)
                {
                    try
                    {
                        var fileName = fileLink.Segments.Last();
                        var directoryPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "BraveTia",
                            "DownloadedExamples");
                        Directory.CreateDirectory(directoryPath);
                        var localPath = Path.Combine(directoryPath, fileName);
                        await client.DownloadFileTaskAsync(fileLink, localPath);
                        if (File.Exists(localPath))
                        {
                            SetFilePath(localPath);
                        }
                        else
                        {
                            // Reached when the download finished without throwing but no file
                            // exists; unlike the catch path, this schedules no retry.
                            _status = SynchronizationStatus.Error;
                            _errorMessage = "Error downloading workbook";
                        }
                    }
                    catch (Exception e)
                    {
                        HandleError(e);
                    }

                    FireErrorMessagePropertyChange();
                    FireStatusPropertyChange();
                }

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void SetFilePath(string localPath)
        {
            // Results holds exactly one item, the saved path, and status is Ready before the
            // change events below fire.
            Results = Enumerable.Repeat(localPath, 1);
            _status = SynchronizationStatus.Ready;
        }
    }
}
