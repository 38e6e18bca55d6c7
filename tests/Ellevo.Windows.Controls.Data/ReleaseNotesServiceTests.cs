using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Ellevo.Connectivity.AvalancheClient.FileStore;
using Ellevo.Connectivity.AvalancheClient.Structured;
using Ellevo.Windows.Controls.Data;
using Xunit;

namespace Storm.Tests.EllevoWindowsControlsData
{
    public class ReleaseNotesServiceTests
    {
        private const string Notes =
            "<notes display-version=\"5.1\"><groups><group name=\"New\"><slides><bullets><headline>What's new</headline>" +
            "<bullet>Faster tables</bullet></bullets></slides></group></groups></notes>";

        private static ReleaseNotesService MakeService(int port, string dismissedPath, Version version, out FileStoreService fileService)
        {
            fileService = new FileStoreService(new AvalancheStructuredClientConnector(new[] { $"http://127.0.0.1:{port}/" }, null, new global::QuadeRex.AsyncSemaphore(1)), "user", "password");
            return new ReleaseNotesService(fileService, new ReleaseNotesServiceSettings
            {
                ReleaseNotesManifestLocation = new Uri($"http://127.0.0.1:{port}/notes/"),
                ReleaseNotesFileName = "ReleaseNotes.xml",
                DataSetsBaseLocation = new Uri($"http://127.0.0.1:{port}/data/"),
                DismissedNotesVersionPath = dismissedPath,
                FileServiceCategoryName = "ReleaseNotes",
                CurrentVersion = version,
                TimeoutInMilis = 5000
            });
        }

        [Fact]
        public async Task NotesAreReadFromTheManifestUntilTheirVersionIsDismissed()
        {
            var port = new global::QuadeRex.Authentication.OidcClient.SystemBrowser().Port;
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var found = context.Request.Url.AbsolutePath == "/notes/ReleaseNotes.xml";
                    context.Response.StatusCode = found ? 200 : 404;
                    if (found)
                    {
                        var body = Encoding.UTF8.GetBytes(Notes);
                        context.Response.ContentType = "text/xml";
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    context.Response.Close();
                }
            });

            var dismissedPath = Path.Combine(Path.GetTempPath(), "StormDismissedNotes" + Guid.NewGuid().ToString("N"));
            var version = new Version(5, 1, 0, 0);
            var service = MakeService(port, dismissedPath, version, out var fileService);
            try
            {
                var notes = await service.TryLoadReleaseNotesAsync(version, fileService);
                var group = Assert.Single(notes.Groups);
                var slide = Assert.IsType<BulletSlide>(Assert.Single(group.Slides));
                Assert.Equal("What's new", slide.Headline);
                Assert.Equal("Faster tables", ((Bullet)Assert.Single(slide.Bullets)).Text);

                service.SetDismissedReleaseNotes(version);
                Assert.Null(await service.TryLoadReleaseNotesAsync(version, fileService));
                Assert.True(service.CheckShouldAttemptToLoadReleaseNotes(new Version(5, 2, 0, 0), out var lastDismissed));
                Assert.Equal(version, lastDismissed);
            }
            finally
            {
                File.Delete(dismissedPath);
                listener.Stop();
            }
        }

        [Fact]
        public async Task NotesThatCannotBeDownloadedAreNotTakenAsAbsent()
        {
            var port = new global::QuadeRex.Authentication.OidcClient.SystemBrowser().Port;

            var dismissedPath = Path.Combine(Path.GetTempPath(), "StormDismissedNotes" + Guid.NewGuid().ToString("N"));
            var version = new Version(5, 1, 0, 0);
            var service = MakeService(port, dismissedPath, version, out var fileService);

            await Assert.ThrowsAnyAsync<Exception>(() => service.TryLoadReleaseNotesAsync(version, fileService));
            Assert.True(service.CheckShouldAttemptToLoadReleaseNotes(version, out _));
        }
    }
}
