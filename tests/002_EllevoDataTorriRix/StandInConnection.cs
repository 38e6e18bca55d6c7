using System;
using System.Threading;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using QuadeRex;
using Storm.Tests.MarketServer;
using Xunit;

namespace Storm.Tests.EllevoDataTorriRix
{
    /// <summary>
    /// The market connection to the server stand-in, made as 011's DataSourceManager makes it.
    /// </summary>
    internal static class StandInConnection
    {
        public static GvIpcMarketConnection Create(MarketServerFixture server, string username = "alice", string password = "pw")
        {
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var set = ServerSet.From(ServerSetSource.File, ("NAME", "Stand-in"), ("MT", $"bin://127.0.0.1:{server.BinaryAddress.Port}"),
                ("AVALANCHE", server.HttpAddress), ("NEWS_PAGE_PROVIDER", server.HttpAddress + "news/"));
            var connection = GvIpcMarketConnection.FromServerSetAndProductIds(set, new AsyncSemaphore(AvalancheConnection.DefaultConnectionLimit), new[] { "MVXLT" });
            connection.AsFacet<CredentialsFacet>().SetCredentials("BraveTia", username, password);
            return connection;
        }

        public static void WaitUntil(Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!done() && DateTime.UtcNow < until)
                Thread.Sleep(20);
            Assert.True(done(), "timed out");
        }
    }
}
